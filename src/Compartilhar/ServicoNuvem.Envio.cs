/*
 * The sending pass of ServicoNuvem. One turn goes through the events, the active one first, skipping
 * those marked as another account's and those in their backoff. An event with queued photos or
 * e-mails (and the active event always) is first sent to the cloud when its data changed; then its
 * queued photos go up, oldest first, at most MaxFotosPorVolta a turn, each as a multipart PUT with
 * the photo and its thumbnail; then its e-mail requests whose photo already went up. A photo
 * accepted by the cloud has its record moved from Envios/Pendentes to Envios/Enviados; a record
 * whose photo can't be found anywhere goes to Envios/Ignorados. Every request goes through
 * PedirAsync, which sets the network pause when the cloud can't be reached.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.App.Compartilhar;

internal sealed partial class ServicoNuvem
{
    /// <summary>Fotos enviadas numa volta do laço; o resto fica para a volta seguinte, meio segundo depois.</summary>
    private const int MaxFotosPorVolta = 20;

    /// <summary>Uma volta de envio: eventos, fotos e e-mails. Devolve se algo foi enviado ou saiu da fila.</summary>
    private async Task<bool> ProcessarAsync(CancellationToken ct)
    {
        ConferirEndereco();
        ConfigCabine config = _config();
        RepositorioEventos repo = _repositorio();
        string? ativo = EventoAtivoId();
        string? dono = Dono(config);
        string? resumoConta = ResumoConta(dono);
        bool trabalhou = false;
        int fotosNaVolta = 0;
        int recentes = 0;
        foreach (Evento evento in Eventos(repo))
        {
            ct.ThrowIfCancellationRequested();
            if (DateTime.Now < _semRedeAte || fotosNaVolta >= MaxFotosPorVolta) break;
            string pastaEvento = repo.Pasta(evento);
            string dirEnvios = Path.Combine(pastaEvento, "Envios");
            string dirPendentes = Path.Combine(dirEnvios, "Pendentes");
            string dirEnviados = Path.Combine(dirEnvios, "Enviados");
            bool ehAtivo = string.Equals(evento.Id, ativo, StringComparison.OrdinalIgnoreCase);
            if (DeOutraConta(pastaEvento, ehAtivo, resumoConta)) continue;

            List<string> registros = Directory.Exists(dirPendentes)
                ? Directory.GetFiles(dirPendentes, "*.json").OrderBy(DataUtc).ToList()
                : new List<string>();
            List<string> sobra = SemRecusadas(registros, dono).sobra;
            List<string> fotos = NaFila(config, evento, ativo, sobra, _liberarAntigos, out int antigos);
            recentes += sobra.Count - antigos;
            List<string> emails = Cabine.Core.Compartilhar.FilaEmails.Pedidos(pastaEvento);
            if (fotos.Count == 0 && emails.Count == 0 && !ehAtivo) continue;

            string idNuvem = IdEventoNuvem(evento);
            if (_esperaEvento.TryGetValue(idNuvem, out var espera) && DateTime.Now < espera.ate) continue;
            (bool eventoOk, int statusEvento) = await EnviarEventoAsync(config, evento, idNuvem, ct);
            if (!eventoOk)
            {
                AdiarEvento(idNuvem, statusEvento);
                continue;
            }
            _esperaEvento.Remove(idNuvem);

            foreach (string registro in fotos)
            {
                if (DateTime.Now < _semRedeAte || fotosNaVolta >= MaxFotosPorVolta) break;
                fotosNaVolta++;
                (Resultado resultado, int status) = await EnviarFotoAsync(config, idNuvem, pastaEvento, registro, dirEnviados, dono, ct);
                if (resultado == Resultado.Enviada)
                {
                    trabalhou = true;
                    UltimoEnvio = DateTime.Now;
                    MarcarConta(pastaEvento, resumoConta);
                }
                else if (resultado == Resultado.SaiuDaFila)
                {
                    trabalhou = true;
                }
                else if (resultado == Resultado.EventoSumiu)
                {
                    // The cloud lost the event: it is sent again on the next turn, before its photos.
                    _eventoEnviado.Remove(idNuvem);
                    break;
                }
                else if (resultado == Resultado.Falhou)
                {
                    AdiarEvento(idNuvem, status);
                    break;
                }
            }

            if (emails.Count > 0)
            {
                (_, int saidos) = await EnviarEmailsAsync(config, emails, dirEnviados, dirPendentes, ct);
                if (saidos > 0) trabalhou = true;
            }
        }
        // As fotos antigas sobem depois das recentes: sem nenhuma recente na fila, vão na volta seguinte.
        _liberarAntigos = recentes == 0;
        ContarPendentes();
        return trabalhou;
    }

    /// <summary>Sobe uma foto da fila e, aceita, passa o registro para Enviados.</summary>
    private async Task<(Resultado resultado, int status)> EnviarFotoAsync(ConfigCabine config, string idNuvem, string pastaEvento,
        string registro, string dirEnviados, string? dono, CancellationToken ct)
    {
        if (!File.Exists(registro)) return (Resultado.SaiuDaFila, 0);
        string? codigo = LerCampo(registro, "Codigo");
        string? foto = RegistrosEnvio.AcharFoto(LerCampo(registro, "Arquivo"), pastaEvento);
        if (string.IsNullOrEmpty(codigo) || foto == null)
        {
            // Sem código ou sem a foto em lugar nenhum: o registro sai da fila para Ignorados.
            Log.Aviso($"Nuvem: a foto do registro {Path.GetFileName(registro)} não foi encontrada; ele vai para Envios\\Ignorados.");
            lock (RegistrosEnvio.Trava) MoverPara(registro, Path.Combine(pastaEvento, "Envios", "Ignorados"));
            return (Resultado.SaiuDaFila, 0);
        }
        var antes = (Marca(registro), Marca(foto));
        byte[]? dados;
        try
        {
            dados = await LerFotoAsync(foto, ct);
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            // Foto em uso ou sumida neste instante: tenta na próxima volta.
            return (Resultado.Mudou, 0);
        }
        if (dados == null) return (Resultado.Mudou, 0);
        using var conteudo = new MultipartFormDataContent
        {
            { Jpeg(dados), "foto", "foto.jpg" },
            { new StringContent(LerCampo(registro, "Sessao") ?? "", Encoding.UTF8), "sessao" },
        };
        if (Miniatura(dados) is { } miniatura)
        {
            conteudo.Add(Jpeg(miniatura), "miniatura", "miniatura.jpg");
        }
        (bool ok, int status, string? mensagem) = await PedirAsync(config, HttpMethod.Put, $"api/eventos/{idNuvem}/fotos/{Uri.EscapeDataString(codigo)}", conteudo, ct);
        if (!ok)
        {
            return (status == 0 ? Resultado.Falhou : ResultadoDaFalha(registro, codigo, dono, status, mensagem), status);
        }
        // The record or the photo was rewritten during the upload: what went up may be old, so the
        // record stays in the queue and goes again.
        if ((Marca(registro), Marca(foto)) != antes)
        {
            return (Resultado.Mudou, status);
        }
        bool movido;
        lock (RegistrosEnvio.Trava) movido = MoverPara(registro, dirEnviados);
        return (movido ? Resultado.Enviada : Resultado.SaiuDaFila, status);
    }

    /// <summary>
    /// Um pedido à nuvem com a credencial do dono: devolve se deu certo, o status (0 sem rede ou sem endereço)
    /// e a mensagem de erro da nuvem. Sem rede, pausa os envios por 20 s.
    /// </summary>
    private async Task<(bool ok, int status, string? mensagem)> PedirAsync(ConfigCabine config, HttpMethod metodo, string rota,
        HttpContent? conteudo, CancellationToken ct)
    {
        string? endereco = EnderecoDe(config);
        if (endereco == null)
        {
            return (false, 0, null);
        }
        try
        {
            using var req = new HttpRequestMessage(metodo, new Uri(new Uri(endereco + "/"), rota)) { Content = conteudo };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Credencial(config) ?? "");
            using HttpResponseMessage resp = await _http.SendAsync(req, ct);
            int status = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                UltimoErro = null;
                return (true, status, null);
            }
            string? mensagem = null;
            try
            {
                mensagem = Campo(await resp.Content.ReadAsStringAsync(ct), "erro");
            }
            catch (Exception erro) when (erro is IOException or HttpRequestException) { }
            mensagem = mensagem == null ? null : FilaErros.Limpar(mensagem, 200);
            UltimoErro = status == 401
                ? "A nuvem não aceitou a conta deste equipamento. Entre de novo com a conta da cabine."
                : mensagem ?? $"A nuvem respondeu {status}.";
            return (false, status, mensagem);
        }
        catch (Exception erro) when ((erro is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _semRedeAte = DateTime.Now.AddSeconds(20);
            UltimoErro = "Sem conexão com a nuvem: as fotos ficam na fila até a internet voltar.";
            return (false, 0, null);
        }
    }
}
