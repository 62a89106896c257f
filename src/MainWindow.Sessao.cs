/*
 * The session pieces that ExecutarSessaoAsync and the final screen call: building the sheet (with
 * the demonstration watermark when the licence asks for it) and the digital copy from one copy of
 * it, decorating both with the guest's emojis, the copies asked for on the final screen (kept in
 * _impressaoAgendada and sent together when the screen closes, or at once when the guest has asked
 * for all of them), deleting a session that the guest redoes, and the live template on the capture
 * screen: UsarArteAoVivo switches between the simple frame and the template, and the countdown
 * moves into the hole of the current pose through _escalaContagem and _posicaoContagem.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Cabine.Core.Compartilhar;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.App;

public partial class MainWindow
{
    /// <summary>Cópias pedidas na tela final que ainda não foram para a impressora.</summary>
    private (Evento Evento, ArteEvento Arte, byte[] Folha, string Sessao)? _impressaoAgendada;

    /// <summary>Cópias pedidas na tela final da sessão em curso.</summary>
    private int CopiasImpressas { get; set; }

    /// <summary>
    /// Monta a folha da sessão e uma cópia só dela (a metade da tirinha), para a foto digital. Sem a
    /// licença que libera, as duas saem com a marca d'água de demonstração.
    /// </summary>
    private (byte[] Folha, byte[]? Recorte) GerarFolha(Evento evento, ArteEvento arte, string caminhoArte, LayoutFolha layout,
        bool espelhar, AjusteFoto ajuste, FiltroFoto filtro, byte[][] fotos, SKBitmap[]? prontas, ConteudoQr? qr, bool demonstracao)
    {
        var (folha, recorte) = MontarFolha(caminhoArte, layout, fotos, Config.RotacaoCamera, espelhar, ajuste, filtro, prontas, qr);
        if (!demonstracao) return (folha, recorte);
        return (ComMarcaDagua(folha, 95), recorte is null ? null : ComMarcaDagua(recorte, 90));
    }

    /// <summary>A marca d'água de demonstração: o texto repetido na diagonal por cima da imagem inteira.</summary>
    private static byte[] ComMarcaDagua(byte[] jpeg, int qualidade)
    {
        using var imagem = Imagens.AbrirFoto(jpeg, 0, 0);
        using (var canvas = new SKCanvas(imagem))
        {
            const string Texto = "DEMONSTRAÇÃO";
            using var fonte = new SKFont(SKTypeface.Default, Math.Max(12, Math.Min(imagem.Width, imagem.Height) / 9f));
            using var tinta = new SKPaint { Color = new SKColor(128, 128, 128, 120), IsAntialias = true };
            var largura = fonte.MeasureText(Texto);
            var alcance = (float)Math.Sqrt((double)imagem.Width * imagem.Width + (double)imagem.Height * imagem.Height) / 2;
            canvas.Translate(imagem.Width / 2f, imagem.Height / 2f);
            canvas.RotateDegrees(-30);
            for (var y = -alcance; y <= alcance; y += fonte.Size * 2.5f)
                for (var x = -alcance - largura / 2; x <= alcance; x += largura * 1.3f)
                    canvas.DrawText(Texto, x, y, fonte, tinta);
        }
        return Imagens.ParaJpeg(imagem, qualidade, 300);
    }

    /// <summary>A foto digital: a cópia da folha reduzida ao lado configurado, com o filtro do evento.</summary>
    private static byte[] FotoDigital(byte[] copia, int lado, FiltroFoto filtro)
    {
        using var reduzida = Imagens.AbrirFoto(copia, lado, 0);
        using var comFiltro = FiltrosFoto.Aplicar(reduzida, filtro);
        return Imagens.ParaJpeg(comFiltro, 90, 300);
    }

    /// <summary>
    /// Enfeite pedido na tela final: o convidado cola os emojis na prévia, e eles entram na folha
    /// e na digital. Nulo quando ele não pôs nenhum.
    /// </summary>
    private async Task<(byte[] Folha, byte[] PreviaDigital)?> EnfeitarAsync(byte[] folha, byte[] previa)
    {
        if (Evento is not { } evento) return null;
        var adesivos = await EnfeitarAsync(previa, evento.Config, _cancelamentoSessao?.Token ?? CancellationToken.None);
        if (adesivos.Count == 0) return null;
        return await Task.Run(() =>
        {
            using var codec = SKCodec.Create(new SKMemoryStream(previa));
            var proporcao = codec is { Info.Height: > 0 } ? (double)codec.Info.Width / codec.Info.Height : 0.75;
            return ((byte[] Folha, byte[] PreviaDigital)?)(ColarAdesivos(folha, adesivos, proporcao, 95), ColarAdesivos(previa, adesivos, proporcao, 90));
        });
    }

    /// <summary>
    /// Desenha os emojis na imagem. As posições são relativas à moldura da tela de enfeitar, que tem
    /// a proporção da digital; uma folha com duas cópias lado a lado (tirinha) recebe os emojis em cada uma.
    /// </summary>
    private static byte[] ColarAdesivos(byte[] jpeg, IReadOnlyList<Adesivo> adesivos, double proporcaoMoldura, int qualidade)
    {
        using var imagem = Imagens.AbrirFoto(jpeg, 0, 0);
        var copias = Math.Max(1, (int)Math.Round((double)imagem.Width / imagem.Height / proporcaoMoldura));
        var largura = (float)imagem.Width / copias;
        using (var canvas = new SKCanvas(imagem))
        {
            foreach (var adesivo in adesivos)
            {
                var lado = (float)(adesivo.Largura * largura);
                if (lado < 1 || string.IsNullOrEmpty(adesivo.Emoji)) continue;
                using var emoji = SKBitmap.Decode(Emojis.Png(adesivo.Emoji, (int)Math.Ceiling(lado)));
                if (emoji is null) continue;
                for (var c = 0; c < copias; c++)
                {
                    canvas.Save();
                    canvas.Translate(c * largura + (float)(adesivo.X * largura), (float)(adesivo.Y * imagem.Height));
                    canvas.RotateDegrees((float)adesivo.Rotacao);
                    canvas.DrawBitmap(emoji, SKRect.Create(-lado / 2, -lado / 2, lado, lado));
                    canvas.Restore();
                }
            }
        }
        return Imagens.ParaJpeg(imagem, qualidade, 300);
    }

    /// <summary>
    /// Cópias pedidas no botão de imprimir da tela final (contadas em <see cref="CopiasImpressas"/>).
    /// Ficam agendadas com a folha atual (a enfeitada, se houver) e saem em <see cref="LiberarFilaImpressao"/>.
    /// </summary>
    private void ImpressaoAgendada(Evento evento, byte[] folha, string sessao, ArteEvento arte, string codigo)
    {
        _impressaoAgendada = (evento, arte, folha, sessao);
        Log.Info($"Sessão {sessao} ({codigo}): cópia pedida na tela final.");
    }

    /// <summary>
    /// Manda para a impressora as cópias agendadas, dentro dos limites da sessão e do evento. A
    /// animação de papel depois da tela final só toca se a impressão pôde andar agora.
    /// </summary>
    private void LiberarFilaImpressao(int jaImpressasNaSessao)
    {
        if (_impressaoAgendada is not { } agendada) return;
        _impressaoAgendada = null;
        var saiu = Imprimir(agendada.Evento, agendada.Arte, agendada.Folha, agendada.Sessao, CopiasImpressas, jaImpressasNaSessao);
        if (saiu > 0 && ImpressaoSaiAgora(agendada.Arte)) _imprimirComAnimacao = true;
        if (saiu < CopiasImpressas)
            Log.Info($"Sessão {agendada.Sessao}: {saiu} de {CopiasImpressas} cópia(s) pedidas na tela final (limite da sessão ou do evento).");
    }

    /// <summary>"3 impressões" (ou tirinhas), em maiúsculas como o texto do botão.</summary>
    private static string PluralImpressao(int quantidade, ArteEvento arte) =>
        (Formatos.UsaCorteDuasPolegadas(arte.Formato)
            ? Plural.De(quantidade, "tirinha", "tirinhas")
            : Plural.Impressoes(quantidade)).ToUpperInvariant();

    /// <summary>
    /// O convidado pediu para refazer: a sessão sai da pasta do evento (folha, digital e o envio
    /// pendente), os originais vão para Descartadas e as cópias agendadas não saem.
    /// </summary>
    private void ApagarSessao(Evento evento, string sessao, int total)
    {
        if (_impressaoAgendada?.Sessao == sessao) _impressaoAgendada = null;
        for (var numero = 1; numero <= total; numero++)
            Descartar(evento, Path.Combine(_contexto.Repositorio.PastaOriginais(evento), NomesArquivo.Original(sessao, numero)));
        foreach (var arquivo in new[]
        {
            Path.Combine(_contexto.Repositorio.PastaImpressoes(evento), NomesArquivo.Impressao(sessao)),
            Path.Combine(_contexto.Repositorio.PastaDigital(evento), NomesArquivo.Impressao(sessao)),
            Path.Combine(_contexto.Repositorio.Pasta(evento), "Envios", "Pendentes", sessao + ".json"),
        })
        {
            try { File.Delete(arquivo); }
            catch (Exception ex) { Log.Aviso("Não foi possível apagar " + arquivo + ".", ex); }
        }
        Log.Info($"Sessão {sessao} apagada: o convidado vai refazer.");
    }

    /// <summary>A tela final entra com a folha e os botões surgindo aos poucos.</summary>
    private void AbrirVidros()
    {
        var entrada = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.35));
        MolduraFolha.BeginAnimation(OpacityProperty, entrada);
        ControlesFinal.BeginAnimation(OpacityProperty, entrada);
    }

    /// <summary>
    /// Troca o quadro simples da câmera pela arte do modelo com os espaços, ou volta. Sem a arte, a
    /// contagem volta ao meio da tela, no tamanho normal.
    /// </summary>
    private void UsarArteAoVivo(bool usar)
    {
        CaixaArteAoVivo.Visibility = usar ? Visibility.Visible : Visibility.Collapsed;
        MolduraLiveView.Visibility = usar ? Visibility.Collapsed : Visibility.Visible;
        if (!usar)
        {
            _escalaContagem.ScaleX = _escalaContagem.ScaleY = 1;
            _posicaoContagem.X = _posicaoContagem.Y = 0;
        }
    }

    /// <summary>
    /// Leva a contagem para o meio do espaço da pose <paramref name="numero"/> na arte ao vivo e a
    /// reduz para caber nele. A arte e a contagem ficam as duas centradas na tela.
    /// </summary>
    private void PosicionarContagemNoBuraco(int numero)
    {
        if (BlocoContagem.RenderTransform is not TransformGroup)
            BlocoContagem.RenderTransform = new TransformGroup { Children = { _escalaContagem, _posicaoContagem } };
        var arte = _arteAoVivo;
        var indice = arte?.PosesDosBuracos().IndexOf(numero) ?? -1;
        if (arte is null || indice < 0 || indice >= arte.Buracos.Count || arte.LarguraArte <= 0 || !(CaixaArteAoVivo.Width > 0))
        {
            _escalaContagem.ScaleX = _escalaContagem.ScaleY = 1;
            _posicaoContagem.X = _posicaoContagem.Y = 0;
            return;
        }
        var buraco = arte.Buracos[indice];
        // Pixels da arte para a tela: a caixa mostra a arte inteira na largura dela.
        var escala = CaixaArteAoVivo.Width / arte.LarguraArte;
        _posicaoContagem.X = (buraco.X + buraco.Largura / 2.0 - arte.LarguraArte / 2.0) * escala;
        _posicaoContagem.Y = (buraco.Y + buraco.Altura / 2.0 - arte.AlturaArte / 2.0) * escala;
        var lado = Math.Min(buraco.Largura, buraco.Altura) * escala;
        _escalaContagem.ScaleX = _escalaContagem.ScaleY = Math.Clamp(0.8 * lado / Math.Max(1, BlocoContagem.Width), 0.2, 1);
    }

    /// <summary>Com a tela em outro tamanho, a arte ao vivo e a contagem dentro dela se ajustam de novo.</summary>
    private void ReajustarArteAoVivo()
    {
        if (!ArteAoVivoAtiva || CaixaArteAoVivo.Visibility != Visibility.Visible) return;
        AjustarTamanhoArteAoVivo(_arteAoVivo!);
        PosicionarContagemNoBuraco(_poseAoVivo);
    }
}
