/*
 * These tests drive the cloud-sharing pieces against a local `ServidorTeste` and temporary event
 * folders. `ServicoNuvem` reads pending session records under the event's Envios folder, uploads
 * the photos and sends queued emails, then moves each record to Enviados or Ignorados or leaves it
 * pending. Other tests cover `FilaEmails` rules, `VigiaNuvem` reachability, `ServidorFotos`
 * serving photos by code, `RegistrosEnvio.AcharFoto` and `MarcaCliente` proposals. Every service
 * test writes the record and photo before `Iniciar` and then polls with `Esperar`, because the
 * work happens in the background.
 */
using System.Net;
using Cabine.App.Compartilhar;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Tests.Licencas;
using SkiaSharp;

namespace Cabine.Tests.Compartilhar;

public class CompartilharTestes
{
    /// <summary>
    /// The same cloud key goes into every `ConfigCabine` these tests build.
    /// </summary>
    private const string Chave = "chave-do-dono";

    /// <summary>
    /// Happy path: once one email has gone out, the pending folder is empty and the record sits in
    /// Enviados. The queue count is zero, and the server holds exactly one `codigo.jpg` plus one
    /// email JSON containing the address.
    /// </summary>
    [Fact]
    public async Task ServicoNuvemSobeAFotoDaSessaoMandaOEmailEEsvaziaAFila()
    {
        await using var servidor = await ServidorTeste.IniciarAsync();
        var (repo, evento, pasta) = NovoEvento();
        try
        {
            var config = new ConfigCabine { QrPeloSite = true, ChaveNuvem = Chave, EnderecoSite = servidor.Endereco };
            // The three delegates hand over config, repository and active event id on demand, so
            // each lambda returns the same objects the test keeps.
            using var nuvem = new ServicoNuvem(() => config, () => repo, () => evento.Id);
            string codigo = nuvem.NovoCodigoSessao();
            Registrar(pasta, "s1", codigo, Foto(pasta, "s1.jpg", Jpeg()));
            // The email is queued before `Iniciar`, so the first pass already sees it.
            Assert.True(FilaEmails.Adicionar(pasta, "s1", codigo, "ana@exemplo.com", null));

            nuvem.Iniciar();
            await Esperar(() => nuvem.EmailsEnviados == 1);

            Assert.Empty(Directory.GetFiles(Path.Combine(pasta, "Envios", "Pendentes")));
            Assert.True(File.Exists(Path.Combine(pasta, "Envios", "Enviados", "s1.json")));
            Assert.Equal(0, FilaEmails.Contar(pasta));
            Assert.Single(Directory.GetFiles(Path.Combine(servidor.Pasta, "nuvem"), codigo + ".jpg", SearchOption.AllDirectories));
            // `Single` fails if more or fewer than one JSON file lies inside a folder named
            // "emails".
            string email = Directory.GetFiles(Path.Combine(servidor.Pasta, "nuvem"), "*.json", SearchOption.AllDirectories)
                .Single(f => Path.GetFileName(Path.GetDirectoryName(f)) == "emails");
            Assert.Contains("ana@exemplo.com", File.ReadAllText(email));
        }
        finally { Directory.Delete(repo.PastaRaiz, true); }
    }

