/*
 * Builds a modal dialog that shows animation files as cards in a wrapping grid inside a scroll
 * view. Each card has a muted MediaElement preview, the file name and a button that picks that
 * file. Escolher builds the window, shows it modally and returns the chosen name or null. Load,
 * resize and scroll events call AtualizarVisiveis, which loads the cards near the viewport, up to
 * MaximoAbertos, and unloads the rest. The _tocando set records which videos should run;
 * MediaOpened and MediaEnded check it to choose between a still frame and looping.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cabine.Core.Infra;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;

namespace Cabine.App.Operador;

/// <summary>
/// Escolha da animação de motion print, com prévia em vídeo.
/// Abre só as animações visíveis na tela, até um teto, e fecha quando elas saem da área de visão.
/// </summary>
internal sealed class JanelaEscolherAnimacao : Window
{
    /// <summary>
    /// Cap on open previews, counted only among visible cards in AtualizarVisiveis; Tocar can still
    /// load a hovered card beyond it.
    /// </summary>
    private const int MaximoAbertos = 16;

    private readonly ScrollViewer _rolagem;
    /// <summary>
    /// File name only, not the full path; Escolher reads it only when ShowDialog returned true.
    /// </summary>
    private string _escolhido;
    /// <summary>
    /// Set on Closed so that events arriving afterwards neither load nor play anything.
    /// </summary>
    private bool _fechada;
    private readonly List<Item> _itens = new();
    /// <summary>
    /// Videos meant to be playing: MediaOpened skips the still-frame seek for them, and MediaEnded
    /// restarts only them, which makes the loop.
    /// </summary>
    private readonly HashSet<MediaElement> _tocando = new();

    private JanelaEscolherAnimacao(Window dono, string titulo, IReadOnlyList<string> caminhos, string atual)
    {
        // The owner's resources are merged only for a JanelaOperador, so the BotaoPrincipal lookup
        // below can succeed; otherwise the fallback colors are used.
        if (dono is JanelaOperador) Resources.MergedDictionaries.Add(dono.Resources);

        Title = titulo;
        AjusteJanela.CaberNaTela(this, 1180, 760, 480, 360);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(20, 26, 51));

        var estiloBotao = TryFindResource("BotaoPrincipal") as Style;
        var grade = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(16)
        };

        foreach (var caminho in caminhos)
        {
            var nome = System.IO.Path.GetFileName(caminho);
            // Matches by file name, ignoring case, so a current value of "a.mp4" marks a path
            // ending in "A.MP4" as in use.
            var emUso = string.Equals(nome, atual, StringComparison.OrdinalIgnoreCase);

            // With Manual, nothing runs until Play or Pause is called; ScrubbingEnabled lets a
            // paused element show the frame at a new Position.
            var video = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Stop,
                Stretch = Stretch.Uniform,
                IsMuted = true,
                ScrubbingEnabled = true,
                Tag = caminho
            };
            // For a paused preview, seeks to a still frame: half the duration if under 2 s (1.6 s
            // gives 0.8 s), otherwise 1 s, and also 1 s when the duration is unknown.
            video.MediaOpened += (_, _) =>
            {
                if (_tocando.Contains(video)) return;
                try
                {
                    // Parada, mostra um quadro do meio em vez do primeiro (que costuma ser vazio).
                    var duracao = video.NaturalDuration.HasTimeSpan ? video.NaturalDuration.TimeSpan : TimeSpan.Zero;
                    video.Position = duracao > TimeSpan.Zero && duracao < TimeSpan.FromSeconds(2)
                        ? TimeSpan.FromTicks(duracao.Ticks / 2)
                        : TimeSpan.FromSeconds(1);
                }
                catch { }
            };
            // A video that PararVideo has removed from _tocando is not restarted.
            video.MediaEnded += (_, _) =>
            {
                if (!_tocando.Contains(video)) return;
                video.Position = TimeSpan.Zero;
                video.Play();
            };
            video.MediaFailed += (_, e) => Log.Aviso("Prévia de animação falhou: " + caminho, e.ErrorException);

            var botao = new Button
            {
                Content = emUso ? "✓ Em uso" : "Usar esta",
                FontSize = 17,
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Cursor = Cursors.Hand
            };
            if (estiloBotao != null)
            {
                botao.Style = estiloBotao;
            }
            else
            {
                botao.Background = new SolidColorBrush(Color.FromRgb(41, 178, 160));
                botao.Foreground = Brushes.White;
                botao.BorderThickness = new Thickness(0);
            }
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            botao.Click += (_, _) =>
            {
                _escolhido = nome;
                DialogResult = true;
            };

            var moldura = new Border
            {
                Width = 200,
                Height = 356,
                Background = Brushes.Black,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(emUso ? 4 : 1),
                BorderBrush = emUso
                    ? new SolidColorBrush(Color.FromRgb(41, 178, 160))
                    : new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
                ClipToBounds = true,
                Child = video
            };

            var cartao = new StackPanel
            {
                Width = 200,
                Margin = new Thickness(12)
            };
            cartao.Children.Add(moldura);
            cartao.Children.Add(new TextBlock
            {
                Text = nome,
                Foreground = Brushes.White,
                FontSize = 15,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = nome,
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            cartao.Children.Add(botao);
            grade.Children.Add(cartao);

            // _itens keeps grid order, and that is the order in which AtualizarVisiveis counts
            // toward the cap.
            var item = new Item(cartao, video, caminho, emUso);
            _itens.Add(item);

            // Mouse events raised from stylus or touch are skipped, so touch goes through
            // TouchDown alone; a touched preview keeps playing until another card is played.
            moldura.MouseEnter += (_, e) => { if (e.StylusDevice == null) Tocar(item); };
            moldura.MouseLeave += (_, e) => { if (e.StylusDevice == null) Parar(item); };
            moldura.TouchDown += (_, _) => Tocar(item);
        }

        var dica = new TextBlock
        {
            Text = "Passe o mouse (ou toque) numa animação para ver ela se mexer.",
            Foreground = new SolidColorBrush(Color.FromRgb(191, 197, 247)),
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(28, 14, 28, 0)
        };

        _rolagem = new ScrollViewer
        {
            Content = grade,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Scrolling, loading and resizing all change which cards are in view.
        _rolagem.ScrollChanged += (_, _) => AtualizarVisiveis();

        var raiz = new DockPanel();
        DockPanel.SetDock(dica, Dock.Top);
        raiz.Children.Add(dica);
        raiz.Children.Add(_rolagem);
        Content = raiz;

        Loaded += (_, _) => AtualizarVisiveis();
        SizeChanged += (_, _) => AtualizarVisiveis();
        // Stops every preview and clears its source so the open media is released.
        Closed += (_, _) =>
        {
            _fechada = true;
            foreach (var item in _itens)
            {
                try { item.Video.Stop(); item.Video.Source = null; }
                catch { }
            }
            _tocando.Clear();
        };
    }

    /// <summary>
    /// Returns null when there are no files (after a message) or when the dialog closes without a
    /// choice; otherwise the chosen file name.
    /// </summary>
    public static string Escolher(Window dono, string titulo, IReadOnlyList<string> caminhos, string atual)
    {
        if (caminhos.Count == 0)
        {
            MessageBox.Show(dono, "Não há animações para escolher. Importe as animações primeiro.", titulo,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        var janela = new JanelaEscolherAnimacao(dono, titulo, caminhos, atual) { Owner = dono };
        // GetValueOrDefault treats a null result, such as closing from the title bar, as no
        // choice.
        if (!janela.ShowDialog().GetValueOrDefault()) return null;
        return janela._escolhido;
    }

    /// <summary>
    /// Cards out of view are unloaded. A visible card that is already open always counts toward the
    /// cap, and an empty one loads only while the count is below MaximoAbertos. For example, with
    /// 20 visible empty cards, the first 16 load and the last 4 wait until scrolling frees slots.
    /// </summary>
    private void AtualizarVisiveis()
    {
        if (_fechada) return;
        var abertos = 0;
        foreach (var item in _itens)
        {
            // O teto (MaximoAbertos) conta só o que está na vista. Os demais nem abrem.
            if (!EstaVisivel(item.Cartao))
            {
                // Descarregar also drops the video from _tocando, so a reload shows the still
                // frame again.
                if (item.Video.Source != null) Descarregar(item);
                continue;
            }

            if (item.Video.Source == null)
            {
                if (abertos >= MaximoAbertos) continue;
                Carregar(item);
            }

            abertos++;
            // A que está em uso tem que tocar, mesmo sem o mouse sobre ela.
            if (item.EmUso && !_tocando.Contains(item.Video)) TocarVideo(item.Video);
        }
    }

    /// <summary>
    /// Visible means the card overlaps the viewport with 60 px of slack on each side. For example,
    /// with a 500-tall viewport and a 412-tall card, a top of -400 passes (12 ≥ -60) and a top of
    /// 561 fails.
    /// </summary>
    private bool EstaVisivel(FrameworkElement cartao)
    {
        try
        {
            if (!cartao.IsVisible || _rolagem.ViewportHeight <= 0) return false;
            var topo = cartao.TransformToAncestor(_rolagem).Transform(new System.Windows.Point(0, 0)).Y;
            // Uma folga de cada lado, pra carregar um pouco antes de o cartão aparecer.
            return topo + cartao.ActualHeight >= -60 && topo <= _rolagem.ViewportHeight + 60;
        }
        catch
        {
            // Any exception, such as from TransformToAncestor, counts as not visible.
            return false;
        }
    }

    private static void Carregar(Item item)
    {
        try
        {
            // Uri(string) throws for a relative path, and that lands in the log below.
            item.Video.Source = new System.Uri(item.Caminho);
            // In Manual mode, Pause opens the media without running it, which raises MediaOpened
            // and its still-frame seek.
            item.Video.Pause();
        }
        catch (System.Exception ex)
        {
            Log.Aviso("Prévia de animação não abriu: " + item.Caminho, ex);
        }
    }

    private void Descarregar(Item item)
    {
        try { _tocando.Remove(item.Video); item.Video.Stop(); item.Video.Source = null; }
        catch { }
    }

    /// <summary>
    /// Pauses every other playing preview except the in-use one, so at most the hovered video and
    /// the in-use video run together.
    /// </summary>
    private void Tocar(Item item)
    {
        if (_fechada) return;
        foreach (var outro in _itens)
            if (!ReferenceEquals(outro, item) && !outro.EmUso && _tocando.Contains(outro.Video)) PararVideo(outro.Video);

        if (item.Video.Source == null) Carregar(item);
        TocarVideo(item.Video);
    }

    private void Parar(Item item)
    {
        // A que está como a em uso continua rodando até escolher outra.
        if (!item.EmUso) PararVideo(item.Video);
    }

    /// <summary>
    /// The video is added before Play, so a MediaOpened raised by this call sees it and skips the
    /// seek; it is removed again if Play throws.
    /// </summary>
    private void TocarVideo(MediaElement video)
    {
        try
        {
            _tocando.Add(video);
            video.Play();
        }
        catch (System.Exception ex)
        {
            _tocando.Remove(video);
            Log.Aviso("Prévia de animação não tocou.", ex);
        }
    }

    private void PararVideo(MediaElement video)
    {
        // Pause keeps the source loaded on its current frame; only Descarregar frees it.
        try { _tocando.Remove(video); video.Pause(); }
        catch { }
    }

    /// <summary>
    /// Records compare by value, which is why Tocar uses ReferenceEquals to skip the item itself.
    /// </summary>
    private sealed record Item(FrameworkElement Cartao, MediaElement Video, string Caminho, bool EmUso);
}
