/*
 * Stand-in for the booth owner's servers, which can't be had here: the cloud site (events,
 * session photos, e-mail requests, ping, client brand link), the online panel, the update server
 * and the licence server (which always refuses). One small ASP.NET Core app bound to 127.0.0.1;
 * everything it receives is stored under its data folder and answered from there.
 *
 *   dotnet run --project stubs/ServidorDono -- <porta> [pasta-de-dados]
 */
namespace ServidorDono;

public static partial class Servidor
{
    public static void Main(string[] args)
    {
        var porta = args.Length > 0 ? int.Parse(args[0]) : 5080;
        var pasta = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "servidor-dono");
        Criar(porta, pasta).Run();
    }

    /// <summary>O aplicativo, ligado em 127.0.0.1 na porta dada, guardando tudo em pasta.</summary>
    public static WebApplication Criar(int porta, string pasta)
    {
        Directory.CreateDirectory(pasta);
        var construtor = WebApplication.CreateSlimBuilder();
        construtor.WebHost.UseUrls($"http://127.0.0.1:{porta}");
        construtor.Logging.ClearProviders();
        var app = construtor.Build();
        MapearNuvem(app, pasta);
        MapearMarca(app, pasta);
        MapearPainel(app, pasta);
        MapearLicenca(app, pasta);
        return app;
    }

    static partial void MapearNuvem(WebApplication app, string pasta);
    static partial void MapearMarca(WebApplication app, string pasta);
    static partial void MapearPainel(WebApplication app, string pasta);
    static partial void MapearLicenca(WebApplication app, string pasta);
}
