/*
 * The layout editor's stage. The stage grid has the sheet's size in sheet pixels and the Viewbox
 * scales it to the centre area, so EscalaTela (screen units per sheet pixel) is the Viewbox's size
 * over the sheet's. The preview is the art drawn by RenderizadorLayout with sample photos in the
 * photo slots and the sample QR content, assembled by PreviaModelo like a real sheet, at the pixel
 * size the stage takes on screen; it renders on a worker thread from a copy of the project, one at
 * a time: a request made meanwhile runs right after. Agendar restarts the 60 ms timer, so a run of
 * changes renders once. The overlay canvas holds the selection's outline and corner handles, the
 * snap guides of the current drag and the measurements of DesenharMedida, all sized in screen
 * units.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.App.Operador;

public sealed partial class JanelaEditorLayout
{
    /// <summary>Quantas unidades da tela cada pixel da folha ocupa agora no palco; 0 antes da primeira medida.</summary>
    private double EscalaTela
    {
        get
        {
            var (largura, altura) = _projeto.Tamanho;
            if (_moldura.ActualWidth <= 0 || _moldura.ActualHeight <= 0) return 0;
            return Math.Min(_moldura.ActualWidth / largura, _moldura.ActualHeight / altura);
        }
    }

    /// <summary>Pede uma prévia nova para daqui a pouco; pedidos seguidos viram um só.</summary>
    private void Agendar()
    {
        if (_fechada) return;
        _atraso.Stop();
        _atraso.Start();
    }

    /// <summary>Desenha a prévia do projeto de agora, no tamanho que o palco ocupa na tela.</summary>
    private async void AtualizarPrevia()
    {
        _atraso.Stop();
        if (_fechada) return;
        // Uma prévia por vez: o pedido que chega durante o desenho roda logo depois dele.
        if (_previaRodando)
        {
            _previaPendente = true;
            return;
        }
        double s = EscalaTela;
        // Sem medida ainda, o SizeChanged do palco pede a prévia (PreviaPequenaDemais).
        if (s <= 0) return;
        double escala = Math.Clamp(s * VisualTreeHelper.GetDpi(this).DpiScaleX, 0.05, 2);
        _escalaPrevia = escala;
        int versao = _versao;
        // Tudo o que o desenho usa é lido aqui; ele trabalha numa cópia do projeto.
        ProjetoLayout projeto = Copia(_projeto);
        string pasta = _pastaRecursos;
        ConfigEvento config = _evento.Config;
        TipoExemplo tipo = config.TipoExemplo == TipoExemplo.Nenhum ? TipoExemplo.Pessoas : config.TipoExemplo;
        FiltroFoto filtro = config.Filtro;
        AjusteFoto ajuste = _arte?.Ajuste ?? new AjusteFoto();
        ConteudoQr qr = _exemploQr;

        _previaRodando = true;
        _previaPendente = false;
        BitmapSource? imagem = null;
        try
        {
            imagem = await Task.Run(() => DesenharPrevia(projeto, pasta, escala, tipo, filtro, ajuste, qr));
        }
        catch (Exception ex)
        {
            Log.Aviso("Editor de layout: a prévia não pôde ser desenhada.", ex);
        }
        finally
        {
            _previaRodando = false;
        }
        if (_fechada) return;
        // Uma prévia de um projeto que já foi trocado (modelo, desfazer) não entra.
        if (imagem != null && versao == _versao)
            _previa.Source = imagem;
        if (_previaPendente || versao != _versao)
        {
            _previaPendente = false;
            AtualizarPrevia();
        }
    }

    /// <summary>
    /// A folha como vai sair, numa escala: a arte do projeto, fotos de exemplo nos espaços e os QR
    /// codes de exemplo. Os espaços entram em pixels da folha, na ordem das poses do projeto; o
    /// Montador leva tudo à escala da arte desenhada.
    /// </summary>
    private static BitmapSource DesenharPrevia(ProjetoLayout projeto, string pasta, double escala, TipoExemplo tipo,
        FiltroFoto filtro, AjusteFoto ajuste, ConteudoQr qr)
    {
        var (fundo, _) = RenderizadorLayout.Renderizar(projeto, pasta, escala);
        using (fundo)
        {
            var (largura, altura) = projeto.Tamanho;
            LayoutFolha layout = new ArteEvento
            {
                Formato = projeto.Formato,
                LarguraArte = largura,
                AlturaArte = altura,
                Buracos = projeto.Elementos.Where(e => e.Tipo == TipoElemento.Foto)
                    .Select(e => new Retangulo((int)Math.Round(e.X), (int)Math.Round(e.Y),
                        (int)Math.Round(e.Largura), (int)Math.Round(e.Altura)))
                    .ToList(),
                Poses = projeto.Poses(),
                Qrs = projeto.Qrs,
            }.CalcularLayout();
            using SKBitmap folha = PreviaModelo.Gerar(fundo, layout, tipo, null, ajuste, filtro, false, qr);
            using SKBitmap bgra = folha.Copy(SKColorType.Bgra8888);
            var imagem = BitmapSource.Create(bgra.Width, bgra.Height, 96, 96, PixelFormats.Pbgra32, null,
                bgra.GetPixels(), bgra.ByteCount, bgra.RowBytes);
            imagem.Freeze();
            return imagem;
        }
    }

    /// <summary>
    /// Redesenha a camada por cima da prévia: as linhas de alinhamento do arraste (quando há), o
    /// contorno e as bolinhas dos cantos da peça selecionada e as medidas dela.
    /// </summary>
    private void DesenharCamada(List<(bool vertical, double pos)>? guias = null)
    {
        _camada.Children.Clear();
        double s = EscalaTela;
        if (s <= 0) return;
        var (largura, altura) = _projeto.Tamanho;
        var rosa = new SolidColorBrush(Color.FromRgb(0xEC, 0x48, 0x99));

        // Uma guia vertical marca um alinhamento na largura (X); uma horizontal, na altura (Y).
        foreach (var (vertical, pos) in guias ?? [])
        {
            _camada.Children.Add(new Line
            {
                X1 = vertical ? pos : 0,
                Y1 = vertical ? 0 : pos,
                X2 = vertical ? pos : largura,
                Y2 = vertical ? altura : pos,
                Stroke = rosa,
                StrokeThickness = 1.5 / s,
                IsHitTestVisible = false,
            });
        }

        if (_selecionado is not { } sel || !_projeto.Elementos.Contains(sel)) return;
        var cantos = Cantos(sel).Select(c => new Point(c.x, c.y)).ToList();
        _camada.Children.Add(new Polygon
        {
            Points = new PointCollection(cantos),
            Stroke = Turquesa,
            StrokeThickness = 2.5 / s,
            IsHitTestVisible = false,
        });
        // As bolinhas ficam do mesmo tamanho na tela, com qualquer aproximação.
        double diametro = 16 / s;
        foreach (var canto in cantos)
        {
            var bolinha = new Ellipse
            {
                Width = diametro,
                Height = diametro,
                Fill = Brushes.White,
                Stroke = Turquesa,
                StrokeThickness = 2.5 / s,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(bolinha, canto.X - diametro / 2);
            Canvas.SetTop(bolinha, canto.Y - diametro / 2);
            _camada.Children.Add(bolinha);
        }
        DesenharMedida(sel, s);
    }

    /// <summary>Põe um bloco da janela na linha e coluna da grade, ocupando <paramref name="colunas"/> colunas.</summary>
    private static void Posicionar(UIElement elemento, int linha, int coluna, int colunas)
    {
        Grid.SetRow(elemento, linha);
        Grid.SetColumn(elemento, coluna);
        Grid.SetColumnSpan(elemento, colunas);
    }

    /// <summary>A linha "Fundo" das camadas: tira a seleção e leva o painel até a escolha do fundo.</summary>
    private void MostrarFundo()
    {
        Encerrar();
        if (_selecionado != null)
        {
            _selecionado = null;
            DesenharCamada(null);
            MontarPropriedades();
        }
        // O painel acabou de ser refeito: rola depois que ele tiver medidas.
        Dispatcher.InvokeAsync(() => _tituloFundo.BringIntoView(), DispatcherPriority.Loaded);
    }
}
