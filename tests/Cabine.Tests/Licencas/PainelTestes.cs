using Cabine.App.Infra;
using Cabine.App.Licencas;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.Tests.Licencas;

// ServicoSinalVida.ConferirAsync e ServicoRelatorioErros.EnviarAsync leem MainWindow.AutoTeste, e
// MainWindow (uma janela WPF) não carrega no Linux: os testes passam pelo código que eles chamam.
public class PainelTestes
{
    [Fact]
    public async Task SinalDeVidaChegaAoPainelERepetidoLogoGanhaOTempoDeEspera()
    {
        await using var servidor = await ServidorTeste.IniciarAsync();
        var config = new ConfigCabine { EnderecoSite = servidor.Endereco, LicencaToken = "token-da-cabine" };
        var status = new StatusCabine("1.0.0", "CABINE", "ev1", "Festa", "qr", PainelDono.EstadoCamera(false, true, false), "cabo",
            PainelDono.EstadoImpressora(true, true, 2), "DNP", "ok", 80, "ok", 3, null, 0, 5, 15, 5, 0, "ok", 50000, false);

        // Como ServicoSinalVida.ConferirAsync manda.
        var resposta = await ClientePainelDono.PostarAsync(config, "api/status", PainelDono.JsonStatus(status), CancellationToken.None);
        var repetido = await ClientePainelDono.PostarAsync(config, "api/status", PainelDono.JsonStatus(status), CancellationToken.None);

        Assert.True(resposta.Ok);
        Assert.Equal(429, repetido.Status);
        Assert.Equal(30, PainelDono.LerEsperar(repetido.Corpo));
        string noPainel = File.ReadAllText(Directory.GetFiles(Path.Combine(servidor.Pasta, "painel"), "*.jsonl").Single());
        Assert.Contains("\"camera\":\"erro\"", noPainel);
        Assert.Contains("\"impressora\":\"imprimindo\"", noPainel);
    }

    [Fact]
    public async Task ErroRegistradoVaiDoRelatorioAoServidor()
    {
        await using var servidor = await ServidorTeste.IniciarAsync();
        string pasta = Path.Combine(servidor.Pasta, "cabine");
        var config = new ConfigCabine { EnviarRelatorioErros = true };
        using (var relatorio = new ServicoRelatorioErros(() => config, pasta, "ESTA"))
        {
            Log.Erro("Falha ao salvar a foto", new IOException("USB"));
            Assert.True(relatorio.Pendentes >= 1);
        }

        // Como ServicoRelatorioErros.EnviarAsync manda a fila.
        var fila = new FilaErros(Path.Combine(pasta, "erros_pendentes.json"));
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        Assert.True(await fila.EnviarAsync(http, servidor.Endereco, null, new DadosDoComputador("1.0.0", "CABINE", "Windows", "ESTA"), CancellationToken.None));

        Assert.Equal(0, new FilaErros(Path.Combine(pasta, "erros_pendentes.json")).Pendentes);
        Assert.Contains(Directory.GetFiles(Path.Combine(servidor.Pasta, "erros")), f => File.ReadAllText(f).Contains("Falha ao salvar a foto"));
    }
}
