/*
 * Reads the paper count of a DNP printer. The count is not in the Windows queue: it comes from the
 * DNP status library (CspStat.dll) that DNP's HotFolder Print installs. That library is 32-bit and
 * talks to the printer directly, so the read runs isolated in a 32-bit Windows PowerShell: a small
 * script written to the data folder loads the library, asks ports 0 to 3 for their status, media
 * counter and serial number, and prints one "porta=..;status=..;restantes=..;serie=.." line per
 * port. A hung or crashing read only costs that process, which is killed after 20 seconds.
 * Interpretar turns that answer into a reading: the first port with a valid status wins, and a
 * paper-end or ribbon-end status counts as zero prints left whatever the counter says.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

/// <summary>Leitura da contagem de papel da DNP pela biblioteca de status da DNP, num processo à parte.</summary>
internal static class StatusDnp
{
    /// <summary>Estado "fim do papel" da biblioteca da DNP (grupo de estados comuns).</summary>
    private const int FimDoPapel = 0x00010008;
    /// <summary>Estado "fim da fita" da biblioteca da DNP.</summary>
    private const int FimDaFita = 0x00010010;
    /// <summary>Quanto a leitura pode demorar antes de o processo ser encerrado.</summary>
    private static readonly TimeSpan Limite = TimeSpan.FromSeconds(20);
    private static bool _avisouSemBiblioteca;

    /// <summary>
    /// Lê a DNP num processo separado (o script fica em <paramref name="pastaDados"/>);
    /// <c>null</c> sem a biblioteca da DNP, sem DNP ligada ou quando a leitura falha.
    /// </summary>
    public static async Task<LeituraDnp?> LerIsoladoAsync(string pastaDados)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            string? biblioteca = EncontrarBiblioteca();
            if (biblioteca is null)
            {
                // Logged once per run: without HotFolder Print the estimate is all there is.
                if (!_avisouSemBiblioteca)
                {
                    _avisouSemBiblioteca = true;
                    Log.Info("DNP: CspStat.dll não encontrada (HotFolder Print da DNP não instalado); o papel fica com a contagem do programa.");
                }
                return null;
            }

            string script = Path.Combine(pastaDados, "ler_dnp.ps1");
            // Windows PowerShell reads a script with a BOM as UTF-8, so accented paths survive.
            await File.WriteAllTextAsync(script, Script(biblioteca), new UTF8Encoding(true));
            // SystemX86 is SysWOW64 on 64-bit Windows: its PowerShell is the 32-bit one.
            string powershell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                "WindowsPowerShell", "v1.0", "powershell.exe");
            ProcessStartInfo inicio = new(powershell)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (string argumento in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script })
                inicio.ArgumentList.Add(argumento);

            using Process processo = Process.Start(inicio)!;
            Task<string> saida = processo.StandardOutput.ReadToEndAsync();
            Task<string> erros = processo.StandardError.ReadToEndAsync();
            using CancellationTokenSource limite = new(Limite);
            try { await processo.WaitForExitAsync(limite.Token); }
            catch (OperationCanceledException)
            {
                processo.Kill(entireProcessTree: true);
                Log.Aviso($"DNP: a leitura não respondeu em {Limite.TotalSeconds:0} segundos.");
                return null;
            }

            LeituraDnp? leitura = Interpretar(await saida);
            string problema = (await erros).Trim();
            if (leitura is null && problema.Length > 0)
                Log.Aviso("DNP: a leitura falhou: " + problema);
            return leitura;
        }
        catch (Exception ex)
        {
            Log.Aviso("DNP: não foi possível ler a contagem do papel.", ex);
            return null;
        }
    }

    /// <summary>
    /// A leitura na resposta do script (uma linha por porta): a primeira porta com estado válido e
    /// contador não negativo; com fim do papel ou da fita, restam 0. <c>null</c> sem porta válida.
    /// </summary>
    internal static LeituraDnp? Interpretar(string? resposta)
    {
        if (string.IsNullOrWhiteSpace(resposta)) return null;
        foreach (string linha in resposta.Split('\n'))
        {
            // The serial comes last and is taken whole, so a ';' inside it cannot split it.
            string campos = linha.Trim();
            string? serie = null;
            int posSerie = campos.IndexOf("serie=", StringComparison.Ordinal);
            if (posSerie >= 0)
            {
                serie = campos[(posSerie + "serie=".Length)..].Trim();
                campos = campos[..posSerie];
            }
            int? status = null, restantes = null;
            foreach (string campo in campos.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] par = campo.Split('=', 2);
                if (par.Length != 2 || !int.TryParse(par[1].Trim(), out int valor)) continue;
                if (par[0].Trim() == "status") status = valor;
                else if (par[0].Trim() == "restantes") restantes = valor;
            }
            // The library sets the top bit (a negative int) on errors and answers 0 for a port
            // with no printer.
            if (status is not > 0 || restantes is not >= 0) continue;
            int contagem = status is FimDoPapel or FimDaFita ? 0 : restantes.Value;
            return new LeituraDnp(contagem, string.IsNullOrEmpty(serie) ? null : serie);
        }
        return null;
    }

    /// <summary>A CspStat.dll instalada pelos programas da DNP (pastas "DNP…" no disco e nos Arquivos de Programas).</summary>
    private static string? EncontrarBiblioteca()
    {
        string?[] raizes =
        [
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Path.GetPathRoot(Environment.SystemDirectory),
        ];
        foreach (string? raiz in raizes)
        {
            if (string.IsNullOrEmpty(raiz) || !Directory.Exists(raiz)) continue;
            foreach (string pasta in Directory.EnumerateDirectories(raiz, "DNP*"))
            {
                string? dll = Directory.EnumerateFiles(pasta, "CspStat.dll", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).FirstOrDefault();
                if (dll is not null) return dll;
            }
        }
        return null;
    }

    /// <summary>O script que roda na PowerShell de 32 bits e imprime uma linha por porta.</summary>
    private static string Script(string biblioteca) => $$"""
        $ErrorActionPreference = 'Stop'
        Add-Type -TypeDefinition @'
        using System.Runtime.InteropServices;
        using System.Text;
        public static class CspStat
        {
            [DllImport(@"{{biblioteca}}")] public static extern int GetStatus(int porta);
            [DllImport(@"{{biblioteca}}")] public static extern int GetMediaCounter(int porta);
            [DllImport(@"{{biblioteca}}", CharSet = CharSet.Ansi)] public static extern int GetSerialNo(int porta, StringBuilder serie);
        }
        '@
        for ($porta = 0; $porta -lt 4; $porta++) {
            $status = [CspStat]::GetStatus($porta)
            if ($status -le 0) { "porta=$porta;status=$status"; continue }
            $serie = New-Object System.Text.StringBuilder 256
            [void][CspStat]::GetSerialNo($porta, $serie)
            "porta=$porta;status=$status;restantes=$([CspStat]::GetMediaCounter($porta));serie=$serie"
        }
        """;
}