    /// <summary>
    /// One record points at bytes that are not a JPEG, so the photo is refused and its record stays
    /// in Pendentes. The other points at a file that does not exist, so its record is moved to
    /// Ignorados.
    /// </summary>
    [Fact]
    public async Task ServicoNuvemGuardaAFotoRecusadaEIgnoraORegistroSemFoto()
    {
        await using var servidor = await ServidorTeste.IniciarAsync();
        var (repo, evento, pasta) = NovoEvento();
        try
        {
            var config = new ConfigCabine { QrPeloSite = true, ChaveNuvem = Chave, EnderecoSite = servidor.Endereco };
            using var nuvem = new ServicoNuvem(() => config, () => repo, () => evento.Id);
            Registrar(pasta, "s1", nuvem.NovoCodigoSessao(), Foto(pasta, "s1.jpg", "não é um jpeg"u8.ToArray()));
            Registrar(pasta, "s2", nuvem.NovoCodigoSessao(), Path.Combine(pasta, "Digital", "sumiu.jpg"));

            nuvem.Iniciar();
            // Waits for both outcomes together, since the two records may be handled in either
            // order.
            await Esperar(() => nuvem.Recusadas == 1 && nuvem.Ignorados == 1);

            // `Pendentes` reports zero even though s1.json is still in the Pendentes folder, so
            // this counter is not the number of files there.
            Assert.Equal(0, nuvem.Pendentes);
            Assert.NotNull(nuvem.UltimaRecusa);
            Assert.True(File.Exists(Path.Combine(pasta, "Envios", "Pendentes", "s1.json")));
            Assert.True(File.Exists(Path.Combine(pasta, "Envios", "Ignorados", "s2.json")));
        }
        finally { Directory.Delete(repo.PastaRaiz, true); }
    }

    /// <summary>
    /// The event-id delegate returns null and the record is backdated 40 days, yet the photo is
    /// still uploaded and the record reaches Enviados.
    /// </summary>
    [Fact]
    public async Task ServicoNuvemSobeAFotoAntigaDeOutroEventoQuandoNaoHaRecentes()
    {
        await using var servidor = await ServidorTeste.IniciarAsync();
        var (repo, _, pasta) = NovoEvento();
        try
        {
            var config = new ConfigCabine { QrPeloSite = true, ChaveNuvem = Chave, EnderecoSite = servidor.Endereco };
            using var nuvem = new ServicoNuvem(() => config, () => repo, () => null);
            Registrar(pasta, "s1", nuvem.NovoCodigoSessao(), Foto(pasta, "s1.jpg", Jpeg()));
            // Backdates the record's write time; the record's own `CriadoEm` still says now.
            File.SetLastWriteTimeUtc(Path.Combine(pasta, "Envios", "Pendentes", "s1.json"), DateTime.UtcNow.AddDays(-40));

            nuvem.Iniciar();
            await Esperar(() => File.Exists(Path.Combine(pasta, "Envios", "Enviados", "s1.json")));
        }
        finally { Directory.Delete(repo.PastaRaiz, true); }
    }

    /// <summary>
    /// Maps HTTP status to queue action: 202 means sent, 400 and 404 drop the request, and 429 and
    /// 503 pause. 500, 401 and 0 (no response) retry later.
    /// </summary>
    [Theory]
    [InlineData(202, AcaoEmail.Saiu)]
    [InlineData(404, AcaoEmail.Sai)]
    [InlineData(400, AcaoEmail.Sai)]
    [InlineData(429, AcaoEmail.Pausa)]
    [InlineData(503, AcaoEmail.Pausa)]
    [InlineData(500, AcaoEmail.TentarDepois)]
    [InlineData(401, AcaoEmail.TentarDepois)]
    [InlineData(0, AcaoEmail.TentarDepois)]
    public void RespostaDaNuvemDecideOQueFazComOPedidoDeEmail(int status, AcaoEmail esperada)
        => Assert.Equal(esperada, FilaEmails.AcaoDaResposta(status));

