/*
 * Reads and writes the program's JSON files. A save goes to a temporary file first and then
 * replaces the old one, so a crash mid-write leaves the previous file whole. A missing or
 * unreadable file loads as the factory's value.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cabine.Core.Infra;

/// <summary>Leitura e gravação dos arquivos JSON do programa.</summary>
public static class ArquivoJson
{
    /// <summary>As opções de todos os arquivos: indentado, enums por nome.</summary>
    public static readonly JsonSerializerOptions Opcoes = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Lê o arquivo; ausente ou ilegível, devolve o que a fábrica cria.</summary>
    public static T Carregar<T>(string caminho, Func<T> fabrica)
    {
        try
        {
            if (File.Exists(caminho))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(caminho), Opcoes) ?? fabrica();
        }
        catch (Exception ex) { Log.Aviso("Arquivo ilegível, usando o padrão: " + caminho, ex); }
        return fabrica();
    }

    /// <summary>Grava o valor no caminho, trocando o arquivo de uma vez.</summary>
    public static void Salvar<T>(string caminho, T valor)
    {
        var pasta = Path.GetDirectoryName(Path.GetFullPath(caminho));
        if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
        var temporario = caminho + ".tmp";
        File.WriteAllText(temporario, JsonSerializer.Serialize(valor, Opcoes));
        File.Move(temporario, caminho, overwrite: true);
    }
}
