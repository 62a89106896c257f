/*
 * The rules of the client customisation link that don't talk to the network. PedidoCriar builds
 * the request that creates a link: the event, the client's company, the screens the client will see
 * (name and size, and the orientation), the kind of equipment, the link it replaces, the event's
 * current look (appearance values and texts) and its layouts. The appearance slots are files of the
 * event's look (backgrounds, "smile" image, logo, title font) that go up with the link; the frame
 * slots are print frames the client may send, which land in the event's "Molduras do cliente"
 * folder. Downloaded files are named cliente-<code>-v<version>-<slot>.<ext>, so the files of one
 * link and their version can be told from the name. PrepararArquivo checks that a downloaded file
 * is what its type says and shrinks images too large for the screens. Aplicar writes a proposal
 * into a draft of the event's settings.
 */
using System.Reflection;
using System.Text.Json;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using SkiaSharp;

namespace Cabine.Core.Eventos;

/// <summary>O link do cliente: o pedido, as vagas de arquivo, os nomes baixados e a aplicação da proposta.</summary>
public static class MarcaCliente
{
    /// <summary>A pasta do evento onde ficam as molduras que o cliente mandou.</summary>
    private const string PastaMolduras = "Molduras do cliente";
    /// <summary>Maior lado de uma imagem de tela; maior que isso, é reduzida.</summary>
    private const int MaxLadoImagem = 3840;
    /// <summary>Maior arquivo que se aceita do cliente.</summary>
    private const int MaxBytes = 25 * 1024 * 1024;

    /// <summary>Os arquivos do visual do evento, com a configuração que guarda cada um.</summary>
    private static readonly (string vaga, Func<ConfigEvento, string?> ler, Action<ConfigEvento, string?> gravar)[] Aparencia =
    [
        ("fundo", c => c.ImagemFundo, (c, v) => c.ImagemFundo = v),
        ("fundoEmPe", c => c.ImagemFundoEmPe, (c, v) => c.ImagemFundoEmPe = v),
        ("fundoTelas", c => c.ImagemFundoTelas, (c, v) => c.ImagemFundoTelas = v),
        ("fundoTelasEmPe", c => c.ImagemFundoTelasEmPe, (c, v) => c.ImagemFundoTelasEmPe = v),
        ("sorria", c => c.ImagemSorria, (c, v) => c.ImagemSorria = v),
        ("logo", c => c.LogoEvento, (c, v) => c.LogoEvento = v),
        ("fonte", c => c.ArquivoFonteTitulos, (c, v) => c.ArquivoFonteTitulos = v),
    ];

    /// <summary>Os valores do visual que o cliente pode mudar (nomes da configuração do evento).</summary>
    private static readonly string[] Valores = ["CorFundo", "CorDestaque", "CorTexto", "CorContagem", "FonteTitulos", "PosicaoLogo", "TamanhoLogo"];

    /// <summary>As vagas dos arquivos do visual do evento.</summary>
    public static IReadOnlyList<string> VagasAparencia { get; } = Aparencia.Select(a => a.vaga).ToArray();

    /// <summary>As vagas das molduras de impressão que o cliente pode mandar.</summary>
    public static IReadOnlyList<string> VagasMoldura { get; } = ["moldura1", "moldura2", "moldura3"];

    /// <summary>O pedido (JSON) que cria o link.</summary>
    public static string PedidoCriar(string nomeEvento, string empresa, ConfigEvento config,
        IEnumerable<(string escolha, int comp, int alt)> formatos, bool emPe, string equipamento,
        string orientacao, string? substitui, List<ArteEvento> artes)
    {
        var aparencia = new Dictionary<string, string>();
        foreach (string nome in Valores)
            if (typeof(ConfigEvento).GetProperty(nome)?.GetValue(config)?.ToString() is { Length: > 0 } valor)
                aparencia[nome] = valor;
        return JsonSerializer.Serialize(new
        {
            evento = nomeEvento,
            empresa,
            equipamento,
            orientacao,
            emPe,
            substitui,
            telas = formatos.Select(f => new { nome = f.escolha, largura = f.comp, altura = f.alt }).ToList(),
            aparencia,
            textos = PropriedadesTexto().ToDictionary(p => p.Name, p => (string?)p.GetValue(config.Textos)),
            vagas = VagasAparencia,
            molduras = VagasMoldura,
            modelos = artes.Select(a => new { nome = a.Nome, formato = a.Formato.ToString(), ativa = a.Ativa }).ToList(),
        }, ArquivoJson.Opcoes);
    }