    [Fact]
    public void FilaDeEmailsRecusaRepetidoPassaDoLimiteDaSessaoEVenceEmSeteDias()
    {
        string pasta = Directory.CreateTempSubdirectory("evento-").FullName;
        try
        {
            Assert.True(FilaEmails.Adicionar(pasta, "s1", "ABCDEFGH", "a@x.com", null));
            Assert.False(FilaEmails.Adicionar(pasta, "s1", "ABCDEFGH", " A@X.com", null));
            Assert.True(FilaEmails.Adicionar(pasta, "s1", "ABCDEFGH", "b@x.com", null));
            // The last argument backdates this request eight days, which puts it past the
            // seven-day expiry checked below.
            Assert.True(FilaEmails.Adicionar(pasta, "s1", "ABCDEFGH", "c@x.com", DateTime.Now.AddDays(-8)));
            Assert.False(FilaEmails.Adicionar(pasta, "s1", "ABCDEFGH", "d@x.com", null));
            Assert.True(FilaEmails.Adicionar(pasta, "s2", "JKLMNPQR", "d@x.com", null));
            Assert.Equal(4, FilaEmails.Contar(pasta));
            // `Ler` returns the request and an out value discarded here; the null-forgiving
            // operator assumes every file just written reads back.
            var pedidos = FilaEmails.Pedidos(pasta).Select(a => FilaEmails.Ler(a, out _)!).ToList();
            Assert.Equal(["c@x.com"], pedidos.Where(p => FilaEmails.Vencido(p, DateTime.Now)).Select(p => p.Email));
        }
        finally { Directory.Delete(pasta, true); }
    }

    /// <summary>
    /// A successful check marks the cloud reachable. After the server stops, one failed check still
    /// leaves `Fora` false, and only the second sets it.
    /// </summary>
    [Fact]
    public async Task VigiaNuvemViraForaQuandoANuvemParaDeResponder()
    {
        // Not `await using`, so the server can be stopped halfway through the test.
        var servidor = await ServidorTeste.IniciarAsync();
        var config = new ConfigCabine { QrPeloSite = true, ChaveNuvem = Chave, EnderecoSite = servidor.Endereco };
        var raiz = Directory.CreateTempSubdirectory("eventos-").FullName;
        using var nuvem = new ServicoNuvem(() => config, () => new RepositorioEventos(raiz));
        using var vigia = new VigiaNuvem(nuvem);
        var mudancas = new List<bool>();
        vigia.Mudou += mudancas.Add;
        try
        {
            Assert.True((await vigia.ConferirAgoraAsync()).Ok);
            Assert.True(vigia.Alcancavel);
            Assert.False(vigia.Fora);
        }
        finally { await servidor.DisposeAsync(); }

        Assert.False((await vigia.ConferirAgoraAsync()).Ok);
        Assert.False(vigia.Fora);
        await vigia.ConferirAgoraAsync();
        Assert.True(vigia.Fora);
        // `Mudou` fired exactly once, with true, when `Fora` switched on; the successful first
        // check raised nothing.
        Assert.Equal([true], mudancas);
        Directory.Delete(raiz, true);
    }

    /// <summary>
    /// The record stores a stale path under another drive, while the photo really sits in the
    /// event's Digital folder; the server still delivers it.
    /// </summary>
    [Fact]
    public async Task ServidorFotosEntregaAFotoPeloCodigoERecusaCodigoDesconhecido()
    {
        var (repo, evento, pasta) = NovoEvento();
        byte[] jpeg = Jpeg();
        string codigo = CodigoSessao.Novo("dono");
        Registrar(pasta, "s1", codigo, Path.Combine(@"C:\Antigo", evento.Id, "Digital", "s1.jpg"));
        Foto(pasta, "s1.jpg", jpeg);
        using var servidorFotos = new ServidorFotos(() => repo.PastaRaiz, ServidorTeste.PortaLivre());
        try
        {
            servidorFotos.Iniciar();
            Assert.True(servidorFotos.Rodando);
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{servidorFotos.Porta}") };

            // The code is sent in lower case, so lookup by code ignores case.
            Assert.Equal(jpeg, await http.GetByteArrayAsync($"/baixar/{codigo.ToLowerInvariant()}.jpg"));
            // The `/f/` page embeds the `/foto/` link for the same code.
            Assert.Contains($"/foto/{codigo}.jpg", await http.GetStringAsync($"/f/{codigo}"));
            // A freshly generated code with no record returns 404.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/f/" + CodigoSessao.Novo(null))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/foto/naoexiste.jpg")).StatusCode);
        }
        finally { Directory.Delete(repo.PastaRaiz, true); }
    }

