/*
 * Checks the logging and JSON file helpers. An error must reach both the ErroRegistrado event and
 * a log file, and loading falls back to the factory value when the file is missing or broken.
 */
using Cabine.Core.Infra;

namespace Cabine.Tests.Infra;

public class InfraTestes
{
    [Fact]
    public void ErroRegistradoChegaAoEventoEAoArquivo()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        // Log.Pasta and the event are static, so both are restored in finally. This keeps later
        // tests from writing here or calling this handler.
        var anterior = Log.Pasta;
        Log.Pasta = pasta;
        string? recebido = null;
        void Ouvir(string mensagem, Exception? erro) => recebido = mensagem + "|" + erro?.Message;
        Log.ErroRegistrado += Ouvir;
        try
        {
            Log.Erro("falhou a impressora", new InvalidOperationException("sem papel"));
            Log.Aviso("só um aviso");
        }
        finally
        {
            Log.ErroRegistrado -= Ouvir;
            Log.Pasta = anterior;
        }
        Assert.Equal("falhou a impressora|sem papel", recebido);
        // One file holds both entries. recebido still holding the error text shows the warning did
        // not raise ErroRegistrado.
        var texto = File.ReadAllText(Directory.GetFiles(pasta).Single());
        Assert.Contains("[ERRO] falhou a impressora", texto);
        Assert.Contains("sem papel", texto);
        Assert.Contains("[AVISO] só um aviso", texto);
        Directory.Delete(pasta, true);
    }

    [Fact]
    public void ArquivoAusenteOuCorrompidoDaOValorDaFabrica()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        var caminho = Path.Combine(pasta, "config.json");
        // A missing file and malformed JSON both return the factory's 7. Only after Salvar does
        // the stored 3 come back.
        Assert.Equal(7, ArquivoJson.Carregar(caminho, () => new Dados { Numero = 7 }).Numero);
        File.WriteAllText(caminho, "{ isto não é json");
        Assert.Equal(7, ArquivoJson.Carregar(caminho, () => new Dados { Numero = 7 }).Numero);
        ArquivoJson.Salvar(caminho, new Dados { Numero = 3 });
        Assert.Equal(3, ArquivoJson.Carregar(caminho, () => new Dados { Numero = 7 }).Numero);
        Directory.Delete(pasta, true);
    }

    private sealed class Dados { public int Numero { get; set; } }
}
