/*
 * Builds a window with one preview card for each background, skin-smoothing and artistic variant.
 * Each card carries a complete OpcoesEfeitos, made by copying the current options and changing one
 * thing. The constructor builds the candidate list, the cards and the layout synchronously. On
 * Loaded, the photo is decoded once off the UI thread and the previews are rendered card by card,
 * in grid order, each on a worker thread. Closing sets _fechada and cancels the shared token so
 * that rendering stops. Clicking an enabled card stores its options in Escolhido and ends the
 * window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cabine.App.Infra;
using Cabine.Core.Efeitos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.App.Operador;

/// <summary>
/// Mostra o mesmo recorte da foto com cada efeito aplicado, para o cliente escolher sem dar
/// dois toques no que o evento ia ver.
/// </summary>
public sealed class JanelaTestarEfeitos : Window
{
    /// <summary>
    /// Holds the card borders in list order and wraps them into rows inside the ScrollViewer.
    /// </summary>
    private readonly WrapPanel _grade = new() { Margin = new Thickness(8) };
    /// <summary>
    /// Status line; its text depends on whether a detector was given, and it is replaced if the
    /// photo cannot be opened.
    /// </summary>
    private readonly TextBlock _situacao = new()
    {
        Margin = new Thickness(0, 0, 0, 10),
        TextWrapping = TextWrapping.Wrap,
        Foreground = Fraco,
    };
    /// <summary>
    /// Cancelled from Closed; it only stops work that has not started yet, so a preview already in
    /// ProcessadorFoto still finishes.
    /// </summary>
    private readonly CancellationTokenSource _cancelar = new();
    /// <summary>
    /// Set on Closed and checked after every await, because the window can close while a worker
    /// runs.
    /// </summary>
    private bool _fechada;

    public JanelaTestarEfeitos(
        byte[] foto,
        string? imagemFundo,
        SegmentadorPessoas? ia,
        OpcoesEfeitos? atuais = null,
        int rotacaoFoto = 0,
        OpcoesTelaVerde? telaVerde = null)
    {
        Title = "Efeitos grátis";
        AjusteJanela.CaberNaTela(this, 1250, 820, 480, 360);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(244, 245, 251));
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 15;
        // Owner can only be assigned after the constructor returns, so the merge waits for
        // SourceInitialized; without a JanelaOperador owner no styles are merged.
        SourceInitialized += (_, _) =>
        {
            // Os estilos vêm dos recursos da janela do operador.
            if (Owner is JanelaOperador operador)
                Resources.MergedDictionaries.Add(operador.Resources);
        };

        _situacao.Text = ia is null
            ? "O reconhecimento de pessoas não está instalado: os efeitos de fundo ficam " +
              "desligados. A tela verde e a pele suave funcionam."
            : "Toque num efeito para usar no evento. Tudo roda neste computador, sem internet.";

        // An explicit imagemFundo wins over the saved one; when both are null, the
        // image-replacement and chroma cards are left out.
        var fundoEscolhido = imagemFundo ?? atuais?.ImagemFundo;
        // Without current options this default is only a base to copy from; every Marcado test
        // also requires atuais, so no card shows "Em uso".
        var principal = atuais ?? new OpcoesEfeitos(ModoFundo.Nenhum, fundoEscolhido);
        var artistico = EfeitosArtisticos.Valido(principal.Artistico);
        var suave = principal.PeleSuave;
        // ExigeFundo marks cards that need the person detector; Marcado draws the "Em uso" badge.
        // Background cards keep the current skin and artistic settings, so only the background
        // changes.
        var lista = new List<(string Nome, OpcoesEfeitos Opcoes, bool ExigeFundo, bool Marcado)>
        {
            ("Sem efeito no fundo", new OpcoesEfeitos(ModoFundo.Nenhum, fundoEscolhido, suave, artistico), false,
                atuais is not null && principal.Fundo == ModoFundo.Nenhum),
        };
        if (fundoEscolhido is not null)
        {
            lista.Add(("Trocar o fundo", new OpcoesEfeitos(ModoFundo.Imagem, fundoEscolhido, suave, artistico), true,
                atuais is not null && principal.Fundo == ModoFundo.Imagem));
            // Chroma settings passed by the caller override the ones saved in the current options.
            var verde = telaVerde ?? principal.TelaVerde;
            lista.Add(("Tela verde (chroma key)", new OpcoesEfeitos(ModoFundo.TelaVerde, fundoEscolhido, suave, artistico, verde),
                false, atuais is not null && principal.Fundo == ModoFundo.TelaVerde));
        }
        lista.Add(("Desfocar o fundo", new OpcoesEfeitos(ModoFundo.Desfocar, fundoEscolhido, suave, artistico), true,
            atuais is not null && principal.Fundo == ModoFundo.Desfocar));
        lista.Add(("Fundo preto e branco", new OpcoesEfeitos(ModoFundo.PretoEBranco, fundoEscolhido, suave, artistico), true,
            atuais is not null && principal.Fundo == ModoFundo.PretoEBranco));

        // This card flips skin smoothing and keeps the current background, for example skin on
        // gives "Tirar a pele suave" with skin off. It is never marked, because it describes a
        // change rather than a state.
        var rotuloSuave = atuais is null ? "Pele suave" : suave ? "Tirar a pele suave" : "Ligar a pele suave";
        lista.Add((rotuloSuave,
            new OpcoesEfeitos(atuais is null ? ModoFundo.Nenhum : principal.Fundo,
                fundoEscolhido, !suave, artistico, telaVerde ?? principal.TelaVerde),
            false, false));

        // One card per available artistic effect except Nenhum, keeping background and skin; it is
        // marked when it equals the current effect.
        foreach (var efeitoArtistico in EfeitosArtisticos.Disponiveis.Where(e => e != EfeitoArtistico.Nenhum))
        {
            lista.Add((EfeitosArtisticos.Nome(efeitoArtistico),
                new OpcoesEfeitos(principal.Fundo, fundoEscolhido, suave, efeitoArtistico, telaVerde ?? principal.TelaVerde),
                false, atuais is not null && artistico == efeitoArtistico));
        }

        var cartoes = new List<(Cartao Cartao, OpcoesEfeitos Opcoes, bool PodeResolver, string Nome)>();
        foreach (var (nome, opcoes, exigeFundo, marcado) in lista)
        {
            // With no detector, only "Trocar o fundo", "Desfocar o fundo" and "Fundo preto e
            // branco" become unavailable; chroma, skin and artistic cards stay enabled.
            var indisponivel = exigeFundo && ia is null;
            var cartao = CriarCartao(nome, opcoes, !indisponivel, marcado);
            _grade.Children.Add(cartao.Borda);
            // Same order as the grid, so previews fill in from the first card to the last.
            cartoes.Add((cartao, opcoes, !indisponivel, nome));
        }

        // IsCancel ties Escape to this button; it closes the window and leaves Escolhido null.
        var fechar = new Button
        {
            Content = "Fechar sem mudar",
            IsCancel = true,
            Padding = new Thickness(20, 10, 20, 10),
            Margin = new Thickness(0, 4, 0, 0),
        };
        var barra = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        barra.Children.Add(fechar);

        // Status docks at the top and the button bar at the bottom; the scroller, added last,
        // fills the rest.
        var raiz = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(_situacao, Dock.Top);
        raiz.Children.Add(_situacao);
        DockPanel.SetDock(barra, Dock.Bottom);
        raiz.Children.Add(barra);
        raiz.Children.Add(new ScrollViewer { Content = _grade, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = raiz;

        Closed += (_, _) => { _fechada = true; _cancelar.Cancel(); };
        Loaded += async (_, _) =>
        {
            var token = _cancelar.Token;
            SKBitmap aberta;
            try
            {
                // The photo is decoded once with the given rotation and reused by every card; the
                // token only prevents the start, not a decode in progress.
                aberta = await Task.Run(() => Imagens.AbrirFoto(foto, 900, rotacaoFoto), token);
            }
            catch (Exception ex)
            {
                Log.Aviso("Não foi possível abrir a foto para testar os efeitos.", ex);
                // The window may have closed during the decode, so the controls are left alone.
                if (!_fechada)
                {
                    _situacao.Text = "Não deu para abrir essa foto. Feche e tente com outra.";
                    foreach (var (cartao, _, _, _) in cartoes)
                        cartao.Aviso.Text = "Sem prévia";
                }
                return;
            }

            // The bitmap is disposed only after the loop ends; each worker is awaited before the
            // next starts, so none still reads it.
            using (aberta)
            {
                foreach (var (cartao, opcoes, podeResolver, nome) in cartoes)
                {
                    // Checked before every card, so closing stops further renders.
                    if (_fechada || token.IsCancellationRequested)
                        break;
                    // Disabled cards get no render at all.
                    if (!podeResolver)
                    {
                        cartao.Aviso.Text = "Sem prévia";
                        continue;
                    }

                    // Renders run one at a time on the thread pool, and the result is shown back
                    // on the UI thread.
                    var imagem = await Task.Run(() =>
                    {
                        // A cancelled render returns null; _fechada is then already true, so the
                        // loop breaks below.
                        if (token.IsCancellationRequested)
                            return null;
                        try
                        {
                            // The processed bitmap is encoded to JPEG and decoded into an image
                            // source for WPF, then disposed at the end of the block.
                            using var processada = ProcessadorFoto.Processar(aberta, opcoes, ia);
                            return Decodificador.Abrir(processada.ParaJpeg(88, 300), 0);
                        }
                        catch (Exception ex)
                        {
                            // O aviso já orienta o cliente; o detalhe real só entra no log.
                            Log.Aviso($"Efeito {nome} falhou no teste.", ex);
                            return null;
                        }
                    });
                    // Closing during the render ends the loop without touching the cards.
                    if (_fechada)
                        break;
                    // Null means the render failed or was cancelled.
                    if (imagem is not null)
                    {
                        cartao.Imagem.Source = imagem;
                        cartao.Aviso.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        cartao.Aviso.Text = "Sem prévia";
                    }
                }
            }
        };
    }

    /// Opções do efeito escolhido. Nulo quando a janela fechou sem escolher.
    public OpcoesEfeitos? Escolhido { get; private set; }

    /// <summary>
    /// Returns the border for the grid plus the image and the waiting text, which the preview loop
    /// fills in later.
    /// </summary>
    private Cartao CriarCartao(string nome, OpcoesEfeitos opcoes, bool habilitado, bool emUso)
    {
        var imagem = new Image { Height = 230, Stretch = Stretch.Uniform };
        var aguardando = new TextBlock
        {
            Text = "Calculando…",
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Children stack in order: waiting text, preview image, then the "Em uso" badge on top.
        var area = new Grid();
        area.Children.Add(aguardando);
        area.Children.Add(imagem);
        if (emUso)
        {
            area.Children.Add(new Border
            {
                Background = TurquesaForte,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(8),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = "Em uso", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13 },
            });
        }

        var conteudo = new StackPanel();
        // The fixed 230 height and ClipToBounds keep previews inside the rounded corners.
        conteudo.Children.Add(new Border { Background = Indigo, CornerRadius = new CornerRadius(10), Child = area, Height = 230, ClipToBounds = true });
        conteudo.Children.Add(new TextBlock
        {
            Text = nome,
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 8, 0, 0),
            Foreground = Indigo,
        });
        if (!habilitado)
        {
            conteudo.Children.Add(new TextBlock
            {
                Text = "Precisa do reconhecimento de pessoas instalado",
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 2, 0, 0),
                Foreground = Fraco,
            });
        }

        // The card in use gets a thicker turquoise border; disabled cards are half transparent and
        // ignore input.
        var borda = new Border
        {
            Width = 280,
            Margin = new Thickness(0, 0, 14, 14),
            Padding = new Thickness(10),
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            BorderBrush = emUso ? Turquesa : new SolidColorBrush(Color.FromRgb(221, 225, 238)),
            BorderThickness = emUso ? new Thickness(3) : new Thickness(1.5, 1.5, 1.5, 3),
            Cursor = habilitado ? Cursors.Hand : Cursors.Arrow,
            Opacity = habilitado ? 1 : 0.5,
            IsEnabled = habilitado,
            Child = conteudo,
        };
        // The guards stop a second pick or a pick after closing. Escolhido is set before
        // DialogResult so the caller reads it either way; DialogResult only works for a window
        // shown as a dialog, otherwise the window just closes.
        borda.MouseLeftButtonUp += (_, e) =>
        {
            if (!habilitado || Escolhido is not null || _fechada)
                return;
            e.Handled = true;
            Escolhido = opcoes;
            try { DialogResult = true; }
            catch (InvalidOperationException) { Close(); }
        };
        return new Cartao(borda, imagem, aguardando);
    }

    /// <summary>
    /// Shared brushes, created once for every card and window.
    /// </summary>
    private static readonly Brush Indigo = new SolidColorBrush(Color.FromRgb(27, 35, 80));
    private static readonly Brush Turquesa = new SolidColorBrush(Color.FromRgb(41, 178, 160));
    private static readonly Brush TurquesaForte = new SolidColorBrush(Color.FromRgb(19, 127, 111));
    private static readonly Brush Fraco = new SolidColorBrush(Color.FromRgb(85, 92, 116));

    /// <summary>
    /// Keeps the controls that the preview loop updates for each card.
    /// </summary>
    private sealed record Cartao(Border Borda, Image Imagem, TextBlock Aviso);
}
