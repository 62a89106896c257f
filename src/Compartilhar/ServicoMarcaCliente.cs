/*
 * Talks to the cloud service behind the client link and reports every failure as a user-facing
 * sentence instead of an exception. CriarAsync posts the event request and then uploads the frame
 * and font files for each appearance slot; ConsultarAsync reads back the proposal the client
 * saved; BaixarAsync writes that proposal's files into the event folder. VersoesAntigas and
 * ApagarArquivos together clean up files from earlier versions of the same link.
 * MarcarAplicadaAsync and ApagarAsync close the cycle on the cloud side. Every public cloud call
 * checks Pronto first, so a request is built only when there is a license token and an address.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Cabine.App.Infra;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.App.Compartilhar;

/// <summary>
/// Result of a cloud operation: Erro carries the message for the screen, and on success Erro is
/// null and Valor holds the data.
/// </summary>
internal sealed record ResultadoMarca<T>(T? Valor, string? Erro)
{
    public bool Ok => Erro == null;
}

/// <summary>
/// PorVaga maps each downloaded slot to the full path written in the event folder; Criados lists
/// every path written, in download order.
/// </summary>
internal sealed record ArquivosDoCliente(Dictionary<string, string> PorVaga, List<string> Criados);

/// <summary>
/// Manda a marca do cliente pela nuvem (link do cliente). Os pedidos vão com a licença do
/// dono no cabeçalho. Fora do ar ou com a licença recusada, a tela recebe o motivo.
/// </summary>
internal static class ServicoMarcaCliente
{
    public const string PastaMolduras = "Molduras do cliente";

    /// <summary>
    /// A single client is shared by every call; hitting the 60-second timeout surfaces as
    /// TaskCanceledException, which the callers catch.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Download ceiling of 25 MiB (26,214,400 bytes), checked against the declared Content-Length.
    /// </summary>
    private const long MaxArquivo = 25L * 1024 * 1024;

    /// <summary>Endereço da nuvem deste dono (null se o configurado não é seguro).</summary>
    private static string? Base(ConfigCabine config) => ClientePainelDono.Endereco(config);

    /// <summary>
    /// Monta um pedido à nuvem.
    /// `comToken` true põe o Authorization Bearer da licença deste dono (rota do dono);
    /// false, na rota da pessoa, sai sem licença nenhuma.
    /// </summary>
    private static HttpRequestMessage Pedido(ConfigCabine config, HttpMethod metodo, string rota,
        bool comToken = true)
    {
        var req = new HttpRequestMessage(metodo, new Uri(new Uri(Base(config) + "/"), rota));
        if (comToken)
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", config.LicencaToken.Trim());
        return req;
    }

    /// <summary>
    /// Returns null when a request can be made, otherwise the reason: a missing token is reported
    /// before an address that Base rejects.
    /// </summary>
    private static string? Pronto(ConfigCabine config)
    {
        if (string.IsNullOrWhiteSpace(config.LicencaToken))
            return "Entre com a sua conta IxtaLia (aba Equipamento, Conta IxtaLia) para usar o link do cliente.";
        return Base(config) == null
            ? "O endereço da nuvem configurado não é seguro (precisa começar com https://)."
            : null;
    }

    /// <summary>
    /// Prefers the cloud's own message; for example, a body of {"erro":"x"} returns "x" whatever
    /// the status.
    /// </summary>
    private static string FraseDoErro(int status, string corpo)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(corpo))
            {
                // A body that is not JSON, or whose "erro" is not a string, throws; the exception
                // is swallowed and the status fallback is used.
                var pelaNuvem = JsonNode.Parse(corpo)?["erro"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(pelaNuvem))
                    return pelaNuvem;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }

        // An empty or unreadable body falls back to the status: 404 gives the "link no longer
        // exists" sentence, and 500 gives the generic one with "(500)".
        return status switch
        {
            401 => "A licença deste equipamento não foi aceita. Confira a conta na aba Equipamento.",
            403 => "Este link é de outra conta.",
            404 => "O link não existe mais na nuvem.",
            410 => "O link venceu há mais de 7 dias, e o que o cliente fez já foi apagado da nuvem. Crie um link novo.",
            _ => $"A nuvem respondeu com erro ({status}). Tente de novo em alguns minutos."
        };
    }

    /// <summary>
    /// Cria o link: manda o pedido (JSON) e sobe os arquivos aplicados (molduras e fonte).
    /// `formatos` são os formatos do evento; `emPe` a orientação da moldura; `equipamento`
    /// o aparelho; `substitui` (opcional) o link que este novo substitui.
    /// </summary>
    public static async Task<ResultadoMarca<LinkMarcaCliente>> CriarAsync(
        ConfigCabine config, Evento evento, string pastaEvento,
        string empresa,
        IEnumerable<(string escolha, int comp, int alt)> formatos,
        bool emPe, string equipamento, string? substitui, CancellationToken ct)
    {
        var erro = Pronto(config);
        if (erro != null) return new(null, erro);
        try
        {
            // The orientation is passed twice, once as the flag and once as the text "emPe" or
            // "deitado".
            var corpo = MarcaCliente.PedidoCriar(evento.Nome, empresa, evento.Config,
                formatos, emPe, equipamento, emPe ? "emPe" : "deitado",
                substitui, evento.Artes);
            using var req = Pedido(config, HttpMethod.Post, "api/marca");
            req.Content = new StringContent(corpo, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct);
            var texto = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return new(null, FraseDoErro((int)resp.StatusCode, texto));
            var json = JsonNode.Parse(texto);
            var codigo = json?["codigo"]?.GetValue<string>() ?? "";
            var link = json?["link"]?.GetValue<string>() ?? "";
            if (codigo.Length == 0 || !(link.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || link.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase)))
                return new(null, "A nuvem não devolveu o link. Tente de novo.");

            var proposta = new LinkMarcaCliente
            {
                Codigo = codigo,
                Link = link,
                Validade = DateTime.TryParse(json?["validade"]?.GetValue<string>(),
                    System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var dt) ? dt : DateTime.UtcNow.AddDays(60),
                EmPe = emPe
            };

            // Sobe as molduras e a fonte; o que não subir entra na lista das vagas não enviadas.
            foreach (var vaga in MarcaCliente.VagasAparencia)
            {
                // Slots whose file cannot be resolved inside the event folder, or whose file is
                // missing, are skipped and are not counted as failed.
                var caminho = NomesArquivo.Dentro(pastaEvento, MarcaCliente.ArquivoDaVaga(evento.Config, vaga));
                if (caminho == null || !File.Exists(caminho)) continue;
                // An upload failure does not cancel the link; the slot is only recorded in
                // VagasNaoEnviadas, and the link is still returned.
                if (!await EnviarArquivoAsync(config, codigo, vaga, caminho, ct))
                    proposta.VagasNaoEnviadas.Add(vaga);
            }
            Log.Info($"Link do cliente criado para o evento {evento.Nome} ({codigo}).");
            return new(proposta, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
                                   or InvalidOperationException or JsonException or IOException)
        {
            Log.Aviso("Não foi possível criar o link do cliente.", ex);
            return new(null, "Sem resposta da nuvem. Confira a internet e tente de novo.");
        }
    }

    private static async Task<bool> EnviarArquivoAsync(ConfigCabine config, string codigo, string vaga,
        string caminho, CancellationToken ct)
    {
        try
        {
            // Files over 15 MiB are not sent and count as an upload failure for the slot.
            if (new FileInfo(caminho).Length > 15L * 1024 * 1024) return false;
            using var req = Pedido(config, HttpMethod.Put, "api/marca/" + codigo + "/arq/" + vaga);
            req.Content = new ByteArrayContent(await File.ReadAllBytesAsync(caminho, ct));
            // The original file name travels percent-encoded in a header; for example, "moldura
            // 1.png" becomes "moldura%201.png".
            req.Headers.Add("x-nome", Uri.EscapeDataString(Path.GetFileName(caminho)));
            using var resp = await Http.SendAsync(req, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                   or IOException or UnauthorizedAccessException)
        {
            Log.Aviso($"Link do cliente: o arquivo {vaga} não subiu.", ex);
            return false;
        }
    }

    /// <summary>Lê na nuvem a proposta que o cliente gravou no link.</summary>
    public static async Task<ResultadoMarca<PropostaMarca>> ConsultarAsync(
        ConfigCabine config, string codigo, CancellationToken ct = default)
    {
        var erro = Pronto(config);
        if (erro != null) return new(null, erro);
        try
        {
            // The code is escaped so that any character it contains stays inside a single path
            // segment.
            using var req = Pedido(config, HttpMethod.Get, "api/marca/" + Uri.EscapeDataString(codigo));
            using var resp = await Http.SendAsync(req, ct);
            var texto = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return new(null, FraseDoErro((int)resp.StatusCode, texto));
            // A successful status with a body that LerProposta cannot turn into a proposal still
            // produces an error result.
            var proposta = MarcaCliente.LerProposta(texto);
            return proposta != null ? new(proposta, null)
                : new(null, "A resposta da nuvem veio incompleta. Tente de novo.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                   or OperationCanceledException or InvalidOperationException)
        {
            return new(null, "Sem resposta da nuvem. Confira a internet e tente de novo.");
        }
    }

    /// <summary>Baixa os arquivos da proposta para a pasta do evento. Arquivos que não
    /// passam na preparação ficam de fora.</summary>
    public static async Task<ResultadoMarca<ArquivosDoCliente>> BaixarAsync(
        ConfigCabine config, PropostaMarca proposta, string pastaEvento, CancellationToken ct = default)
    {
        // Files are downloaded one slot at a time; the first download error stops the loop and
        // returns only that error.
        var porVaga = new Dictionary<string, string>();
        var criados = new List<string>();
        try
        {
            foreach (var (vaga, arquivo) in proposta.Arquivos)
            {
                var (bytes, erro) = await BaixarUmAsync(config, proposta, vaga, ct);
                if (erro != null) return new(null, erro);
                // Preparation runs on the thread pool so that image work stays off the caller's
                // thread; bytes is non-null here because erro was null.
                var pronto = await Task.Run(() => MarcaCliente.PrepararArquivo(bytes!, arquivo.Tipo));
                if (pronto == null) continue; // tipo que não é de arquivo (ou grande demais): fica de fora
                var (imagem, aviso) = pronto.Value;
                if (aviso != null) Log.Aviso($"Link do cliente: {aviso}");
                var nome = MarcaCliente.NomeDoArquivo(proposta.Codigo, proposta.Versao, vaga, arquivo.Tipo);
                // The name comes from the version and the slot, so downloading the same version again
                // overwrites the same file.
                var caminhoEvento = Path.GetFullPath(Path.Combine(pastaEvento, nome));
                Directory.CreateDirectory(Path.GetDirectoryName(caminhoEvento)!);
                await File.WriteAllBytesAsync(caminhoEvento, imagem, ct);
                porVaga[vaga] = caminhoEvento;
                criados.Add(caminhoEvento);
            }
            return new(new ArquivosDoCliente(porVaga, criados), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                   or IOException or UnauthorizedAccessException)
        {
            Log.Aviso("Link do cliente: não foi possível baixar os arquivos.", ex);
            return new(null, "Não deu para baixar os arquivos do cliente. Confira a internet e tente de novo.");
        }
    }

    /// <summary>Baixa um arquivo do cliente, primeiro pela rota do dono e, se ela falhar,
    /// pela rota da pessoa, sem licença.</summary>
    private static async Task<(byte[]? Bytes, string? Erro)> BaixarUmAsync(
        ConfigCabine config, PropostaMarca proposta, string vaga, CancellationToken ct)
    {
        // The version goes in the query string of both routes, so each version of a slot is
        // fetched separately.
        var codigo = Uri.EscapeDataString(proposta.Codigo);
        var status = 0;
        // The owner route, with the license, is tried first; on any non-success status the public
        // route is tried without a token.
        foreach (var (rota, comToken) in new[]
                 {
                     ($"api/marca/{codigo}/arq/{vaga}?v={proposta.Versao}", true),
                     ($"marca/{codigo}/arq/{vaga}?v={proposta.Versao}", false)
                 })
        {
            using var req = Pedido(config, HttpMethod.Get, rota, comToken);
            // Reading headers first lets the size check run before the body is downloaded.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            status = (int)resp.StatusCode;
            if (!resp.IsSuccessStatusCode) continue;
            // When the server sends no Content-Length, the comparison is false and the body is
            // read without the size limit.
            if (resp.Content.Headers.ContentLength > MaxArquivo)
                return (null, $"Um arquivo do cliente ({vaga}) é grande demais.");
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            return (bytes, null);
        }
        // Only the last attempt's status counts: an owner 410 followed by a public 404 gives the
        // generic message, not the expiry one.
        return (null, status == 410 ? FraseDoErro(410, "")
            : $"Não deu para baixar um arquivo do cliente ({vaga}). Tente de novo.");
    }

    /// <summary>Apaga os arquivos dados. Devolve quantos deu para apagar.</summary>
    public static int ApagarArquivos(IEnumerable<string> caminhos)
    {
        // Missing files are skipped without being counted, and a file that fails to delete is
        // logged and left out of the count.
        var apagados = 0;
        foreach (var caminho in caminhos)
        {
            try
            {
                if (!File.Exists(caminho)) continue;
                File.Delete(caminho);
                apagados++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Aviso($"Link do cliente: não deu para apagar {Path.GetFileName(caminho)}.", ex);
            }
        }
        return apagados;
    }

    /// <summary>Arquivos do mesmo link do cliente de versões anteriores à atual e que não
    /// estão em uso.</summary>
    public static List<string> VersoesAntigas(string pastaEvento, string codigo,
        int versaoAtual, IReadOnlySet<string> emUso)
    {
        // On an I/O or permission error, whatever was gathered before it is returned, often an
        // empty list.
        var lista = new List<string>();
        try
        {
            // Only names that start with this link's prefix are examined; a missing folder gives
            // an empty list.
            var arquivos = Directory.Exists(pastaEvento)
                ? Directory.GetFiles(pastaEvento, MarcaCliente.PrefixoArquivos(codigo) + "*")
                : [];
            foreach (var caminho in arquivos)
            {
                var nome = Path.GetFileName(caminho);
                // With versaoAtual 3, versions 1 and 2 are listed and 3 is kept; names without a
                // readable version are never listed, and emUso is matched by file name, not full
                // path.
                if (MarcaCliente.VersaoDoArquivo(nome) is { } versao
                    && versao < versaoAtual && !emUso.Contains(nome))
                    lista.Add(caminho);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Aviso("Link do cliente: não deu para conferir as versões antigas na pasta do evento.", ex);
        }
        return lista;
    }

    /// <summary>Olha o começo do arquivo para ver se é mesmo a imagem ou a fonte que
    /// diz o tipo.</summary>
    private static bool TipoConfere(byte[] b, string tipo) => tipo switch
    {
        "png" => b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47,
        "jpeg" => b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF,
        "webp" => b.Length > 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                  && b[8] == 0x57 && b[9] == 0x45,
        "ttf" => b.Length > 4 && ((b[0] == 0 && b[1] == 1 && b[2] == 0 && b[3] == 0)
                                  || (b[0] == 't' && b[1] == 'r' && b[2] == 'u' && b[3] == 'e')),
        "otf" => b.Length > 4 && b[0] == 'O' && b[1] == 'T' && b[2] == 'T' && b[3] == 'O',
        _ => false
    };

    /// <summary>Avisa a nuvem que a marca do cliente foi aplicada.</summary>
    public static async Task MarcarAplicadaAsync(ConfigCabine config, string codigo, CancellationToken ct = default)
    {
        // Quietly does nothing when not ready: this notice has no result to show on screen.
        if (Pronto(config) != null) return;
        try
        {
            using var req = Pedido(config, HttpMethod.Post, "api/marca/" + Uri.EscapeDataString(codigo) + "/aplicada");
            using var resp = await Http.SendAsync(req, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            Log.Aviso("Link do cliente: não deu para marcar como aplicado na nuvem.", ex);
        }
    }

    /// <summary>Apaga o link na nuvem.</summary>
    public static async Task<string?> ApagarAsync(ConfigCabine config, string codigo, CancellationToken ct = default)
    {
        var erro = Pronto(config);
        if (erro != null) return erro;
        try
        {
            using var req = Pedido(config, HttpMethod.Delete, "api/marca/" + Uri.EscapeDataString(codigo));
            using var resp = await Http.SendAsync(req, ct);
            // 404 counts as success, because a link that is already gone from the cloud is what
            // deleting was meant to achieve.
            if (resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return null;
            return FraseDoErro((int)resp.StatusCode, await resp.Content.ReadAsStringAsync(ct));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return "Sem resposta da nuvem. Confira a internet e tente de novo.";
        }
    }
}
