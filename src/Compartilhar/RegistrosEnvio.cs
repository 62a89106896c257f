/*
 * Resolves a recorded photo path to a file that exists now. It tries the exact path first. Next it
 * takes the part after the event folder's name, re-rooted at the current event folder. Last it
 * looks for the bare file name in the Digital subfolder and then in the event folder itself.
 */
using System.IO;

namespace Cabine.App.Compartilhar;

/// <summary>Acha no disco uma foto por onde quer que ela tenha sido gravada: no caminho exato ou numa cópia movida depois.</summary>
internal static class RegistrosEnvio
{
    /// <summary>
    /// Quando o caminho gravado não existe mais, procura o mesmo caminho a partir da pasta do evento e, se não achar, o nome do
    /// arquivo na subpasta Digital ou na própria pasta do evento.
    /// </summary>
    public static string? AcharFoto(string? gravado, string pastaEvento)
    {
        if (string.IsNullOrWhiteSpace(gravado)) return null;
        try
        {
            if (File.Exists(gravado)) return gravado;
            string nomePasta = Path.GetFileName(pastaEvento.TrimEnd('\\', '/'));
            string[] pedacos = gravado.Split('\\', '/');
            // The scan starts at the segment before the file name and moves backward, so the last
            // segment equal to the event folder name wins. Example: C:\Old\Festa\Digital\a.jpg
            // with event folder D:\Festa tries D:\Festa\Digital\a.jpg.
            for (int i = pedacos.Length - 2; i >= 0; i--)
            {
                if (!string.Equals(pedacos[i], nomePasta, StringComparison.OrdinalIgnoreCase)) continue;
                string relativo = Path.Combine(pedacos[(i + 1)..]);
                string achado = Path.Combine(pastaEvento, relativo);
                if (File.Exists(achado)) return achado;
                // Only the nearest matching segment is tried; on a miss the code falls through to
                // the search by file name.
                break;
            }
            string nomeArquivo = Path.GetFileName(gravado);
            // A path that ends in a separator has no file name, so the search stops there.
            if (string.IsNullOrEmpty(nomeArquivo)) return null;
            foreach (string candidato in new[] { Path.Combine(pastaEvento, "Digital", nomeArquivo), Path.Combine(pastaEvento, nomeArquivo) })
            {
                if (File.Exists(candidato)) return candidato;
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Caminho inválido ou inacessível: trata como foto não encontrada.
        }
        return null;
    }

    public static readonly object Trava = new();
}
