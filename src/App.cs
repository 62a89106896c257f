/*
 * The program's start. With no argument it opens the booth: the data folder, the shared context and
 * the guest window, with the PC kept awake and Windows asked to reopen the program after a restart.
 * The command line also runs the modes the code already has: the off-screen self-test of the guest
 * window (MainWindow.AutoTeste) and the standalone camera tests of TesteCamera, whose result is the
 * process exit code.
 *
 *   --reiniciado                      reopened by Windows after a crash or an update
 *   --autoteste PASTA LxA [MODO]      self-test; MODO: reimprimir, editor, editor-telas, diagnostico
 *   --teste-camera [PASTA]            Canon (EDSDK)
 *   --teste-webcam [PASTA]
 *   --teste-usb MARCA [PASTA]         MARCA: conexao, sony or nikon
 *   --teste-parada MINUTOS [PASTA]    Canon left idle, connected
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Cabine.App.Camera;
using Cabine.App.Infra;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App;

/// <summary>O programa: abre a cabine ou roda o teste pedido na linha de comando.</summary>
public sealed class App : Application
{
    /// <summary>Fonte dos títulos quando o evento não escolhe outra.</summary>
    public static FontFamily FonteIxtaLia { get; } = new("Segoe UI Variable Display, Segoe UI");

    /// <summary>Pasta dos dados da cabine (configuração, animações); os registros ficam em Logs, dentro dela.</summary>
    private static string PastaDados => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CabineFotos");

    private ContextoCabine? _contexto;

    [STAThread]
    public static int Main(string[] args)
    {
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) => app.Shutdown(await app.IniciarAsync(args));
        app.Exit += (_, _) => app._contexto?.Dispose();
        return app.Run();
    }

    /// <summary>Um teste de câmera devolve o código de saída na hora; a cabine, quando a janela fecha.</summary>
    private async Task<int> IniciarAsync(string[] args)
    {
        try
        {
            string Arg(int i) => args.Length > i ? args[i] : "";
            string PastaTeste(int i, string nome) => args.Length > i ? args[i] : Path.Combine(PastaDados, "Testes", nome);
            switch (Arg(0).ToLowerInvariant())
            {
                case "--teste-camera":
                    return await TesteCamera.ExecutarAsync(ConfigSalva(), PastaTeste(1, "camera"));
                case "--teste-webcam":
                    return await TesteCamera.ExecutarWebcamAsync(ConfigSalva(), PastaTeste(1, "webcam"));
                case "--teste-usb":
                    return await TesteCamera.ExecutarUsbAsync(ConfigSalva(), PastaTeste(2, "usb"), Arg(1));
                case "--teste-parada":
                    return await TesteCamera.ExecutarParadaAsync(ConfigSalva(), PastaTeste(2, "parada"),
                        int.TryParse(Arg(1), out var minutos) ? minutos : 10);
                case "--autoteste":
                    var tamanho = Arg(2).Split('x', 'X');
                    var modo = Arg(3).ToLowerInvariant();
                    Cabine.App.MainWindow.AutoTeste = new OpcoesAutoTeste(Path.GetFullPath(Arg(1).Length > 0 ? Arg(1) : "."),
                        tamanho.Length == 2 && int.TryParse(tamanho[0], NumberStyles.None, CultureInfo.InvariantCulture, out var largura) ? largura : 1920,
                        tamanho.Length == 2 && int.TryParse(tamanho[1], NumberStyles.None, CultureInfo.InvariantCulture, out var altura) ? altura : 1080,
                        Reimprimir: modo == "reimprimir", Editor: modo == "editor",
                        EditorTelas: modo == "editor-telas", Diagnostico: modo == "diagnostico");
                    break;
                case "--reiniciado":
                    Cabine.App.MainWindow.ReiniciadoAposFalha = true;
                    break;
            }

            Log.Info("Programa aberto" + (args.Length > 0 ? " (" + string.Join(" ", args) + ")." : "."));
            if (Cabine.App.MainWindow.AutoTeste is null)
            {
                Sistema.ManterAcordado();
                Sistema.RegistrarReinicioAutomatico();
            }
            _contexto = new ContextoCabine(PastaDados);
            var janela = new Cabine.App.MainWindow(_contexto);
            MainWindow = janela;
            var fechou = new TaskCompletionSource();
            janela.Closed += (_, _) => fechou.TrySetResult();
            janela.Show();
            await fechou.Task;
            return 0;
        }
        catch (Exception ex)
        {
            Log.Erro("O programa não conseguiu abrir.", ex);
            return 1;
        }
    }

    /// <summary>As configurações salvas, para os testes de câmera, que rodam sem o resto da cabine.</summary>
    private static ConfigCabine ConfigSalva() =>
        ArquivoJson.Carregar<ConfigCabine>(Path.Combine(PastaDados, "config.json"), () => new ConfigCabine());
}
