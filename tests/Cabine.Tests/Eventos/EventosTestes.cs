/*
 * Os eventos em disco: criar com a arte PNG, marcar os espaços pelo editor (AbrirLayout e
 * SalvarLayout), recarregar de outra instância, ativar pelo id guardado na configuração, o .bak
 * quando o evento.json se perde e a pasta de eventos que não pode ser usada. E as regras do
 * evento que a sessão lê: entrega, contagens, nomes de arquivo, fundos e animações.
 */
using System.IO.Compression;
using Cabine.Core.Config;
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Eventos;

public class EventosTestes
{
    /// <summary>Arte 10x15 opaca com um recorte transparente.</summary>
    private static string ArtePng(string pasta)
    {
        using var arte = new SKBitmap(new SKImageInfo(1800, 1200, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(arte))
        {
            canvas.Clear(SKColors.Navy);
            using var limpar = new SKPaint { BlendMode = SKBlendMode.Clear };
            canvas.DrawRect(SKRect.Create(200, 150, 900, 700), limpar);
        }
        var caminho = Path.Combine(pasta, "Convite Ana.png");
        File.WriteAllBytes(caminho, Imagens.ParaPng(arte));
        return caminho;
    }

    [Fact]
    public void EventoCriadoSalvoRecarregadoEAtivado()
    {
        var raiz = Directory.CreateTempSubdirectory("eventos-").FullName;
        try
        {
            var repo = new RepositorioEventos(Path.Combine(raiz, "Eventos"));
            var (evento, mensagens) = repo.Criar("Casamento Ana & Pedro", [ArtePng(raiz), Path.Combine(raiz, "sumiu.png")]);
            Assert.NotNull(evento);
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd") + "_Casamento Ana & Pedro", evento.Id);
            Assert.Equal(TipoExemplo.Casamento, evento.Config.TipoExemplo);
            Assert.Contains(mensagens, m => m.StartsWith("sumiu.png: não adicionada"));
            var arte = Assert.Single(evento.Artes);
            Assert.True(File.Exists(repo.CaminhoArte(evento, arte)));
            // Sem os espaços marcados a arte não vai para o convidado.
            Assert.Empty(evento.ArtesAtivas);

            // O editor abre com o espaço no recorte e a arte por cima; salvar marca a arte.
            var projeto = repo.AbrirLayout(evento, arte);
            Assert.Equal(1, projeto.EspacosDeFoto);
            var (salva, _) = repo.SalvarLayout(evento, arte, projeto, "Convite");
            Assert.Same(arte, salva);
            Assert.Equal(1, arte.FotosPorSessao);
            Assert.Equal(FormatoArte.FotoTira, arte.CalcularLayout().Formato);
            var estado = new EstadoEvento();
            estado.ContarSessao(1);
            estado.ContarImpressoes(3);
            estado.RegistrarFalhaImpressao(1);
            repo.SalvarEstado(evento, estado);

            // Outra cabine (outra instância) lê o mesmo disco; ativar = o id na configuração.
            var config = new ConfigCabine { PastaEventos = repo.PastaRaiz, EventoAtivoId = evento.Id };
            ArquivoJson.Salvar(Path.Combine(raiz, "config.json"), config);
            var lida = ArquivoJson.Carregar(Path.Combine(raiz, "config.json"), () => new ConfigCabine());
            var outro = new RepositorioEventos(lida.PastaEventos);
            var ativo = outro.Carregar(lida.EventoAtivoId!);
            Assert.NotNull(ativo);
            Assert.Equal("Casamento Ana & Pedro", ativo.Nome);
            Assert.Equal("Convite", Assert.Single(ativo.ArtesAtivas).Nome);
            Assert.Equal(arte.Buracos, ativo.Artes[0].Buracos);
            Assert.Equal((1, 2, 1), (outro.CarregarEstado(ativo).TotalSessoes, outro.CarregarEstado(ativo).TotalImpressoes, outro.CarregarEstado(ativo).FalhasImpressao));
            Assert.Equal(evento.Id, Assert.Single(outro.Listar()).Id);

            // evento.json estragado: vale a versão anterior guardada no .bak.
            File.WriteAllText(Path.Combine(repo.Pasta(evento), "evento.json"), "{ quebrado");
            var doBak = outro.Carregar(evento.Id);
            Assert.NotNull(doBak);
            Assert.Equal(evento.Nome, doBak.Nome);
            Assert.Null(outro.Carregar("nao-existe"));
        }
        finally { Directory.Delete(raiz, true); }
    }

    [Fact]
    public void PastaDeEventosQueNaoPodeSerUsadaLancaEAUsavelECriada()
    {
        var raiz = Directory.CreateTempSubdirectory("eventos-").FullName;
        try
        {
            // Um arquivo no lugar do drive/pasta: ContextoCabine cai para a pasta reserva.
            var arquivo = Path.Combine(raiz, "pendrive");
            File.WriteAllText(arquivo, "");
            Assert.ThrowsAny<IOException>(() => new RepositorioEventos(Path.Combine(arquivo, "Eventos")));
            Assert.ThrowsAny<ArgumentException>(() => new RepositorioEventos(""));
            var reserva = Path.Combine(raiz, "Dados", "Eventos");
            Assert.Equal(reserva, new RepositorioEventos(reserva).PastaRaiz);
            Assert.True(Directory.Exists(reserva));
        }
        finally { Directory.Delete(raiz, true); }
    }

    [Theory]
    [InlineData(TipoEntrega.Completa, true, false, true, true, true)]
    [InlineData(TipoEntrega.Completa, false, false, false, false, true)]
    [InlineData(TipoEntrega.SoDigital, true, true, false, false, true)]
    [InlineData(TipoEntrega.SoImpressa, true, false, true, true, false)]
    public void EntregaDecideImpressaoEQr(TipoEntrega entrega, bool botao, bool sozinho, bool usa, bool botaoLigado, bool qr)
    {
        var c = new ConfigEvento { TipoEntrega = entrega, MostrarBotaoImprimir = botao, ImprimirAutomaticamente = sozinho };
        Assert.Equal((usa, botaoLigado, qr), (c.UsaImpressao, c.BotaoImprimirLigado, c.QrLigado));
    }

    [Fact]
    public void ContagemDaPoseNomesEFundos()
    {
        var c = new ConfigEvento { SegundosAntesPrimeiraFoto = 7, SegundosAntesDemaisFotos = 4, SegundosPorPose = [0, 9] };
        Assert.Equal([7, 9, 4], new[] { c.SegundosDaPose(1), c.SegundosDaPose(2), c.SegundosDaPose(3) });

        var pasta = Directory.CreateTempSubdirectory("evento-").FullName;
        try
        {
            Assert.Null(NomesArquivo.Dentro(pasta, Path.Combine("..", "config.json")));
            Assert.Equal(Path.Combine(pasta, "logo.png"), NomesArquivo.Dentro(pasta, "logo.png"));
            File.WriteAllText(Path.Combine(pasta, "fundo.jpg"), "");
            File.WriteAllText(Path.Combine(pasta, "fundo (2).jpg"), "");
            Assert.Equal(Path.Combine(pasta, "fundo (3).jpg"), NomesArquivo.CaminhoLivre(Path.Combine(pasta, "fundo.jpg")));
            Assert.Equal("Festa 15 anos", NomesArquivo.Sanitizar("  Festa: 15/anos?. ", 60));

            // Os fundos do evento: os prontos sempre, os arquivos só se ainda estão na pasta, até 5.
            c.FundosFoto = ["pb:praia", "fundo.jpg", "apagado.jpg", "FUNDO.jpg", "fundo (2).jpg"];
            Assert.Equal(["pb:praia", "fundo.jpg", "fundo (2).jpg"], BibliotecaFundos.DoEvento(c, pasta));
            Assert.Equal(Path.Combine(pasta, "fundo.jpg"), BibliotecaFundos.Caminho("fundo.jpg", pasta));
            Assert.Null(BibliotecaFundos.Caminho("../fundo.jpg", pasta));
        }
        finally { Directory.Delete(pasta, true); }
    }

    [Fact]
    public void AnimacoesImportadasDoZipEncaixamNasEtapas()
    {
        var pasta = Directory.CreateTempSubdirectory("animacoes-").FullName;
        try
        {
            var zip = Path.Combine(pasta, "Kit Festa.zip");
            using (var arquivo = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach (var nome in new[] { "Kit/a1.mp4", "Kit/a2.mp4", "Kit/abertura.mp4", "Kit/b_festa_h.mp4", "Kit/b_festa_v.mp4",
                             "Kit/c1.mp4", "Kit/obrigado.mp4", "Kit/Casamento/b_noivos.mp4", "Kit/leia.txt" })
                    using (var escrita = new StreamWriter(arquivo.CreateEntry(nome).Open())) escrita.Write("video");

            var destino = Path.Combine(pasta, "Biblioteca");
            Assert.Equal(8, BibliotecaAnimacoes.Importar(zip, destino));
            Assert.False(BibliotecaAnimacoes.SoPastasDeTipo(zip));
            Assert.True(BibliotecaAnimacoes.PastaValida(destino));

            var config = new ConfigAnimacoes { Pasta = destino };
            BibliotecaAnimacoes.Sugerir(config);
            Assert.True(config.InicialTrocando);
            Assert.Equal(("c", "obrigado.mp4", null), (config.LetraDepoisDaFoto, config.Fim, config.Processando));
            // 'abertura' não é vídeo 'a'; o casamento tem os seus vídeos 'b', os outros tipos os soltos,
            // com as versões _h e _v de um modelo contadas uma vez (senão o sorteio o toca duas vezes).
            Assert.Equal(2, BibliotecaAnimacoes.PorLetra(destino, "a").Count);
            Assert.Equal("b_noivos.mp4", Path.GetFileName(Assert.Single(BibliotecaAnimacoes.PorLetra(destino, "b", TipoExemplo.Casamento))));
            var soltos = BibliotecaAnimacoes.PorLetra(destino, "b", TipoExemplo.Corporativo);
            Assert.Single(soltos);
            Assert.Empty(BibliotecaAnimacoes.SemDesligadas(soltos, ["b_festa"]));
            Assert.EndsWith("b_festa_v.mp4", BibliotecaAnimacoes.VersaoParaTela(soltos[0], deitado: false));
        }
        finally { Directory.Delete(pasta, true); }
    }
}
