/*
 * The backgrounds an event offers for the background swap: images imported into the event's
 * folder and ready backgrounds shipped with the program. An event stores up to five entries; a
 * ready one is stored as "pb:<id>" and lives in the Fundos folder next to the program as
 * <id>_h.jpg (landscape) and <id>_v.jpg (portrait), listed with name and category in fundos.json.
 * The same folder may hold the catalogue PDF for the customer.
 */
using System.Text.Json;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.Core.Efeitos;

/// <summary>Um fundo pronto da biblioteca.</summary>
/// <param name="Id">Identificador (nome dos arquivos).</param>
/// <param name="Nome">Nome mostrado ao cliente.</param>
/// <param name="Categoria">Categoria (aba) do fundo.</param>
public sealed record FundoPronto(string Id, string Nome, string Categoria);

/// <summary>Fundos da troca de fundo: os do evento e os prontos.</summary>
public static class BibliotecaFundos
{
    /// <summary>Quantos fundos um evento oferece, no máximo.</summary>
    private const int Maximo = 5;
    private const string Prefixo = "pb:";

    /// <summary>As categorias dos fundos prontos, na ordem das abas.</summary>
    public static readonly IReadOnlyList<string> Categorias = ["Casamento", "Aniversário", "Debutante", "Corporativo"];

    /// <summary>Pasta dos fundos prontos instalados com o programa; nula se não houver.</summary>
    public static string? PastaInclusa
    {
        get
        {
            var pasta = Path.Combine(AppContext.BaseDirectory, "Fundos");
            return Directory.Exists(pasta) ? pasta : null;
        }
    }

    private static readonly Lazy<List<FundoPronto>> _prontos = new(LerProntos);

    /// <summary>Os fundos prontos do catálogo instalado (vazio sem a biblioteca).</summary>
    public static List<FundoPronto> Prontos() => _prontos.Value;

    private static List<FundoPronto> LerProntos()
    {
        if (PastaInclusa is not { } pasta) return [];
        var arquivo = Path.Combine(pasta, "fundos.json");
        try
        {
            if (!File.Exists(arquivo)) return [];
            var lista = JsonSerializer.Deserialize<List<FundoPronto>>(File.ReadAllText(arquivo), ArquivoJson.Opcoes) ?? [];
            return lista.Where(f => !string.IsNullOrWhiteSpace(f.Id) && File.Exists(Path.Combine(pasta, f.Id + "_h.jpg"))).ToList();
        }
        catch (Exception ex)
        {
            Log.Aviso("Catálogo de fundos prontos ilegível: " + arquivo, ex);
            return [];
        }
    }

    /// <summary>O PDF do catálogo de fundos, se estiver instalado.</summary>
    public static string? Catalogo()
    {
        var arquivo = PastaInclusa is { } pasta ? Path.Combine(pasta, "Catalogo.pdf") : null;
        return arquivo is not null && File.Exists(arquivo) ? arquivo : null;
    }

    /// <summary>A entrada é um fundo pronto ("pb:id")?</summary>
    public static bool EhPronto(string fundo) => fundo.StartsWith(Prefixo, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Os fundos do evento, na ordem escolhida (até 5, sem repetir): os prontos e os arquivos que
    /// estão na pasta do evento. Sem lista, o fundo único de versões antigas.
    /// </summary>
    public static List<string> DoEvento(ConfigEvento config, string pastaEvento)
    {
        var lista = config.FundosFoto.Count > 0 || string.IsNullOrWhiteSpace(config.ImagemFundoFoto)
            ? config.FundosFoto
            : [config.ImagemFundoFoto];
        return lista.Where(f => !string.IsNullOrWhiteSpace(f))
            .Where(f => EhPronto(f) || NomesArquivo.Dentro(pastaEvento, f) is { } caminho && File.Exists(caminho))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Maximo)
            .ToList();
    }

    /// <summary>O arquivo do fundo (pronto ou da pasta do evento); nulo se não existe.</summary>
    public static string? Caminho(string? fundo, string pastaEvento)
    {
        if (string.IsNullOrWhiteSpace(fundo)) return null;
        var caminho = EhPronto(fundo)
            ? PastaInclusa is { } pasta ? Path.Combine(pasta, fundo[Prefixo.Length..] + "_h.jpg") : null
            : NomesArquivo.Dentro(pastaEvento, fundo);
        return caminho is not null && File.Exists(caminho) ? caminho : null;
    }

    /// <summary>O nome do fundo para mostrar: o do catálogo ou o do arquivo.</summary>
    public static string Nome(string fundo)
    {
        if (!EhPronto(fundo)) return Path.GetFileNameWithoutExtension(fundo);
        var id = fundo[Prefixo.Length..];
        return Prontos().FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase))?.Nome ?? id;
    }

    /// <summary>
    /// A versão do fundo na orientação da foto: para foto em pé (largura menor que altura), a
    /// versão vertical do fundo pronto, se houver; senão o próprio arquivo.
    /// </summary>
    public static string VersaoParaFoto(string caminhoFundo, int largura, int altura)
    {
        if (largura >= altura || !caminhoFundo.EndsWith("_h.jpg", StringComparison.OrdinalIgnoreCase))
            return caminhoFundo;
        var vertical = caminhoFundo[..^"_h.jpg".Length] + "_v.jpg";
        return File.Exists(vertical) ? vertical : caminhoFundo;
    }
}
