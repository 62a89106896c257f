using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;

namespace Cabine.Tests.Licencas;

/// <summary>O ServidorDono numa porta livre de 127.0.0.1, com pasta de dados própria; some no Dispose.</summary>
internal sealed class ServidorTeste : IAsyncDisposable
{
    private readonly WebApplication _app;

    private ServidorTeste(WebApplication app, string pasta, string endereco)
    {
        _app = app;
        Pasta = pasta;
        Endereco = endereco;
    }

    public string Pasta { get; }

    public string Endereco { get; }

    public static async Task<ServidorTeste> IniciarAsync()
    {
        int porta = PortaLivre();
        string pasta = Directory.CreateTempSubdirectory("servidor-dono-").FullName;
        var app = ServidorDono.Servidor.Criar(porta, pasta);
        await app.StartAsync().WaitAsync(TimeSpan.FromSeconds(20));
        return new ServidorTeste(app, pasta, $"http://127.0.0.1:{porta}");
    }

    /// <summary>Uma porta de 127.0.0.1 em que ninguém escuta.</summary>
    public static int PortaLivre()
    {
        using var escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        return ((IPEndPoint)escuta.LocalEndpoint).Port;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().WaitAsync(TimeSpan.FromSeconds(10));
        await _app.DisposeAsync();
        Directory.Delete(Pasta, true);
    }
}
