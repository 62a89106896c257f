/*
 * Keeps this kiosk's license in step with the licensing server through POSTs to /lic/{action}. All
 * of them go through PedirAsync, which also leaves the device-limit flag and the device list in
 * shared fields for the caller that just awaited it. EntrarAsync and LiberarAsync write or clear
 * the token, key, email and highest-seen date in the config. Two background loops started by
 * Iniciar renew the token and poll the cloud policy, then hand their changes to the UI thread
 * through NaTela. Every change ends in Reavaliar, which recomputes Avaliacao, saves the
 * highest-seen date when it has advanced, and raises Mudou.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Cabine.Core.Licencas;
using Microsoft.Win32;

namespace Cabine.App.Licencas;

/// <summary>
/// Cliente do servidor de licenças. Conecta o aparelho à conta, renova o token a cada 6 horas
/// e consulta a política da nuvem. Sem internet vale o token gravado na última renovação,
/// enquanto ele ainda valer. Falhas de rede nunca mexem na cabine: o que manda é o token
/// gravado e a data de validade.
/// </summary>
internal sealed class ServicoLicenca : IDisposable
{
    /// <summary>Servidor padrão, a nuvem de produção; outro endereço vem da configuração.</summary>
    public const string ServidorPadrao = "https://fotos.ixtalia.example";

    /// <summary>Painel da conta da cabine.</summary>
    public const string PainelProducao = "https://painel.ixtalia.example";

    /// <summary>Painel dos ambientes de teste.</summary>
    public const string PainelTeste = "https://painel-teste.ixtalia.example";

    /// <summary>Página de planos, no site do produto.</summary>
    public const string PrecosProducao = "https://ixtalia.example/precos";
    /// <summary>
    /// The same pricing page in the test environment, picked when EhAmbienteTeste holds.
    /// </summary>
    public const string PrecosTeste = "https://site-teste.ixtalia.example/precos";

    /// <summary>Formulário de avaliação do produto, no site.</summary>
    public const string TesteGratisProducao = "https://ixtalia.example/testar";
    /// <summary>
    /// The same trial form in the test environment, picked when EhAmbienteTeste holds.
    /// </summary>
    public const string TesteGratisTeste = "https://site-teste.ixtalia.example/testar";

    /// <summary>
    /// Fala da tela do administrador quando <see cref="EnderecoSeguro"/> recusa um endereço.
    /// </summary>
    public const string AvisoEnderecoInseguro =
        "O endereço precisa começar com https://. Deixe vazio para usar a nuvem IxtaLia.";

    /// <summary>
    /// One client serves every request, and each call is cut off after 20 seconds. Dispose releases
    /// it.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly ConfigCabine _config;
    private readonly Action _salvarConfig;
    /// <summary>
    /// Captured in the constructor, so construct on the UI thread if loop results must land there.
    /// When it is null, NaTela runs actions inline on the worker thread.
    /// </summary>
    private readonly SynchronizationContext? _tela;
    private readonly CancellationTokenSource _parar = new();

    // Última maior data vista gravada no disco: só grava de novo quando avança uma hora ou mais.
    private DateTime? _vistaSalva;

    // O relógio fica preso ao do servidor: o momento da última troca feita pela nuvem e o
    // Environment.TickCount64 daquela hora dão o tempo real decorrido desde então, sem depender
    // do relógio do computador.
    private DateTime _referenciaUtc;
    /// <summary>
    /// The Environment.TickCount64 value at the moment _referenciaUtc was set. Its difference from
    /// a later tick count gives elapsed time that a clock change cannot alter.
    /// </summary>
    private long _referenciaTicks;

    // Mensagem da recusa da nuvem: enquanto não vem uma renovação boa, a licença roda como vencida.
    private string? _recusadaPelaNuvem;

    /// <summary>
    /// The first 20 hex characters of a SHA-256 hash, computed once by IdDaMaquina. Every request
    /// sends it, and tokens are checked against it.
    /// </summary>
    public string Maquina { get; }

    /// <summary>
    /// Última avaliação da licença.
    /// </summary>
    public AvaliacaoLicenca Avaliacao { get; private set; }

    /// <summary>
    /// Raised at the end of every Reavaliar, even when the situation did not change. Loop results
    /// raise it through NaTela, while EntrarAsync and LiberarAsync raise it on their awaiting
    /// caller's continuation.
    /// </summary>
    public event Action? Mudou;

    private string Servidor
    {
        // EnderecoSeguro returns null only for a non-loopback http address, so such a setting
        // silently falls back to the default server.
        get
        {
            // Endereço digitado na tela (localhost, IP da rede local, outro host) — http
            // só é aceito para endereço local.
            return EnderecoSeguro(_config.ServidorLicencas, out _) ?? ServidorPadrao;
        }
    }

    /// <summary>
    /// Endereço do painel da conta da cabine — derivado dos endereços configurados:
    /// um endereço de teste ("https://fotos-teste.ixtalia.example") leva ao painel de teste,
    /// qualquer outro ao de produção.
    /// </summary>
    public string EnderecoPainel =>
        EnderecoPainelDe(_config.ServidorLicencas, _config.EnderecoSite);

    /// <summary>
    /// Painel do primeiro endereço que digitou em teste — o do servidor de licenças ganha do
    /// "Tutorial do cliente" porque é ele que a cabine usa; se nenhum é de teste, o de produção.
    /// </summary>
    public static string EnderecoPainelDe(params string?[] servidores)
    {
        // The candidates are checked in argument order, and the first one that qualifies decides
        // the result.
        foreach (string? candidato in servidores)
        {
            // A candidate counts as test only when it is an absolute URI whose host ends in the
            // product's domain and contains "-teste". Blank or unparsable entries are skipped.
            if (!string.IsNullOrWhiteSpace(candidato)
                && Uri.TryCreate(candidato.Trim(), UriKind.Absolute, out Uri? probe)
                && probe.Host.EndsWith(".ixtalia.example", StringComparison.OrdinalIgnoreCase)
                && probe.Host.Contains("-teste", StringComparison.OrdinalIgnoreCase))
            {
                return PainelTeste;
            }
        }

        return PainelProducao;
    }

    /// <summary>Página de preços do mesmo ambiente do servidor ativo (teste ou produção).</summary>
    public string EnderecoPrecos => EhAmbienteTeste ? PrecosTeste : PrecosProducao;

    /// <summary>Página de avaliação do mesmo ambiente.</summary>
    public string EnderecoTesteGratis => EhAmbienteTeste ? TesteGratisTeste : TesteGratisProducao;

    /// <summary>
    /// The string comparison works because EnderecoPainelDe always returns one of the two
    /// constants.
    /// </summary>
    private bool EhAmbienteTeste =>
        EnderecoPainelDe(_config.ServidorLicencas, _config.EnderecoSite) == PainelTeste;

    /// <summary>
    /// Endereço digitado na Licença: vazio é a nuvem IxtaLia; texto que não é endereço
    /// absoluto cai no mesmo padrão. Texto http só passa para localhost/loopback; fora disso
    /// volta null e o aviso diz o que a tela tem de escrever.
    /// </summary>
    public static string? EnderecoSeguro(string? configurado, out string? aviso)
    {
        aviso = null;
        // A blank setting means the default server, with no warning.
        if (string.IsNullOrWhiteSpace(configurado))
        {
            // This default is already known to be https, so callers may use it as-is.
            return ServidorPadrao;
        }

        // Surrounding spaces and trailing slashes are stripped so that "{Servidor}/lic/..." never
        // gets a doubled slash.
        string texto = configurado.Trim().TrimEnd('/');
        // Text that is not an absolute URI also falls back to the default without a warning. Only
        // a real but insecure address produces null.
        if (!Uri.TryCreate(texto, UriKind.Absolute, out Uri? uri))
        {
            return ServidorPadrao;
        }

        // https is always accepted. Plain http is accepted only when the host is loopback.
        bool seguro = uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp
                && (uri.IsLoopback || uri.Host is "localhost" or "127.0.0.1" or "[::1]"));
        if (seguro)
        {
            return texto;
        }

        aviso = AvisoEnderecoInseguro;
        return null;
    }

    /// <summary>
    /// The highest-seen date is loaded before the first evaluation. The clock anchor starts at
    /// local time, because no server time is known yet.
    /// </summary>
    public ServicoLicenca(ConfigCabine config, Action salvarConfig)
    {
        _config = config;
        _salvarConfig = salvarConfig;
        _tela = SynchronizationContext.Current;
        Maquina = IdDaMaquina();
        _vistaSalva = _config.LicencaMaiorDataVista;
        _referenciaUtc = DateTime.UtcNow;
        _referenciaTicks = Environment.TickCount64;
        // AvaliarAgora may move LicencaMaiorDataVista here. It is not saved and Mudou is not
        // raised until the first Reavaliar.
        Avaliacao = AvaliarAgora();
        Log.Info($"Licença: {Avaliacao.Situacao}.");
    }

    private void AncorarRelogio(DateTime? horaServidorUtc)
    {
        // A null value, meaning no readable issue time, leaves the previous anchor in place.
        if (horaServidorUtc.HasValue)
        {
            _referenciaUtc = horaServidorUtc.Value;
            _referenciaTicks = Environment.TickCount64;
        }
    }

    /// <summary>Aparelhos da conta quando a última entrada esbarrou no limite de aparelhos.</summary>
    public IReadOnlyList<AparelhoConta> AparelhosNoLimite { get; private set; } = [];

    // Roda a ação na thread da tela (quando há uma); falha só vai para o log.
    private void NaTela(Action acao)
    {
        // With no context there is nothing to post to, so the action runs synchronously on the
        // calling thread.
        if (_tela is null)
        {
            try
            {
                acao();
            }
            catch (Exception ex)
            {
                Log.Aviso("Licença: falha ao aplicar renovação.", ex);
            }

            return;
        }

        // Post returns at once. The action runs later on the UI thread, and any exception there is
        // only logged.
        _tela.Post(_ =>
        {
            try
            {
                acao();
            }
            catch (Exception ex)
            {
                Log.Aviso("Licença: falha ao aplicar renovação.", ex);
            }
        }, null);
    }

    /// <summary>
    /// Both loops run fire-and-forget on the thread pool. They stop only when Dispose cancels
    /// _parar.
    /// </summary>
    public void Iniciar()
    {
        _ = Task.Run(RenovarPeriodicamenteAsync);
        _ = Task.Run(ConsultarPoliticaPeriodicamenteAsync);
    }

    /// <summary>
    /// Quando a nuvem exige a licença, ela passa a ser exigida também neste computador, sem o
    /// administrador fazer nada nele. Só liga, nunca desliga.
    /// </summary>
    private async Task ConsultarPoliticaPeriodicamenteAsync()
    {
        while (!_parar.IsCancellationRequested)
        {
            TimeSpan espera = PoliticaLicenca.Intervalo;
            try
            {
                bool? exigida = await ConsultarPoliticaAsync();
                // No answer switches to the no-answer interval for the next try.
                if (exigida is null)
                {
                    espera = PoliticaLicenca.IntervaloSemResposta;
                }
                else if (exigida == true && !_config.ExigirLicencaNuvem)
                {
                    NaTela(() =>
                    {
                        // The setting is checked again on the UI thread. The config is saved and
                        // the license re-evaluated only when Aplicar reports a change.
                        if (PoliticaLicenca.Aplicar(_config, true))
                        {
                            _salvarConfig();
                            Log.Info("Licença: a nuvem passou a exigir a licença neste computador"
                                + " (sem licença, as fotos saem com marca d'água).");
                            Reavaliar();
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                espera = PoliticaLicenca.IntervaloSemResposta;
                Log.Aviso("Licença: falha ao consultar a política da nuvem (tenta de novo depois).", ex);
            }

            try
            {
                // Dispose cancels this wait, which ends the loop through the break below.
                await Task.Delay(espera, _parar.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Lê /lic/politica: true/false = cabine amarrada; null = não respondeu.</summary>
    private async Task<bool?> ConsultarPoliticaAsync()
    {
        try
        {
            using CancellationTokenSource tempo = CancellationTokenSource.CreateLinkedTokenSource(_parar.Token);
            // The request ends at PoliticaLicenca.Limite or when the service is disposed,
            // whichever comes first.
            tempo.CancelAfter(PoliticaLicenca.Limite);
            using HttpResponseMessage resp = await _http.GetAsync($"{Servidor}/lic/politica", tempo.Token);
            // A non-success status counts as no answer. Otherwise PoliticaLicenca.Ler turns the
            // body into the result.
            return !resp.IsSuccessStatusCode
                ? null
                : PoliticaLicenca.Ler(await resp.Content.ReadAsStringAsync(tempo.Token));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // A timeout or a disposal during the request is also reported as no answer.
            return null;
        }
    }

    /// <summary>Falha da última ação foi o limite de aparelhos da conta (o painel oferece liberar).</summary>
    public bool UltimoErroFoiLimite { get; private set; }

    /// <summary>
    /// Aparelhos da conta. Com email e senha, a conta digitada; sem eles, a conta da licença
    /// gravada neste computador. <paramref name="liberar"/> libera a vaga do aparelho escolhido.
    /// </summary>
    public async Task<(IReadOnlyList<AparelhoConta>? Aparelhos, string Erro)> AparelhosDaContaAsync(
        string? email = null, string? senha = null, AparelhoConta? liberar = null)
    {
        object corpo;
        // Email and password identify the account. When they are absent, the stored token does.
        if (email is not null)
        {
            email = email.Trim().ToLowerInvariant();
            corpo = liberar is null
                ? new { email, senha, maquina = Maquina }
                : new { email, senha, maquina = Maquina, alvo = liberar.Alvo, fim = liberar.Fim };
        }
        else
        {
            string token = _config.LicencaToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                return (null, "Nenhuma conta conectada neste computador.");
            }

            corpo = liberar is null ? new { token } : new { token, alvo = liberar.Alvo, fim = liberar.Fim };
        }

        // The action name depends on whether a device is being freed. The list itself is read from
        // _ultimaLista, which PedirAsync has just filled from this response.
        var (ok, _, erro) = await PedirAsync(liberar is null ? "aparelhos" : "liberar-outro", corpo);
        IReadOnlyList<AparelhoConta>? lista = _ultimaLista;
        // A success without a "lista" field counts as a failure.
        if (ok && lista is not null)
        {
            if (liberar is not null)
            {
                Log.Info($"Conta: aparelho \"{liberar.Nome}\" liberado a partir deste computador.");
            }

            return (lista, "");
        }

        // An empty error text gets a generic sentence.
        return (null, string.IsNullOrEmpty(erro) ? "Não foi possível ver os aparelhos da conta." : erro);
    }

    /// <summary>
    /// Conecta o computador à conta do painel (email e senha) e grava a licença.
    /// </summary>
    public async Task<(bool Ok, string Mensagem)> EntrarAsync(string email, string senha)
    {
        // The email is trimmed and lower-cased so that the same account always matches however it
        // was typed.
        email = email.Trim().ToLowerInvariant();
        var (ok, token, erro) = await PedirAsync("entrar", new
        {
            email,
            senha,
            maquina = Maquina,
            nome = System.Environment.MachineName,
        });

        // The limit flag is set only on failure. AparelhosNoLimite then holds the list the server
        // sent, or an empty one.
        UltimoErroFoiLimite = !ok && _ultimoPedidoLimite;
        AparelhosNoLimite = UltimoErroFoiLimite ? _ultimaLista ?? [] : [];
        if (!ok || token is null)
        {
            return (false, erro);
        }

        // Ler may return null. The key and the highest-seen date are then stored as null, while
        // the token is still saved.
        var dados = VerificadorLicenca.Ler(token, Maquina);
        _config.LicencaEmail = email;
        _config.LicencaChave = dados?.Chave;
        _config.LicencaToken = token;
        // The highest-seen date restarts at the token's issue time, which also becomes the new
        // clock anchor.
        _config.LicencaMaiorDataVista = dados?.Emitido;
        AncorarRelogio(dados?.Emitido);
        _salvarConfig();
        // The value was just saved, so the saved marker is synced and Reavaliar does not save
        // again.
        _vistaSalva = _config.LicencaMaiorDataVista;
        _recusadaPelaNuvem = null;
        Reavaliar();
        Log.Info($"Conta {Cabine.App.Infra.Segredos.MascararEmail(email)} conectada neste computador"
            + $" ({Avaliacao.Situacao}).");
        // The server may accept the sign-in while the token still fails evaluation on this
        // machine. The result is then false, with the evaluation's message.
        return (Avaliacao.Situacao == SituacaoLicenca.Valida, Avaliacao.Mensagem);
    }

    /// <summary>
    /// Desconecta este computador da conta: libera a vaga no servidor e apaga a licença gravada aqui.
    /// </summary>
    public async Task<(bool Ok, string Mensagem)> LiberarAsync()
    {
        // Without a stored key there is no seat to release, so the server is not called.
        if (string.IsNullOrWhiteSpace(_config.LicencaChave))
        {
            return (false, "Nenhuma conta conectada neste computador.");
        }

        var (ok, _, erro) = await PedirAsync("liberar", new
        {
            chave = _config.LicencaChave,
            maquina = Maquina,
            token = _config.LicencaToken,
        });
        // If the server refuses or cannot be reached, the local license stays in place. The seat
        // was not freed.
        if (!ok)
        {
            return (false, erro);
        }

        // Everything about the account is cleared together, so the next evaluation sees no
        // license.
        _config.LicencaToken = null;
        _config.LicencaChave = null;
        _config.LicencaEmail = null;
        _config.LicencaMaiorDataVista = null;
        _salvarConfig();
        _vistaSalva = null;
        _recusadaPelaNuvem = null;

        Reavaliar();
        return (true, "Conta desconectada deste computador. "
            + "A vaga pode ser usada em outro.");
    }

    private void Reavaliar()
    {
        Avaliacao = AvaliarAgora();
        // A maior data vista cresce a cada avaliação; persiste a cada hora de avanço
        // para o relógio não voltar com o programa.
        DateTime? atual = _config.LicencaMaiorDataVista;
        // Example: last saved at 10:00, now 10:40, so nothing is written. At 11:05 it saves and
        // the marker moves to 11:05. A null marker always saves.
        if (atual.HasValue && (!_vistaSalva.HasValue || atual.Value - _vistaSalva.Value >= TimeSpan.FromHours(1)))
        {
            _salvarConfig();
            _vistaSalva = atual;
        }

        Mudou?.Invoke();
    }

    // Embrulho do VerificadorLicenca: a recusa da nuvem por cima da avaliação e a maior data
    // vista presa ao relógio ancorado no servidor.
    private AvaliacaoLicenca AvaliarAgora()
    {
        DateTime agora = DateTime.UtcNow;
        // The evaluation always uses the computer's current UTC time. Capping the highest-seen
        // date below happens after it.
        AvaliacaoLicenca bruto = VerificadorLicenca.Avaliar(_config.LicencaToken, Maquina, agora, null, _config.LicencaMaiorDataVista);
        // Recusada pela nuvem: a licença roda como vencida até uma renovação boa
        if (_recusadaPelaNuvem is not null && bruto.Situacao == SituacaoLicenca.Valida)
        {
            bruto = new AvaliacaoLicenca(SituacaoLicenca.Vencida, bruto.Dados, _recusadaPelaNuvem);
        }

        DateTime? maiorAtual = _config.LicencaMaiorDataVista;
        DateTime? proposta = VerificadorLicenca.NovaMaiorDataVista(bruto, agora, maiorAtual);

        // A maior data vista não passa do relógio ancorado (momento da última troca pela nuvem
        // mais o tempo real decorrido) somado à folga: um relógio do computador adiantado não
        // empurra a marca além disso, e ela nunca volta para trás.
        if (proposta is DateTime candidata && maiorAtual is DateTime antes && candidata > antes)
        {
            // Math.Max keeps the elapsed time from going negative.
            TimeSpan emAndamento = TimeSpan.FromMilliseconds(Math.Max(0, Environment.TickCount64 - _referenciaTicks));
            DateTime realAgora = _referenciaUtc + emAndamento + FolgaRelogio;
            if (candidata > realAgora)
            {
                candidata = realAgora > antes ? realAgora : antes;
            }

            proposta = candidata;
        }

        // This only updates memory. Saving is left to Reavaliar or to the caller.
        _config.LicencaMaiorDataVista = proposta;
        return bruto;
    }

    private async Task RenovarPeriodicamenteAsync()
    {
        while (!_parar.IsCancellationRequested)
        {
            // Six hours is the normal interval. Network errors shorten it to 15 minutes.
            TimeSpan espera = TimeSpan.FromHours(6);
            try
            {
                string? chave = _config.LicencaChave;
                string? atual = _config.LicencaToken;
                // Renewal needs both a key and a token. Without them the loop only re-evaluates.
                if (!string.IsNullOrWhiteSpace(chave) && !string.IsNullOrWhiteSpace(atual))
                {
                    var (ok, token, erro) = await PedirAsync("renovar", new
                    {
                        chave,
                        maquina = Maquina,
                        token = atual,
                    });
                    string? recusa = null;
                    // The prefix matches the fixed sentence PedirAsync returns on network, timeout
                    // or JSON errors.
                    if ((!ok || token is null) && erro.StartsWith("Sem conexão", StringComparison.Ordinal))
                    {
                        espera = TimeSpan.FromMinutes(15); // sem internet: tenta de novo logo
                    }
                    else if ((!ok || token is null) && RecusaRenovacao.Ler(erro) is { } recusada)
                    {
                        Log.Aviso($"Licença: {erro}", null);
                        recusa = recusada;
                    }

                    // The result is applied on the UI thread, even when nothing changed, so
                    // Reavaliar always runs.
                    NaTela(() =>
                    {
                        if (ok && token is not null)
                        {
                            // Só renova se a conta à licença ainda é a mesma do POST (ninguém
                            // conectou ou desconectou a conta no meio do caminho)
                            if (_config.LicencaChave == chave)
                            {
                                _config.LicencaToken = token;
                                DateTime? emitido = VerificadorLicenca.Ler(token, Maquina)?.Emitido;
                                // If the new token has no readable issue time, the previous
                                // highest-seen date is kept.
                                _config.LicencaMaiorDataVista = emitido ?? _config.LicencaMaiorDataVista;
                                AncorarRelogio(emitido);
                                _salvarConfig();
                                _vistaSalva = _config.LicencaMaiorDataVista;
                                _recusadaPelaNuvem = null;
                            }
                        }
                        else if (recusa is not null && _config.LicencaChave == chave && _config.LicencaToken == atual)
                        {
                            // Só vale se a licença gravada ainda é a mesma do pedido recusado
                            if (_recusadaPelaNuvem is null)
                            {
                                Log.Aviso("Licença: recusada pela nuvem; a marca d'água volta a partir da próxima sessão.", null);
                            }

                            _recusadaPelaNuvem = recusa;
                        }

                        Reavaliar();
                    });
                }
                else
                {
                    // Sem chave ainda: a avaliação roda assim mesmo — quem manda é o token
                    NaTela(Reavaliar);
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown in this pass also shortens the wait to 15 minutes.
                espera = TimeSpan.FromMinutes(15); // servidor fora do ar: tenta de novo logo
                Log.Aviso("Licença: falha ao renovar (tenta de novo depois).", ex);
            }

            try
            {
                await Task.Delay(espera, _parar.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Set by every PedirAsync call and read by its caller right after the await.
    /// </summary>
    private bool _ultimoPedidoLimite;
    private IReadOnlyList<AparelhoConta>? _ultimaLista;

    // Aparelhos da conta na resposta do servidor (campo "lista"); null quando ela não vem.
    private static IReadOnlyList<AparelhoConta>? LerLista(JsonElement raiz)
    {
        // A null result means there was no list, which is different from an empty one.
        if (raiz.ValueKind != JsonValueKind.Object
            || !raiz.TryGetProperty("lista", out JsonElement lista)
            || lista.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var resultado = new List<AparelhoConta>();
        foreach (JsonElement item in lista.EnumerateArray())
        {
            // A missing or non-string field reads as an empty string.
            string Texto(string nome) => item.TryGetProperty(nome, out JsonElement v)
                && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            // Items that are not JSON objects are skipped.
            if (item.ValueKind == JsonValueKind.Object)
            {
                // The last contact is read as UTC with the invariant culture. Unparsable or
                // missing text gives null.
                DateTime? ultimoContato = DateTime.TryParse(
                    Texto("ultimoContato"),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTime quando)
                    ? quando
                    : null;
                // Only a JSON true marks the current device. Any other value or a missing field
                // means false.
                bool este = item.TryGetProperty("este", out JsonElement e) && e.ValueKind == JsonValueKind.True;
                resultado.Add(new AparelhoConta(
                    Texto("alvo"), Texto("fim"), Texto("nome"),
                    Texto("tipo") == "ipad",
                    ultimoContato, este));
            }
        }

        return resultado;
    }

    // POST em /lic/{acao}: devolve se deu certo, o token (se veio) e a frase de erro;
    // guarda o aviso de limite e a lista de aparelhos da resposta
    private async Task<(bool Ok, string? Token, string Erro)> PedirAsync(string acao, object corpo)
    {
        // Both fields are cleared first, so a failed request leaves no limit flag and no list from
        // an earlier call.
        _ultimoPedidoLimite = false;
        _ultimaLista = null;
        try
        {
            using HttpResponseMessage resp = await _http.PostAsJsonAsync($"{Servidor}/lic/{acao}", corpo);
            string texto = await resp.Content.ReadAsStringAsync();
            using JsonDocument doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(texto) ? "{}" : texto);
            _ultimoPedidoLimite = doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("limite", out JsonElement limite)
                && limite.ValueKind == JsonValueKind.True;
            _ultimaLista = LerLista(doc.RootElement);
            // A success without a "token" field returns Ok with a null token.
            return resp.IsSuccessStatusCode
                ? (true, doc.RootElement.TryGetProperty("token", out JsonElement tk) ? tk.GetString() : null, "")
                // Sem o campo erro, a frase leva o código HTTP
                : (false, null,
                    doc.RootElement.TryGetProperty("erro", out JsonElement erroCampo)
                        ? erroCampo.GetString() ?? "Erro."
                        : $"O servidor respondeu {(int)resp.StatusCode}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // This sentence is used as a marker: the renewal loop checks its "Sem conexão" prefix
            // to retry sooner.
            return (false, null, "Sem conexão com o servidor de licenças. Verifique a internet e tente de novo.");
        }
    }

    /// <summary>
    /// The slack allowed above the anchored clock when the highest-seen date is capped.
    /// </summary>
    private static readonly TimeSpan FolgaRelogio = TimeSpan.FromMinutes(30);

    // Chave MachineGuid (uuid estável do Windows), gravada no registro na instalação; sem ela
    // cai no nome do host — mudança de identificador invalida a chave gravada no config
    private static string IdDaMaquina()
    {
        string? guid = null;
        try
        {
            // The 64-bit registry view is read whatever the process bitness. Any failure leaves
            // guid null.
            using var chave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = chave?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // cai no nome do host
        }

        // The fixed prefix is hashed together with the GUID, or with the host name when there is
        // none. The same machine therefore always yields the same identifier.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("IxtaLia|" + (guid ?? System.Environment.MachineName)));
        // 20 hex characters keep 80 bits of the hash.
        return Convert.ToHexString(hash)[..20];
    }

    public void Dispose()
    {
        // Cancelling stops both loops at their next wait or policy request.
        _parar.Cancel();
        _http.Dispose();
    }
}
