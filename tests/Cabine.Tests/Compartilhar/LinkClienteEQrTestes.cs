/*
 * O link do cliente contra o ServidorDono: criar sobe os arquivos atuais do evento, o teste faz o
 * papel do cliente gravando a proposta na pasta do servidor, a consulta a lê e BaixarAsync grava os
 * arquivos dela na pasta do evento. E o conteúdo dos QR codes da arte pelo ContextoCabine de
 * verdade: com a nuvem desligada, sem e com a galeria online.
 */
using Cabine.App;
using Cabine.App.Compartilhar;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Layout;
using Cabine.Tests.Config;
using Cabine.Tests.Licencas;
using SkiaSharp;

namespace Cabine.Tests.Compartilhar;

public class LinkClienteEQrTestes
{
    [Fact]
    public async Task LinkDoClienteCriadoGuardaAPropostaEBaixaOsArquivosNoEvento()
    {
        await using var servidor = await ServidorTeste.IniciarAsync();
        var repo = new RepositorioEventos(Directory.CreateTempSubdirectory("eventos-").FullName);
        var evento = repo.Criar("Festa da Ana", []).Evento!;
        string pasta = repo.Pasta(evento);
        byte[] logo = Png(SKColors.Red), novo = Png(SKColors.Blue);
        File.WriteAllBytes(Path.Combine(pasta, "logo.png"), logo);
        (evento.Config.LogoEvento, evento.Config.ImagemFundo) = ("logo.png", "sumiu.png");
        var config = new ConfigCabine { LicencaToken = "token-do-dono", EnderecoSite = servidor.Endereco };
        try
        {
            var semConta = await ServicoMarcaCliente.CriarAsync(new ConfigCabine { EnderecoSite = servidor.Endereco },
                evento, pasta, "Ana Festas", [], false, "Cabine", null, default);
            Assert.StartsWith("Entre com a sua conta", semConta.Erro);

            var criado = await ServicoMarcaCliente.CriarAsync(config, evento, pasta, "Ana Festas", [("Tela", 1920, 1080)], false,
                MarcaCliente.NomeEquipamento(TipoEquipamento.Cabine), null, default);
            var link = Assert.IsType<LinkMarcaCliente>(criado.Valor);
            Assert.Empty(link.VagasNaoEnviadas);
            string pastaLink = Path.Combine(servidor.Pasta, "marca", link.Codigo);
            Assert.Equal(logo, File.ReadAllBytes(Path.Combine(pastaLink, "atuais", "logo")));
            Assert.False(File.Exists(Path.Combine(pastaLink, "atuais", "fundo")));
            Assert.Equal(0, (await ServicoMarcaCliente.ConsultarAsync(config, link.Codigo)).Valor!.Versao);

            // O cliente grava a versão 2: logo novo, uma moldura e um "sorria" que não é o jpeg que diz ser.
            Directory.CreateDirectory(Path.Combine(pastaLink, "v2"));
            foreach (var vaga in new[] { "logo", "moldura1", "sorria" })
                File.WriteAllBytes(Path.Combine(pastaLink, "v2", vaga), novo);
            File.WriteAllText(Path.Combine(pastaLink, "proposta.json"), """
                {"versao":2,"enviada":true,"aparencia":{"CorFundo":"#FF112233"},
                 "arquivos":{"logo":{"tipo":"png"},"moldura1":{"tipo":"png"},"sorria":{"tipo":"jpeg"}}}
                """);
            var proposta = (await ServicoMarcaCliente.ConsultarAsync(config, link.Codigo)).Valor!;
            Assert.Equal((2, true, "#FF112233"), (proposta.Versao, proposta.Enviada, proposta.Aparencia["CorFundo"]));

            var baixados = (await ServicoMarcaCliente.BaixarAsync(config, proposta, pasta)).Valor!;
            Assert.Equal(["logo", "moldura1"], baixados.PorVaga.Keys.Order());
            Assert.Equal(Path.Combine(pasta, "Molduras do cliente", MarcaCliente.PrefixoArquivos(link.Codigo) + "2-moldura1.png"),
                baixados.PorVaga["moldura1"]);
            Assert.Equal(novo, File.ReadAllBytes(baixados.PorVaga["logo"]));

            // Um arquivo que a nuvem não tem para a versão: o download para com o motivo.
            proposta.Arquivos["fundo"] = new ArquivoMarca { Tipo = "png" };
            Assert.StartsWith("Não deu para baixar um arquivo do cliente (fundo)", (await ServicoMarcaCliente.BaixarAsync(config, proposta, pasta)).Erro);

            // Com a nuvem fora do ar, o download volta com o motivo em vez de uma exceção.
            var foraDoAr = new ConfigCabine { LicencaToken = "token-do-dono", EnderecoSite = $"http://127.0.0.1:{ServidorTeste.PortaLivre()}" };
            Assert.Equal("Não deu para baixar os arquivos do cliente. Confira a internet e tente de novo.",
                (await ServicoMarcaCliente.BaixarAsync(foraDoAr, proposta, pasta)).Erro);
        }
        finally { Directory.Delete(repo.PastaRaiz, true); }
    }

