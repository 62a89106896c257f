/*
 * Runs a small read-only HTTP/1.1 server on every IPv4 interface so that phones on the same
 * network can open or download one photo by its code. Iniciar calls TentarLigar, which tries the
 * configured port and the ten after it; if all are busy, a 30-second timer keeps calling
 * TentarDeNovo until one binds. Each bound listener gets its own AceitarAsync loop, which caps
 * concurrent clients with a semaphore and hands each one to AtenderAsync. AtenderAsync reads the
 * request line through LerPedidoAsync under a 10-second deadline, then ResponderAsync routes it to
 * /f/, /foto/, /baixar/ or a landing page. Procurar gates every photo lookup with per-address
 * failure counts kept under _trava, while listener and timer state stay under _travaEscuta until
 * Dispose cancels the shared token.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Cabine.App.Compartilhar;

/// <summary>
/// Servidor HTTP mínimo para compartilhar fotos na mesma rede Wi-Fi, sem DNS público:
/// o QR code aponta para http://IP-do-PC:porta/f/CÓDIGO.
///
/// Segurança: só leitura da pasta de saída; o código passa por whitelist
/// de letras e dígitos de no máximo 16 chars (sem path traversal);
/// o HTML é codificado; cabeçalhos com Content-Length e Cache-Control: no-store;
/// nada é aberto do servidor (só serve a foto, que é uma imagem).
/// </summary>
internal sealed partial class ServidorFotos : IDisposable
{
	/// <summary>
	/// Sizes the _conexoes semaphore, so the 21st simultaneous client is closed right after it is
	/// accepted.
	/// </summary>
	private const int MaxConexoes = 20;
	/// <summary>
	/// Size of the single read buffer in LerPedidoAsync: a header that reaches 8192 bytes without
	/// its blank line is refused.
	/// </summary>
	private const int MaxBytesPedido = 8 * 1024;
	private const int MaxLinhasPedido = 50;
	/// <summary>
	/// Failed lookups allowed per address inside one minute before Procurar answers 429.
	/// </summary>
	private const int MaxFalhasPorMinuto = 20;
	/// <summary>
	/// With 8080 configured, ports 8080 through 8090 are tried, eleven in all.
	/// </summary>
	private const int PortasReserva = 10; // Se a configurada estiver ocupada, tenta até +10.
	private readonly Func<string> _pastaEventos;
	private readonly Func<string>? _pastaEventoAtivo;
	private readonly int _portaConfigurada;
	/// <summary>
	/// Cancelled only by Dispose; every accept loop, retry and per-request deadline is linked to
	/// it.
	/// </summary>
	private readonly CancellationTokenSource _parar = new();
	private readonly SemaphoreSlim _conexoes = new(MaxConexoes, MaxConexoes);
	private TcpListener? _escuta;
	/// <summary>
	/// Exists only while no port is bound; TentarDeNovo disposes it once binding succeeds.
	/// </summary>
	private System.Threading.Timer? _tentarDeNovo;
	/// <summary>
	/// Makes the all-ports-busy warning appear once per instance, not every 30 seconds.
	/// </summary>
	private bool _avisouPorta;
	private bool _avisouLimite;
	private readonly Dictionary<string, string> _cache = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, DateTime> _naoEncontrados = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Per remote address: the failure count and the UTC start of its one-minute window.
	/// </summary>
	private readonly Dictionary<string, (int falhas, DateTime janela)> _falhasPorIp = new();
	/// <summary>
	/// _trava guards the lookup maps; _travaEscuta guards _escuta, _tentarDeNovo, Porta and Motivo
	/// during binding and shutdown.
	/// </summary>
	private readonly object _trava = new(), _travaEscuta = new();

	public ServidorFotos(Func<string> pastaEventos, int porta, Func<string>? pastaEventoAtivo = null)
	{
		_pastaEventos = pastaEventos;
		_pastaEventoAtivo = pastaEventoAtivo;
		// Zero, negative or too-large ports fall back to 8080.
		_portaConfigurada = porta is > 0 and <= 65535 ? porta : 8080;
		// Until binding succeeds, Porta only repeats the configured value; Rodando tells whether
		// anything is listening.
		Porta = _portaConfigurada;
	}

	/// <summary>Porta em que o servidor realmente está ligado (pode ser a configurada + reserva).</summary>
	public int Porta { get; private set; }
	public bool Rodando => _escuta != null;
	/// <summary>Motivo da falta atual do servidor, ou <c>null</c> quando está ligado/tentando normalmente.</summary>
	public string? Motivo { get; private set; }

	/// <summary>
	/// Never throws: a failed first attempt starts the retry timer, and an unexpected error is only
	/// logged. The null check under the lock keeps repeated calls from creating a second timer.
	/// </summary>
	public void Iniciar()
	{
		try
		{
			if (TentarLigar())
				return;
			// Se nenhuma porta está livre agora, tenta de novo em silêncio num timer — sem ele, o servidor
			// morreria na hora e só voltaria com o programa reaberto.
			lock (_travaEscuta)
				if (_tentarDeNovo == null && !_parar.IsCancellationRequested)
					_tentarDeNovo = new System.Threading.Timer(_ => TentarDeNovo(),
						null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
		}
		catch (Exception ex)
		{
			Core.Infra.Log.Aviso("Servidor de fotos local: falha ao ligar.", ex);
		}
	}

	private bool TentarLigar()
	{
		lock (_travaEscuta)
		{
			// After Dispose nothing binds again, even from a timer callback already in flight.
			if (_parar.IsCancellationRequested) return false;
			// Already listening counts as success, so calling Iniciar twice does not open a second
			// port.
			if (_escuta != null) return true;

			Exception? erro = null;
			// Math.Min keeps the range valid: configured 65530 tries only 65530 through 65535.
			int fim = Math.Min(65535, _portaConfigurada + PortasReserva);
			for (int p = _portaConfigurada; p <= fim; p++)
			{
				TcpListener? escuta = null;
				try
				{
					// Binding to IPAddress.Any accepts requests on every interface, not only the
					// address placed in the QR.
					escuta = new TcpListener(IPAddress.Any, p);
					escuta.Start();
				}
				catch (Exception ex)
				{
					erro = ex;
					// Releases whatever a failed Start may have taken before the next port is
					// tried.
					try { escuta?.Stop(); } catch { }
					continue;
				}
				// Guarda-se o listener desta volta para o loop de "aceitar" saber qual fechar (ver AceitarAsync).
				_escuta = escuta;
				Porta = p;
				Motivo = null;
				// The loop receives this exact listener so it can notice later when _escuta no
				// longer matches it.
				_ = Task.Run(() => AceitarAsync(escuta));
				Core.Infra.Log.Info($"Servidor de fotos local ligado na porta {p} ({string.Join(", ", EnderecosLocais())}).");
				if (p != _portaConfigurada)
					Core.Infra.Log.Aviso($"A porta {_portaConfigurada} está em uso por outro programa: o servidor de fotos local usa a porta {p}.", null);
				return true;
			}

			// Set only when every port in the range failed; a later successful bind clears it.
			Motivo = "porta em uso por outro programa";
			if (!_avisouPorta)
			{
				_avisouPorta = true;
				Core.Infra.Log.Aviso($"Não foi possível ligar o servidor de fotos local (portas {_portaConfigurada} a {fim} em uso por outro programa). Tenta de novo a cada 30 s.", erro);
			}
			return false;
		}
	}

	/// <summary>
	/// Timer callback on a thread-pool thread. On success it disposes its own timer under the lock,
	/// and any error is logged rather than escaping the timer.
	/// </summary>
	private void TentarDeNovo()
	{
		try
		{
			if (TentarLigar())
				lock (_travaEscuta)
				{
					_tentarDeNovo?.Dispose();
					_tentarDeNovo = null;
				}
		}
		catch (Exception ex)
		{
			Core.Infra.Log.Aviso("Servidor de fotos local: falha ao tentar ligar de novo.", ex);
		}
	}

	/// <summary>Endereço que vai dentro do QR: http://IP:porta/f/CÓDIGO ; <c>null</c> se não há rede.</summary>
	public string? Endereco(string codigo)
	{
		// The first entry is the highest-priority address from EnderecosLocais.
		var ip = EnderecosLocais().FirstOrDefault();
		// Also null when nothing is listening, so no QR points at a closed port.
		return ip == null || !Rodando ? null : $"http://{ip}:{Porta}/f/{codigo}";
	}

	/// <summary>IPv4 das interfaces ativas (prefere Wi-Fi/Ethernet e evita link-local 169.254).</summary>
	public static List<string> EnderecosLocais()
	{
		var lista = new List<(string ip, int prio)>();
		try
		{
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.OperationalStatus != OperationalStatus.Up) continue;
				if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
				// VPN corporativa (Cisco, etc.) intercepta a sub-rede inteira: o celular na Wi-Fi do
				// evento não a alcança e a foto não abre.
				if (ni.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase)) continue;
				// Virtual and Hyper-V adapters are skipped below, except for the hotspot address.
				bool virtual_ = ni.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
					|| ni.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase);
				// O hotspot do Windows (192.168.137.1) tem prioridade total; depois Wi-Fi, depois o resto.
				foreach (var ep in ni.GetIPProperties().UnicastAddresses)
				{
					if (ep.Address.AddressFamily != AddressFamily.InterNetwork) continue;
					var ip = ep.Address.ToString();
					if (ip.StartsWith("169.254.", StringComparison.Ordinal)) continue; // link-local sem rede
					if (virtual_ && ip != "192.168.137.1") continue;      // virtual só passa se for o hotspot
					int prio = ip == "192.168.137.1" ? 0
						: ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 2;
					lista.Add((ip, prio));
				}
			}
		}
		catch (Exception ex)
		{
			Core.Infra.Log.Aviso("Falha ao ler os endereços de rede.", ex);
		}
		// OrderBy is stable and Distinct keeps the first copy, so equal priorities stay in
		// interface order.
		return lista.OrderBy(i => i.prio).Select(i => i.ip).Distinct().ToList();
	}

	/// <summary>
	/// Runs until cancellation, until the listener is stopped, or until this listener is no longer
	/// the current one.
	/// </summary>
	private async Task AceitarAsync(TcpListener escuta)
	{
		while (!_parar.IsCancellationRequested)
		{
			TcpClient cliente;
			try { cliente = await escuta.AcceptTcpClientAsync(_parar.Token); }
			catch (OperationCanceledException) { break; }
			catch (ObjectDisposedException) { break; }
			catch (Exception ex)
			{
				// Listener já trocado (porta ocupada) ou travado: encerra esta volta em vez de girar
				// em erro o dia inteiro.
				if (_parar.IsCancellationRequested || _escuta != escuta) break;
				// Other accept errors are logged and retried after a 500 ms pause, so the loop
				// does not spin.
				Core.Infra.Log.Aviso("Servidor de fotos: falha ao aceitar conexão.", ex);
				await Task.Delay(500);
				continue;
			}

			// Teto de conexões simultâneas: sem ele, alguém na rede enche o computador de threads.
			if (!_conexoes.Wait(0))
			{
				// Wait(0) never blocks. The over-limit warning is logged once for the server's
				// lifetime.
				if (!_avisouLimite)
				{
					_avisouLimite = true;
					Core.Infra.Log.Aviso($"Servidor de fotos: mais de {MaxConexoes} conexões ao mesmo tempo; as extras são fechadas.", null);
				}
				// Refused clients get no response at all.
				try { cliente.Dispose(); } catch { }
				continue;
			}
			// Release sits in finally so the slot comes back even when AtenderAsync throws.
			_ = Task.Run(async () =>
			{
				try { await AtenderAsync(cliente); }
				finally { _conexoes.Release(); }
			});
		}
	}

	/// <summary>
	/// Owns and disposes the client. Network and cancellation errors end the connection silently;
	/// anything else is logged.
	/// </summary>
	private async Task AtenderAsync(TcpClient cliente)
	{
		using (cliente)
		{
			try
			{
				var fluxo = cliente.GetStream();
				// Prazo total do pedido: sem ele, um cliente que conecta e não manda nada segura um
				// slot dos 20 por tempo indeterminado e bloqueia o aceite. O prazo do pedido fica num CTS
				// próprio para não cancelar a resposta que vem a seguir.
				string? pedido;
				// The read deadline is linked to _parar, so Dispose also aborts a request that is
				// still arriving.
				using (var prazoPedido = CancellationTokenSource.CreateLinkedTokenSource(_parar.Token))
				{
					prazoPedido.CancelAfter(TimeSpan.FromSeconds(10));
					pedido = await LerPedidoAsync(fluxo, prazoPedido.Token);
				}
				// Null means the client closed early, went past a limit, or sent an empty first
				// line; the connection is closed with no reply.
				if (string.IsNullOrEmpty(pedido)) return;

				// O prazo do envio fica só aqui: a saída da foto até o fim do download.
				using var prazoEnvio = CancellationTokenSource.CreateLinkedTokenSource(_parar.Token);
				// A separate two-minute budget covers the whole response, including a long photo
				// download.
				prazoEnvio.CancelAfter(TimeSpan.FromMinutes(2));

				// A request line such as "GET /f/AB12 HTTP/1.1" splits into method, target and
				// version.
				var partes = pedido.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				var metodo = partes.Length > 0 ? partes[0].ToUpperInvariant() : "";
				// The method is upper-cased first, so "get" is accepted; any other method gets 405
				// with an Allow header.
				if (metodo != "GET" && metodo != "HEAD")
				{
					await EnviarAsync(fluxo, 405, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Método não permitido."), soCabecalho: false, prazoEnvio.Token);
					return;
				}

				// The query is cut before unescaping, and a missing target becomes "/".
				string caminho = partes.Length > 1 ? Uri.UnescapeDataString(partes[1].Split('?')[0]) : "/";
				// Em loopback o guard-rail de falhas nunca se aplica — ver Procurar.
				var ipRecebido = (cliente.Client.RemoteEndPoint as IPEndPoint)?.Address;
				// HEAD runs the same route but sends only headers; the remote address feeds the
				// per-address limit in Procurar.
				await ResponderAsync(fluxo, caminho, soCabecalho: metodo == "HEAD", ip: ipRecebido, prazoEnvio.Token);
			}
			catch (Exception ex) when (ex is IOException or TimeoutException or SocketException or ObjectDisposedException or OperationCanceledException)
			{
				// Conexão caiu no meio do pedido/resposta (rede, servidor encerrando, prazo estourado) — não há o que responder.
				return;
			}
			catch (Exception ex)
			{
				// Sem isto a conexão fechava sem a menor pista (o download no iPhone caía): o erro vai
				// pro log em vez de socket mudo.
				Core.Infra.Log.Aviso("Servidor de fotos: falha ao atender um pedido.", ex);
				return;
			}
		}
	}

	/// <summary>
	/// Lê o pedido até a linha em branco que o fecha (CRLFCRLF, ou LFLF de cliente deselegante).
	/// Antes a resposta saía ao primeiro <c>Read</c>: um TCP que chega fragmentado virava 405.
	/// Agora limita por tamanho, quantidade de linhas e prazo total — o pedido real cabe em ~80 bytes e 3 linhas.
	/// </summary>
	private static async Task<string?> LerPedidoAsync(Stream fluxo, CancellationToken ct)
	{
		// A single buffer holds everything read so far, so the blank-line check can look back
		// across earlier reads.
		var buffer = new byte[MaxBytesPedido];
		int total = 0;
		int linhas = 0;
		while (total < buffer.Length)
		{
			int n = await fluxo.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct);
			// Zero bytes means the peer closed before finishing the header.
			if (n == 0) return null;
			// Only newly read bytes are scanned, but the look-back checks can reach bytes from
			// earlier reads.
			for (int i = total; i < total + n; i++)
			{
				if (buffer[i] != (byte)'\n') continue;
				linhas++;
				// Fim do pedido HTTP: uma linha vazia fecha o cabeçalho — CRLFCRLF ou LFLF.
				bool fechou = (i >= 1 && buffer[i - 1] == (byte)'\n')
					|| (i >= 3 && buffer[i - 1] == (byte)'\r' && buffer[i - 2] == (byte)'\n' && buffer[i - 3] == (byte)'\r');
				// For "GET / HTTP/1.1\r\n\r\n", at the last '\n' the three bytes before it are
				// '\r', '\n', '\r'.
				if (fechou)
				{
					var todo = Encoding.ASCII.GetString(buffer, 0, i + 1);
					var primeira = todo.Split('\n')[0].TrimEnd('\r');
					// Only the request line is returned; the remaining headers are ignored.
					return primeira.Length == 0 ? null : primeira;
				}
				// The 51st newline without a closing blank line ends the request.
				if (linhas > MaxLinhasPedido) return null; // pedido rabiscando: não atende
			}
			total += n;
		}
		// The buffer filled without the end of the header appearing.
		return null; // estoura o limite sem fechar o pedido: recusa feita de propósito
	}

	private async Task ResponderAsync(Stream fluxo, string caminho, bool soCabecalho, System.Net.IPAddress? ip, CancellationToken ct)
	{
		// Routing is by case-insensitive prefix; anything unmatched falls through to the landing
		// page.
		if (caminho.StartsWith("/f/", StringComparison.OrdinalIgnoreCase))
		{
			// "/f/ab-12" becomes "ab12" after Limpar.
			string codigo = Limpar(caminho[3..]);
			var (arquivo, limitado) = Procurar(codigo, ip);
			if (limitado)
			{
				await EnviarAsync(fluxo, 429, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Pagina("Espere um pouco", "<p>Muitas tentativas seguidas. Espere um minuto e escaneie de novo.</p>")), soCabecalho, ct);
				return;
			}
			if (arquivo == null)
			{
				await EnviarAsync(fluxo, 404, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Pagina("Foto não encontrada", "<p>Confira o código ou peça ajuda à equipe.</p>")), soCabecalho, ct);
				return;
			}
			// After Limpar the code holds only letters and digits, which is why it goes unencoded
			// into the HTML and the attributes.
			var corpo = Pagina("Sua foto", $"<img src=\"/foto/{codigo}.jpg\" alt=\"Sua foto\">"
				+ $"<a class=\"botao\" href=\"/baixar/{codigo}.jpg\" download=\"foto-{codigo}.jpg\">Baixar a foto</a>"
				+ "<p class=\"dica\">No iPhone, se preferir, toque e segure a foto e escolha \"Salvar na Fototeca\".</p>");
			await EnviarAsync(fluxo, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(corpo), soCabecalho, ct);
			return;
		}

		// Foto pura (/foto/CÓDIGO.jpg) serve para a página do evento; /baixar/CÓDIGO.jpg é o mesmo
		// arquivo com o cabeçalho que faz o celular baixar em vez de só exibir.
		if (caminho.StartsWith("/foto/", StringComparison.OrdinalIgnoreCase)
			|| caminho.StartsWith("/baixar/", StringComparison.OrdinalIgnoreCase))
		{
			// Both routes serve the same file; only /baixar/ adds the attachment
			// Content-Disposition.
			bool baixar = caminho.StartsWith("/baixar/", StringComparison.OrdinalIgnoreCase);
			// The extension is dropped whatever it is: "/foto/AB12.png" looks up "AB12".
			string codigo = Limpar(Path.GetFileNameWithoutExtension(caminho));
			var (arquivo, limitado) = Procurar(codigo, ip);
			if (limitado) { await EnviarAsync(fluxo, 429, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Muitas tentativas. Espere um minuto."), soCabecalho, ct); return; }
			FileStream? fotoStream = null;
			try
			{
				// The sharing flags let the rest of the program keep writing or deleting the file
				// while it is being served.
				if (arquivo != null && File.Exists(arquivo))
					fotoStream = new FileStream(arquivo, FileMode.Open, FileAccess.Read,
						FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize: 81920, useAsync: true);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { fotoStream = null; /* some entre o ls e o open: tratado como "não encontrada" */ }
			// A missing path, a vanished file or an open that failed all answer 404.
			if (fotoStream == null)
				{ await EnviarAsync(fluxo, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Foto não encontrada."), soCabecalho, ct); return; }
			await using (fotoStream)
			{
				// Se o arquivo muda de tamanho entre o ls e o stream, o cabeçalho
				// sai com o tamanho REAL do stream.
				await EnviarCabecalhoAsync(fluxo, 200, "image/jpeg", fotoStream.Length,
					baixar ? $"attachment; filename=\"foto-{codigo}.jpg\"" : null, ct);
				if (!soCabecalho) await fotoStream.CopyToAsync(fluxo, 81920, ct);
				await fluxo.FlushAsync(ct);
			}
			// Only real transfers are logged; HEAD requests are not.
			if (!soCabecalho)
				Core.Infra.Log.Info($"Servidor de fotos: foto {codigo} {(baixar ? "baixada" : "aberta")} por um celular.");
			return;
		}

		// Every other path, "/" included, gets the landing page with status 200.
		await EnviarAsync(fluxo, 200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Pagina("PrismBooth", "<p>Escaneie o QR code da tela para receber a sua foto.</p>")), soCabecalho, ct);
	}

	/// <summary>
	/// Keeps letters and digits, Unicode letters included, up to 16 of them: "../AB12?" gives
	/// "AB12". An empty result is rejected by Procurar.
	/// </summary>
	private static string Limpar(string codigo)
		=> new(codigo.Where(char.IsLetterOrDigit).Take(16).ToArray());

	/// <summary>
	/// Only the title is HTML-encoded; corpo is inserted as given, so callers build it from cleaned
	/// values.
	/// </summary>
	private static string Pagina(string titulo, string corpo)
		=> "<!doctype html><html lang=\"pt-BR\"><head><meta charset=\"utf-8\">"
		+ "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
		+ $"<title>{WebUtility.HtmlEncode(titulo)}</title>"
		+ "<style>body{margin:0;font-family:system-ui,sans-serif;background:#1b2350;color:#fff;text-align:center;padding:18px}"
		+ "h1{font-size:22px;margin:8px 0 16px}img{max-width:100%;max-height:70vh;border-radius:10px;box-shadow:0 8px 30px #0008}"
		+ ".botao{display:block;margin:18px auto 8px;max-width:340px;padding:16px;border-radius:30px;background:#29b2a0;color:#fff;"
		+ "font-size:20px;font-weight:600;text-decoration:none}.dica{color:#bfc5f7;font-size:14px}</style></head><body>"
		+ $"<h1>{WebUtility.HtmlEncode(titulo)}</h1>{corpo}</body></html>";

	/// <summary>
	/// Checks run in order: code validity, then the cache, then the per-address limit, then the
	/// file search. Invalid codes are neither looked up nor counted as failures.
	/// </summary>
	private (string? caminho, bool limitado) Procurar(string codigo, System.Net.IPAddress? ip)
	{
		if (codigo.Length == 0 || !Core.Compartilhar.CodigoSessao.Valido(codigo.ToUpperInvariant()))
			return (null, false);
		// Loopback vira null: nenhum guard-rail por endereço, de nenhum tipo, vale em loopback.
		string? chave = ip == null || IPAddress.IsLoopback(ip) ? null : ip.ToString();
		var agora = DateTime.UtcNow;
		lock (_trava)
		{
			if (_cache.TryGetValue(codigo, out var caminho) && File.Exists(caminho))
				return (caminho, false);
			// The limit applies only inside the current window; once it is a minute old, lookups
			// go through again.
			if (chave != null && _falhasPorIp.TryGetValue(chave, out var f)
				&& agora - f.janela < TimeSpan.FromMinutes(1) && f.falhas >= MaxFalhasPorMinuto)
				return (null, true); // mais de 20 tentativas por minuto neste endereço
		}
		// The file search runs outside the lock, so a slow disk does not hold up other requests.
		var encontrado = ArquivoDoCodigo(codigo);
		if (encontrado == null && chave != null)
		{
			lock (_trava)
			{
				// Poda preguiçosa: o mapa de falhas não cresce sem limite.
				if (_falhasPorIp.Count > 1000)
				{
					foreach (var k in _falhasPorIp.Where(p => agora - p.Value.janela >= TimeSpan.FromMinutes(1)).Select(p => p.Key).ToList())
						_falhasPorIp.Remove(k);
					if (_falhasPorIp.Count > 1000)
						_falhasPorIp.Clear();
				}
				// The window is fixed, not sliding: it starts at the first failure, and a failure
				// 60 seconds or more later restarts the count at 1.
				_falhasPorIp[chave] = _falhasPorIp.TryGetValue(chave, out var f) && agora - f.janela < TimeSpan.FromMinutes(1)
					? (f.falhas + 1, f.janela) : (1, agora);
			}
		}
		return (encontrado, false);
	}

	/// <summary>
	/// Reads the whole file as UTF-8 while allowing others to write or delete it at the same time.
	/// </summary>
	private static string LerTexto(string caminho)
	{
		// Compartilhado: o editor pode estar regravando o próprio arquivo neste instante.
		using var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
		using var leitor = new StreamReader(fs, Encoding.UTF8);
		return leitor.ReadToEnd();
	}

	/// <summary>
	/// Any status not listed gets the reason text "Error".
	/// </summary>
	private static string TextoStatus(int status) => status switch
	{
		200 => "OK",
		404 => "Not Found",
		405 => "Method Not Allowed",
		429 => "Too Many Requests",
		_ => "Error"
	};

	/// <summary>
	/// Every response sends Connection: close, so each connection serves exactly one request;
	/// headers are encoded as ASCII.
	/// </summary>
	private static async Task EnviarCabecalhoAsync(Stream fluxo, int status, string tipo, long tamanho, string? disposicao, CancellationToken ct)
	{
		string cabecalho = $"HTTP/1.1 {status} {TextoStatus(status)}\r\n"
			+ $"Content-Type: {tipo}\r\nContent-Length: {tamanho}\r\n"
			+ "Cache-Control: no-store\r\n"
			+ "X-Content-Type-Options: nosniff\r\nConnection: close\r\n"
			+ (status == 405 ? "Allow: GET, HEAD\r\n" : "")
			+ (disposicao != null ? "Content-Disposition: " + disposicao + "\r\n" : "")
			+ "\r\n";
		await fluxo.WriteAsync(Encoding.ASCII.GetBytes(cabecalho), ct);
	}

	/// <summary>
	/// Content-Length is the body length even for HEAD, where the body itself is skipped.
	/// </summary>
	private static async Task EnviarAsync(Stream fluxo, int status, string tipo, byte[] corpo, bool soCabecalho, CancellationToken ct, string? disposicao = null)
	{
		await EnviarCabecalhoAsync(fluxo, status, tipo, corpo.Length, disposicao, ct);
		if (!soCabecalho)
			await fluxo.WriteAsync(corpo, ct);
		await fluxo.FlushAsync(ct);
	}

	/// <summary>
	/// Cancels first so in-flight binding attempts and accept loops see the stop. Stopping the
	/// listener under the lock then ends its AcceptTcpClientAsync, and open requests end through
	/// their linked tokens.
	/// </summary>
	public void Dispose()
	{
		_parar.Cancel();
		lock (_travaEscuta)
		{
			_tentarDeNovo?.Dispose();
			_tentarDeNovo = null;
			try { _escuta?.Stop(); } catch { }
			_escuta = null;
		}
	}
}
