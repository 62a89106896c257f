/*
 * The program's log: one text file per day under Pasta, and the ErroRegistrado event that lets
 * the error report pick up every logged error. Writing never throws.
 */
namespace Cabine.Core.Infra;

/// <summary>Registro do programa em arquivo, um por dia.</summary>
public static class Log
{
    private static readonly object _trava = new();

    /// <summary>Pasta dos arquivos de registro.</summary>
    public static string Pasta { get; set; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CabineFotos", "Logs");

    /// <summary>Cada erro registrado, com a exceção quando houver.</summary>
    public static event Action<string, Exception?>? ErroRegistrado;

    public static void Info(string mensagem) => Escrever("INFO", mensagem, null);

    public static void Aviso(string mensagem, Exception? erro = null) => Escrever("AVISO", mensagem, erro);

    public static void Erro(string mensagem, Exception? erro = null)
    {
        Escrever("ERRO", mensagem, erro);
        try { ErroRegistrado?.Invoke(mensagem, erro); }
        catch (Exception ex) { Escrever("AVISO", "Falha ao repassar um erro registrado.", ex); }
    }

    private static void Escrever(string nivel, string mensagem, Exception? erro)
    {
        var linha = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{nivel}] {mensagem}";
        if (erro != null) linha += Environment.NewLine + erro;
        try
        {
            lock (_trava)
            {
                Directory.CreateDirectory(Pasta);
                File.AppendAllText(System.IO.Path.Combine(Pasta, $"cabine_{DateTime.Now:yyyy-MM-dd}.log"),
                    linha + Environment.NewLine);
            }
        }
        catch { /* sem onde registrar */ }
    }
}