    [Fact]
    public void QrDaArteSoLevaOLinkQueANuvemEAGaleriaPermitem()
    {
        string dados = ContextoTeste.PastaDados();
        try
        {
            using var contexto = new ContextoCabine(dados);
            var evento = contexto.Repositorio.Criar("Festa", []).Evento!;
            ArteEvento Arte(string nome, params DestinoQr[] qrs) => new()
            {
                Nome = nome, Buracos = [new Retangulo(0, 0, 100, 100)],
                Qrs = [.. qrs.Select(d => new ElementoLayout { Tipo = TipoElemento.Qr, Destino = d })],
            };
            evento.Artes.AddRange([Arte("Tira", DestinoQr.FotoDaSessao), Arte("Mural", DestinoQr.GaleriaDoEvento), Arte("Lisa")]);
            string recursos = contexto.Repositorio.PastaRecursosLayout(evento);

            // Nuvem desligada: nenhum link, e o aviso cita todo modelo com QR.
            evento.Config.GaleriaOnline = true;
            var desligada = QrDoLayout.DaSessao(contexto, evento, "ABCDEFGH");
            Assert.Equal((null, null, recursos), (desligada.Sessao, desligada.Galeria, desligada.PastaRecursos));
            Assert.Null(QrDoLayout.Exemplo(contexto, evento).Galeria);
            Assert.Equal("O modelo \"Tira\", \"Mural\" tem QR code, mas a entrega pela nuvem está desligada: o QR não sai na foto impressa.",
                QrDoLayout.Aviso(contexto, evento));

            // Nuvem ligada sem galeria: o link da sessão sai, o da galeria não, e o aviso só cita o modelo da galeria.
            (contexto.Config.QrPeloSite, contexto.Config.ChaveNuvem, evento.Config.GaleriaOnline) = (true, "chave", false);
            var sessao = QrDoLayout.DaSessao(contexto, evento, "ABCDEFGH");
            Assert.Equal((CodigoSessao.Endereco(contexto.Nuvem.Endereco, "ABCDEFGH"), null, false), (sessao.Sessao, sessao.Galeria, sessao.Primarias));
            Assert.StartsWith("O modelo \"Mural\" tem QR code para a galeria", QrDoLayout.Aviso(contexto, evento));

            // Com a galeria online os dois links saem, e nada a avisar.
            evento.Config.GaleriaOnline = true;
            string galeria = contexto.Nuvem.EnderecoGaleria(evento);
            Assert.Equal(galeria, QrDoLayout.DaSessao(contexto, evento, "ABCDEFGH").Galeria);
            var exemplo = QrDoLayout.Exemplo(contexto, evento);
            Assert.Equal((galeria, true), (exemplo.Galeria, exemplo.Primarias));
            Assert.Null(QrDoLayout.Aviso(contexto, evento));
        }
        finally { Directory.Delete(dados, true); }
    }

    private static byte[] Png(SKColor cor)
    {
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(cor);
        using var dados = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return dados.ToArray();
    }
}