    /// <summary>Lê a proposta que a nuvem devolveu; null se a resposta não é uma proposta.</summary>
    public static PropostaMarca? LerProposta(string json)
    {
        try
        {
            var proposta = JsonSerializer.Deserialize<PropostaMarca>(json, ArquivoJson.Opcoes);
            return proposta == null || proposta.Codigo.Length == 0 || proposta.Versao < 0 ? null : proposta;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>O arquivo (nome na pasta do evento) que a configuração guarda nessa vaga; null se não há.</summary>
    public static string? ArquivoDaVaga(ConfigEvento config, string vaga)
        => Aparencia.FirstOrDefault(a => a.vaga == vaga).ler?.Invoke(config);

    /// <summary>O começo do nome de todos os arquivos baixados de um link.</summary>
    public static string PrefixoArquivos(string codigo) => "cliente-" + codigo + "-v";

    /// <summary>O nome (relativo à pasta do evento) do arquivo de uma vaga numa versão; as molduras vão para a pasta delas.</summary>
    public static string NomeDoArquivo(string codigo, int versao, string vaga, string tipo)
    {
        string nome = $"{PrefixoArquivos(codigo)}{versao}-{vaga}.{(tipo == "jpeg" ? "jpg" : tipo)}";
        return VagasMoldura.Contains(vaga) ? Path.Combine(PastaMolduras, nome) : nome;
    }

    /// <summary>A versão escrita no nome de um arquivo baixado; null se o nome não é de um arquivo do link.</summary>
    public static int? VersaoDoArquivo(string nome)
    {
        if (!nome.StartsWith("cliente-", StringComparison.Ordinal)) return null;
        int v = nome.LastIndexOf("-v", StringComparison.Ordinal);
        while (v > 0)
        {
            int fim = nome.IndexOf('-', v + 2);
            if (fim > v + 2 && int.TryParse(nome.AsSpan(v + 2, fim - v - 2), out int versao)) return versao;
            v = nome.LastIndexOf("-v", v - 1, StringComparison.Ordinal);
        }
        return null;
    }

    /// <summary>
    /// Confere um arquivo baixado: tem de ser a imagem ou a fonte que o tipo diz. Imagem maior que a tela é
    /// reduzida (com aviso). Null para tipo que não é de arquivo, arquivo grande demais ou que não confere.
    /// </summary>
    public static (byte[] imagem, string? aviso)? PrepararArquivo(byte[] bytes, string tipo)
    {
        if (bytes.Length == 0 || bytes.Length > MaxBytes) return null;
        switch (tipo)
        {
            case "ttf":
                return bytes.Length > 4 && (bytes[0] == 0 && bytes[1] == 1 && bytes[2] == 0 && bytes[3] == 0 || bytes.AsSpan(0, 4).SequenceEqual("true"u8))
                    ? (bytes, null) : null;
            case "otf":
                return bytes.Length > 4 && bytes.AsSpan(0, 4).SequenceEqual("OTTO"u8) ? (bytes, null) : null;
            case "png" or "jpeg" or "webp":
                var formato = tipo switch { "png" => SKEncodedImageFormat.Png, "jpeg" => SKEncodedImageFormat.Jpeg, _ => SKEncodedImageFormat.Webp };
                using (var codec = SKCodec.Create(new MemoryStream(bytes)))
                {
                    if (codec == null || codec.EncodedFormat != formato) return null;
                    int lado = Math.Max(codec.Info.Width, codec.Info.Height);
                    if (lado <= MaxLadoImagem) return (bytes, null);
                    using var original = SKBitmap.Decode(codec);
                    if (original == null) return null;
                    double escala = (double)MaxLadoImagem / lado;
                    using var menor = original.Resize(new SKImageInfo((int)(original.Width * escala), (int)(original.Height * escala)),
                        new SKSamplingOptions(SKCubicResampler.Mitchell));
                    using var dados = menor.Encode(formato, 92);
                    return (dados.ToArray(), $"a imagem de {original.Width}×{original.Height} foi reduzida para {menor.Width}×{menor.Height}.");
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Aplica a proposta no rascunho da configuração do evento: valores do visual, textos e, por vaga, o arquivo
    /// baixado. Vaga sem arquivo na proposta fica vazia, menos as que não subiram (o cliente nem as viu);
    /// vaga cujo arquivo não passou na conferência fica como está.
    /// </summary>
    public static void Aplicar(PropostaMarca proposta, ConfigEvento rascunho, IReadOnlyDictionary<string, string> arquivos,
        IReadOnlyCollection<string> vagasNaoEnviadas)
    {
        foreach (var (nome, valor) in proposta.Aparencia)
        {
            if (!Valores.Contains(nome) || typeof(ConfigEvento).GetProperty(nome) is not { } propriedade) continue;
            if (propriedade.PropertyType == typeof(string))
                propriedade.SetValue(rascunho, string.IsNullOrWhiteSpace(valor) ? null : valor);
            else if (propriedade.PropertyType.IsEnum && Enum.TryParse(propriedade.PropertyType, valor, true, out object? opcao))
                propriedade.SetValue(rascunho, opcao);
        }
        foreach (var propriedade in PropriedadesTexto())
            if (proposta.Textos.TryGetValue(propriedade.Name, out string? texto) && !string.IsNullOrWhiteSpace(texto))
                propriedade.SetValue(rascunho.Textos, texto);
        foreach (var (vaga, _, gravar) in Aparencia)
        {
            if (arquivos.TryGetValue(vaga, out string? caminho))
                gravar(rascunho, Path.GetFileName(caminho));
            else if (!proposta.Arquivos.ContainsKey(vaga) && !vagasNaoEnviadas.Contains(vaga))
                gravar(rascunho, null);
        }
    }

    /// <summary>O nome do tipo de equipamento como a nuvem conhece.</summary>
    public static string NomeEquipamento(TipoEquipamento tipo) => tipo switch
    {
        TipoEquipamento.Espelho => "espelho",
        TipoEquipamento.Totem => "totem",
        _ => "cabine",
    };

    private static IEnumerable<PropertyInfo> PropriedadesTexto()
        => typeof(TextosEvento).GetProperties().Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.CanRead);
}