    /// <summary>
    /// `AcharFoto` finds the photo from the stored path when it matches exactly, when only the old
    /// root differs, or when only the file name matches. It also finds it loose in the event
    /// folder. A missing file or an empty path yields null.
    /// </summary>
    [Theory]
    [InlineData("exato", true)]
    [InlineData("movido", true)]
    [InlineData("soNome", true)]
    [InlineData("naPastaDoEvento", true)]
    [InlineData("sumiu", false)]
    [InlineData("", false)]
    public void RegistroDeEnvioAchaAFotoOndeElaEstiverAgora(string caso, bool acha)
    {
        // The event folder is named Festa with a Digital subfolder, the same tail as the "movido"
        // path under D:\Velho.
        string pastaEvento = Path.Combine(Directory.CreateTempSubdirectory("raiz-").FullName, "Festa");
        string digital = Path.Combine(pastaEvento, "Digital");
        Directory.CreateDirectory(digital);
        File.WriteAllText(Path.Combine(digital, "a.jpg"), "a");
        File.WriteAllText(Path.Combine(pastaEvento, "b.jpg"), "b");
        var (gravado, esperado) = caso switch
        {
            "exato" => (Path.Combine(digital, "a.jpg"), Path.Combine(digital, "a.jpg")),
            "movido" => (@"D:\Velho\Festa\Digital\a.jpg", Path.Combine(digital, "a.jpg")),
            "soNome" => ("/outro/lugar/a.jpg", Path.Combine(digital, "a.jpg")),
            "naPastaDoEvento" => ("/x/b.jpg", Path.Combine(pastaEvento, "b.jpg")),
            "sumiu" => (@"D:\Velho\Festa\Digital\c.jpg", null),
            _ => ("", null),
        };
        try
        {
            string? achado = RegistrosEnvio.AcharFoto(gravado, pastaEvento);
            Assert.Equal(acha, achado != null);
            Assert.Equal(esperado, achado);
        }
        finally { Directory.Delete(Path.GetDirectoryName(pastaEvento)!, true); }
    }

    /// <summary>
    /// Appearance and text values from the proposal replace the event's, except `SenhaGaleria`,
    /// which stays null. The font file is cleared. The background is kept because "fundo" is in the
    /// last argument, and the logo becomes the downloaded file's name.
    /// </summary>
    [Fact]
    public void PropostaDoClienteAplicadaTrocaOVisualEMantemAVagaQueNaoSubiu()
    {
        var config = new ConfigEvento { ImagemFundo = "fundo.png", LogoEvento = "logo.png", ArquivoFonteTitulos = "fonte.ttf", ImagemSorria = "sorria.png" };
        var proposta = new PropostaMarca
        {
            Codigo = "abc", Versao = 3,
            Aparencia = { ["CorFundo"] = "#FF112233", ["PosicaoLogo"] = "SuperiorEsquerda", ["SenhaGaleria"] = "invadida" },
            Textos = { ["Sorria"] = "Xis!" },
            // O "sorria" do cliente não passou na conferência (não foi baixado): o do evento fica.
            Arquivos = { ["logo"] = new ArquivoMarca { Tipo = "png" }, ["sorria"] = new ArquivoMarca { Tipo = "jpeg" } },
        };
        string logo = MarcaCliente.NomeDoArquivo("abc", 3, "logo", "png");
        // The dictionary maps slot to downloaded path; only the file name part lands in
        // `LogoEvento`.
        MarcaCliente.Aplicar(proposta, config, new Dictionary<string, string> { ["logo"] = "/evento/" + logo }, ["fundo"]);

        Assert.Equal(("#FF112233", PosicaoLogo.SuperiorEsquerda, "Xis!"), (config.CorFundo, config.PosicaoLogo, config.Textos.Sorria));
        Assert.Equal((logo, "fundo.png", null, null, "sorria.png"),
            (config.LogoEvento, config.ImagemFundo, config.ArquivoFonteTitulos, config.SenhaGaleria, config.ImagemSorria));
        // The version is read back from the generated name; a plain name like logo.png has none.
        Assert.Equal(3, MarcaCliente.VersaoDoArquivo(logo));
        Assert.StartsWith(MarcaCliente.PrefixoArquivos("abc"), logo);
        Assert.Null(MarcaCliente.VersaoDoArquivo("logo.png"));
    }

