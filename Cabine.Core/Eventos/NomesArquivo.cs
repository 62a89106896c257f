/*
 * The names of the files an event keeps. A session is named by its start time (yyyyMMdd_HHmmss),
 * so names sort by date; its originals are <session>_<pose>.jpg and its sheet <session>.jpg.
 * CaminhoLivre never overwrites: it adds " (2)", " (3)"… before the extension. Dentro resolves a
 * stored name inside a folder and refuses names that would leave it. Sanitizar makes text safe as
 * a file or folder name.
 */
namespace Cabine.Core.Eventos;

/// <summary>Nomes e caminhos dos arquivos do evento.</summary>
public static class NomesArquivo
{
    /// <summary>Nome da sessão que começa agora (ex.: "20250308_153012").</summary>
    public static string NovaSessao(DateTime inicio) => inicio.ToString("yyyyMMdd_HHmmss");

    /// <summary>Arquivo da foto original de uma pose da sessão (ex.: "20250308_153012_2.jpg").</summary>
    public static string Original(string sessao, int numero) => $"{sessao}_{numero}.jpg";

    /// <summary>Arquivo da folha montada da sessão (ex.: "20250308_153012.jpg").</summary>
    public static string Impressao(string sessao) => sessao + ".jpg";

    /// <summary>O caminho, ou o primeiro livre com " (2)", " (3)"… antes da extensão.</summary>
    public static string CaminhoLivre(string caminho)
    {
        if (!File.Exists(caminho) && !Directory.Exists(caminho)) return caminho;
        string pasta = Path.GetDirectoryName(caminho) ?? "";
        string nome = Path.GetFileNameWithoutExtension(caminho);
        string extensao = Path.GetExtension(caminho);
        for (int n = 2; ; n++)
        {
            string tentativa = Path.Combine(pasta, $"{nome} ({n}){extensao}");
            if (!File.Exists(tentativa) && !Directory.Exists(tentativa)) return tentativa;
        }
    }

    /// <summary>
    /// O caminho do arquivo guardado dentro da pasta; nulo se o nome estiver vazio ou sair da
    /// pasta (caminho absoluto, "..").
    /// </summary>
    public static string? Dentro(string pasta, string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return null;
        try
        {
            string raiz = Path.GetFullPath(pasta);
            string caminho = Path.GetFullPath(Path.Combine(raiz, nome));
            string prefixo = Path.EndsInDirectorySeparator(raiz) ? raiz : raiz + Path.DirectorySeparatorChar;
            return caminho.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) ? caminho : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// O texto pronto para nome de arquivo ou pasta: sem caracteres proibidos no Windows, sem
    /// espaços repetidos nem pontos no fim, com no máximo <paramref name="maximo"/> caracteres.
    /// </summary>
    public static string Sanitizar(string? texto, int maximo)
    {
        var proibidos = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var limpo = new string((texto ?? "").Select(c => proibidos.Contains(c) || char.IsControl(c) ? ' ' : c).ToArray());
        limpo = string.Join(' ', limpo.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (limpo.Length > maximo) limpo = limpo[..maximo];
        return limpo.Trim().TrimEnd('.').Trim();
    }
}