    /// <summary>
    /// `PrepararArquivo` returns null unless the bytes match the declared type: PNG bytes pass only
    /// as png, and OTTO-signed bytes pass as otf but not as ttf.
    /// </summary>
    [Theory]
    [InlineData("png", "png", true)]
    [InlineData("jpeg", "png", false)]
    [InlineData("texto", "png", false)]
    [InlineData("otf", "otf", true)]
    [InlineData("ttf", "otf", false)]
    public void ArquivoBaixadoDoClienteSoEntraSeForOQueOTipoDiz(string tipo, string conteudo, bool entra)
    {
        byte[] bytes;
        // The OTTO signature followed by four filler bytes.
        if (conteudo == "otf") bytes = [.. "OTTO"u8, 0, 1, 2, 3];
        else
        {
            using var bitmap = new SKBitmap(40, 30);
            using var dados = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            bytes = dados.ToArray();
        }
        Assert.Equal(entra, MarcaCliente.PrepararArquivo(bytes, tipo) != null);
    }

    /// <summary>
    /// Creates a temporary repository holding one event; callers delete `repo.PastaRaiz` when done.
    /// </summary>
    private static (RepositorioEventos repo, Evento evento, string pasta) NovoEvento()
    {
        var repo = new RepositorioEventos(Directory.CreateTempSubdirectory("eventos-").FullName);
        var evento = repo.Criar("Festa da Ana", []).Evento!;
        return (repo, evento, repo.Pasta(evento));
    }

    /// <summary>O registro de envio da sessão, como a tela final grava.</summary>
    private static void Registrar(string pastaEvento, string sessao, string codigo, string arquivo)
        => ArquivoJson.Salvar(Path.Combine(pastaEvento, "Envios", "Pendentes", sessao + ".json"),
            new { Sessao = sessao, Codigo = codigo, Arquivo = arquivo, CriadoEm = DateTime.Now });

    /// <summary>
    /// Writes the bytes under the event's Digital folder, creating it if needed, and returns the
    /// path so `Registrar` can store it.
    /// </summary>
    private static string Foto(string pastaEvento, string nome, byte[] dados)
    {
        string caminho = Path.Combine(pastaEvento, "Digital", nome);
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllBytes(caminho, dados);
        return caminho;
    }

    /// <summary>
    /// A real 1200×800 JPEG at quality 80, as opposed to the plain-text bytes used for the refused
    /// photo.
    /// </summary>
    private static byte[] Jpeg()
    {
        using var bitmap = new SKBitmap(1200, 800);
        bitmap.Erase(SKColors.CornflowerBlue);
        using var dados = bitmap.Encode(SKEncodedImageFormat.Jpeg, 80);
        return dados.ToArray();
    }

    /// <summary>
    /// Polls every 100 ms for up to 30 seconds and fails the test with a message on timeout. The
    /// condition is checked before each delay, so one that already holds returns at once.
    /// </summary>
    private static async Task Esperar(Func<bool> condicao)
    {
        var limite = DateTime.UtcNow.AddSeconds(30);
        while (!condicao())
        {
            Assert.True(DateTime.UtcNow < limite, "O envio não terminou a tempo.");
            await Task.Delay(100);
        }
    }
}
