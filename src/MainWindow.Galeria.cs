/*
 * Adds the photo gallery to the main window: a tilted stack of the three newest photos on the home
 * screen, and a full-screen grid of the event's photos that a guest or operator can browse.
 * Opening the gallery lists the folder's JPEGs, newest name first, into _arquivosGaleria. It then
 * adds tiles one page at a time as the user scrolls, and decodes each thumbnail on a worker thread
 * before attaching it on the UI thread. A debounced scroll check loads tiles near the viewport and
 * clears those far away. Selecting a tile enables a QR code backed by a stored or new share code,
 * and operator-only reprinting of the saved print sheet. IniciarGaleria must run first, because it
 * wires the buttons and creates the timers that the other methods restart.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SkiaSharp;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cabine.App.Camera;
using Cabine.App.Compartilhar;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.App.Operador;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Compartilhar;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using System.IO;
using System.Text.Json;
using Brush = System.Windows.Media.Brush;

namespace Cabine.App;

public partial class MainWindow
{
    /// <summary>Pilha das últimas fotos na tela inicial. Qualquer falha ao ler ou
    /// decodificar um arquivo esconde o botão: engolir o erro é melhor que
    /// derrubar a tela inicial.</summary>
    private void AtualizarPilhaGaleria()
    {
        try
        {
            var evento = Evento;
            // With no current event the folder is null, the list comes out empty and the gallery
            // button is hidden.
            var pasta = evento == null ? null : _contexto.Repositorio.PastaDigital(evento);
            // Names are sorted in descending ordinal order, so names that begin with a
            // yyyyMMdd_HHmmss stamp come out newest first and Take(3) keeps the three newest.
            var ultimas = pasta != null && Directory.Exists(pasta)
                ? Directory.EnumerateFiles(pasta, "*.jpg").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).Take(3).ToList()
                : [];

            // The stack is rebuilt from scratch each time, so repeated calls never pile up old
            // tiles.
            PilhaGaleria.Children.Clear();
            BotaoGaleria.Visibility = ultimas.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (ultimas.Count == 0) return;

            // Index 0, the newest photo, gets -3 degrees, and the older two lean 8 and -10 degrees
            // behind it.
            var angulos = new[] { -3.0, 8.0, -10.0 };
            for (var i = ultimas.Count - 1; i >= 0; i--)   // a mais nova por último fica por cima
            {
                // Decodificada já reduzida a 320 px de largura: basta para a pilha.
                var miniatura = new BitmapImage();
                miniatura.BeginInit();
                miniatura.CacheOption = BitmapCacheOption.OnLoad;
                miniatura.DecodePixelWidth = 320;
                miniatura.UriSource = new Uri(ultimas[i]);
                miniatura.EndInit();
                miniatura.Freeze();
                // A zero pixel height falls back to 0.75 so the division below never divides by
                // zero.
                var proporcao = miniatura.PixelHeight > 0 ? (double)miniatura.PixelWidth / miniatura.PixelHeight : 0.75;
                // Width is capped at 170 and height at 190. A 3:2 landscape gives 170/1.5 ≈ 113
                // high by 170 wide. A 2:3 portrait would need 255 high, so it is capped at 190
                // high by about 127 wide.
                var altura = Math.Min(190, 170 / proporcao);

                PilhaGaleria.Children.Add(new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    Padding = new Thickness(6),
                    CornerRadius = new CornerRadius(3),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(angulos[i]),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 14, ShadowDepth = 4, Direction = 270, Opacity = 0.45
                    },
                    Child = new System.Windows.Controls.Image
                    {
                        Source = miniatura, Width = altura * proporcao, Height = altura,
                        Stretch = System.Windows.Media.Stretch.UniformToFill
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível montar as últimas fotos da tela inicial.", ex);
            // Any failure hides the button, even if some tiles were already added before the
            // error.
            BotaoGaleria.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Liga as ações da galeria.
    /// </summary>
    private void IniciarGaleria()
    {
        BtnFecharGaleria.Click += (_, _) => FecharGaleria();
        BtnReimprimir.Click += (_, _) => Reimprimir();
        BtnQrGaleria.Click += (_, _) => AbrirQrGaleria();
        BtnFecharQrGaleria.Click += (_, _) => FecharQrGaleria();
        // Handled stops this tap from also reaching the panels underneath.
        PainelQrGaleria.MouseLeftButtonUp += (_, e) => { e.Handled = true; FecharQrGaleria(); };   // fecha o QR com toque em qualquer lugar
        // The QR overlay closes by itself 30 seconds after it is shown. AbrirQrGaleria restarts
        // this timer each time.
        _timerQrGaleria = new DispatcherTimer(TimeSpan.FromSeconds(30), System.Windows.Threading.DispatcherPriority.Background, (_, _) => FecharQrGaleria(), Dispatcher);

        // FecharGaleria returns early when the gallery is not showing, so a tick from this timer
        // outside the gallery does nothing.
        _timerGaleria = new DispatcherTimer(GaleriaFechaSozinha, System.Windows.Threading.DispatcherPriority.Background, (_, _) => FecharGaleria(), Dispatcher);
        // Qualquer toque na galeria reinicia o prazo; assim com fotos na tela o
        // posto não volta para o Live View no meio da escolha.
        PainelGaleria.PreviewMouseDown += (_, _) => ReiniciarTempoGaleria();
        PainelGaleria.PreviewTouchDown += (_, _) => ReiniciarTempoGaleria();
        // This timer acts as a one-shot debounce. Every scroll event stops and restarts it, so it
        // fires only once scrolling has been idle for 250 ms, and the handler stops it again
        // before checking the tiles.
        _timerMiniaturasGaleria = new DispatcherTimer(TimeSpan.FromMilliseconds(250), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => { _timerMiniaturasGaleria.Stop(); AtualizarMiniaturasPerto(); }, Dispatcher);
        RolagemGaleria.ScrollChanged += (_, e) =>
        {
            ReiniciarTempoGaleria();
            // A new page is appended once the bottom of the viewport is within 800 px of the end
            // of the content, and only while some files are still not shown.
            if (e.VerticalOffset + e.ViewportHeight > e.ExtentHeight - 800 && _mostradasGaleria < _arquivosGaleria.Count)
                MostrarMaisGaleria();   // carregamento em lote conforme rola
            _timerMiniaturasGaleria?.Stop();
            _timerMiniaturasGaleria?.Start();   // confere as miniaturas perto da tela quando a rolagem para
        };
        // Runs once the gallery handlers and timers are wired.
        IniciarContador();
    }

    /// <summary>
    /// The open state is read from the panel's visibility and never stored separately, so showing
    /// another panel also counts as closing the gallery here.
    /// </summary>
    private bool GaleriaAberta => PainelGaleria.Visibility == Visibility.Visible;

    /// <summary>
    /// Returns the same brush it freezes, so a brush can be created and frozen in one expression. A
    /// frozen brush can no longer be changed.
    /// </summary>
    private static Brush Congelar(Brush pincel)
    {
        pincel.Freeze();
        return pincel;
    }

    private void ReiniciarTempoGaleria()
    {
        // The inactivity deadline is only restarted while the gallery is showing, so stray input
        // elsewhere never arms the close timer.
        if (!GaleriaAberta) return;
        // Stopping and then starting a DispatcherTimer makes the full interval count again from
        // now.
        _timerGaleria?.Stop();
        _timerGaleria?.Start();
    }

    /// <summary>
    /// Mostra a dica da galeria por 3,5 s.
    /// </summary>
    private async Task MostrarDicaGaleriaAsync()
    {
        // The earlier delay is cancelled, and its task returns without hiding the hint, so only
        // the newest call decides when the hint disappears.
        _dicaGaleria?.Cancel();   // a dica nova reinicia os 3,5 s em vez de piscar a anterior fora de hora
        var cancelamento = _dicaGaleria = new CancellationTokenSource();
        DicaGaleria.Visibility = Visibility.Visible;
        try
        {
            await Task.Delay(3500, cancelamento.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait leaves the hint visible for the newer call to hide.
            return;
        }
        DicaGaleria.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Abre a galeria de fotos do evento, da mais nova para a mais antiga, com a
    /// imagem digital em miniatura e a data e hora da foto. Serve para o cliente
    /// escolher a que quer levar.
    /// </summary>
    internal async Task AbrirGaleriaAsync(bool doOperador = false)
    {
        // Opening is refused during a capture session, while the operator screen is open, while
        // the booth is locked, or when the gallery is already up.
        if (_sessaoEmAndamento || _operadorAberto || Bloqueado) return;
        if (GaleriaAberta) return;
        var evento = Evento;
        if (evento == null) return;
        // When a PIN is configured, only someone who types it can open the gallery, and that
        // person is treated as the operator, which unlocks reprinting.
        if (!string.IsNullOrEmpty(Config.Pin))
        {
            if (!JanelaPin.Confirmar(this, Config.Pin)) return;
            doOperador = true;
        }
        _galeriaDoOperador = doOperador;

        try
        {
            // The live view is turned off before the gallery covers the screen. Returning to the
            // home screen through FecharGaleria is where the normal flow resumes.
            Camera.DesligarLiveView();
            CamadaLiveView.Visibility = Visibility.Collapsed;
            TxtGaleriaTitulo.Text = "Galeria · " + evento.Nome;
            // Tiles, items and the selection from any earlier opening are cleared before the new
            // listing arrives.
            ListaGaleria.Children.Clear();
            _itensGaleria.Clear();
            SelecionarNaGaleria(null);
            MostrarSomente(PainelGaleria);
            Cursor = System.Windows.Input.Cursors.Arrow;
            ReiniciarTempoGaleria();
            RolagemGaleria.ScrollToVerticalOffset(0);
            Log.Info("Galeria aberta.");

            // A listagem da pasta e a leitura das proporções saem da thread da
            // interface para o clique não travar.
            var pastaDigital = _contexto.Repositorio.PastaDigital(evento);
            // The same newest-name-first order as the home-screen stack, but without a limit.
            _arquivosGaleria = await Task.Run(() => Directory.Exists(pastaDigital)
                ? Directory.EnumerateFiles(pastaDigital, "*.jpg").OrderByDescending(Path.GetFileName, StringComparer.Ordinal).ToList()
                : []);

            // A proporção mais estreita entre as fotos define o formato das células da grade.
            var arquivos = _arquivosGaleria;
            // The list is copied to a local first, so the worker thread reads a fixed list even if
            // the field is reassigned later.
            _proporcaoFotosGaleria = await Task.Run(() => ProporcaoMaisEstreita(arquivos));

            // The page counter resets before the first page, so MostrarMaisGaleria starts again
            // from the first file.
            _mostradasGaleria = 0;
            TxtGaleriaVazia.Visibility = _arquivosGaleria.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            MostrarMaisGaleria();
        }
        catch (Exception ex)
        {
            Log.Erro("Falha ao abrir a galeria.", ex);
            // FecharGaleria only tears down when the panel is already showing. A failure before
            // MostrarSomente therefore only stops the timer.
            FecharGaleria();
        }
    }

    private void FecharGaleria()
    {
        // The timer is stopped before the open check, so a stale timer is silenced even when the
        // gallery is already closed.
        _timerGaleria?.Stop();
        if (!GaleriaAberta) return;
        // Closing also hides the QR overlay and drops the selection, and clearing _itensGaleria
        // makes pending thumbnail loads discard their results.
        FecharQrGaleria();
        ListaGaleria.Children.Clear();
        _itensGaleria.Clear();
        _selecionadaGaleria = null;
        Log.Info("Galeria fechada.");
        MostrarInicio();
    }

    /// <summary>Uma página a cada rolagem até o fundo: abrir com todas as imagens na
    /// lista trava a galeria com centenas de fotos.</summary>
    private void MostrarMaisGaleria()
    {
        // Takes the next FotosPorPagina files after those already shown. At the end of the list
        // the page is empty and nothing is added.
        var pagina = _arquivosGaleria.Skip(_mostradasGaleria).Take(FotosPorPagina).ToList();
        _mostradasGaleria += pagina.Count;
        foreach (var arquivo in pagina) ListaGaleria.Children.Add(CriarMiniatura(arquivo));
    }

    /// <summary>
    /// Largura da imagem e da coluna de cada miniatura: quantas colunas da altura-alvo
    /// cabem na área da grade, contando a folga de borda, padding e margem de cada uma.
    /// </summary>
    private (double tamanho, double coluna) MedidaMiniatura()
    {
        // folga works out to 2 × (3 + 4) + 10 = 24 px of border, padding and margin around each
        // image.
        const int DoPlaceholderAteBorda = 3, DaImagemAteBorda = 4;
        var folga = 2 * (DoPlaceholderAteBorda + DaImagemAteBorda) + 10;
        var larguraAcoes = AcoesGaleria.Width + AcoesGaleria.Margin.Left + AcoesGaleria.Margin.Right;
        // Available width is the screen minus the actions column, the scroller margins and 4 px,
        // and it never drops below 300. For example, 1920 − 320 − 40 − 4 = 1556.
        var largura = Math.Max(300, Tela.Width - larguraAcoes - RolagemGaleria.Margin.Left - RolagemGaleria.Margin.Right - 4);
        // A 1080-high screen gives a target of 1080 / 4.6 ≈ 235, which stays inside the 170 to 300
        // range and is raised by 1.4 only for cells wider than tall.
        var alturaAlvo = Math.Clamp(Tela.Height / 4.6, 170, 300) * (ProporcaoCelulaGaleria() > 1 ? 1.4 : 1);   // foto deitada pede célula um pouco mais alta
        // Column count is 1556 / (235 + 24 + 16) ≈ 5.66, which rounds down to 5, with at least 2
        // columns.
        var coluna = Math.Max(2, (int)Math.Floor(largura / (alturaAlvo + folga + 16)));
        // Each tile gets floor(1556 / 5 − 16) = 295 px, and the image inside gets 295 − 24 = 271,
        // with a floor of 100.
        var colunaPlaca = Math.Floor(largura / coluna - 16);
        return (Math.Max(100, colunaPlaca - folga), colunaPlaca);
    }

    /// <summary>Proporção largura/altura da célula de cada miniatura: a das fotos
    /// (ou, sem elas, a mais estreita das artes do evento), entre 1 e 3.</summary>
    private double ProporcaoCelulaGaleria()
    {
        // Prefers the narrowest photo ratio. When no photo could be read, it uses the narrowest
        // ratio among the event's arts that have both sizes set, and falls back to 1 with no event
        // or no such art.
        var proporcao = _proporcaoFotosGaleria
            ?? Evento?.Artes.Where(a => a.LarguraArte > 0 && a.AlturaArte > 0)
                        .Select(a => (double)a.LarguraArte / a.AlturaArte).DefaultIfEmpty(1).Min() ?? 1;
        // Portrait and square ratios become 1, so cells are at least square. Wide ones are kept up
        // to 3: 1.5 stays 1.5, and 4 becomes 3.
        return proporcao > 1 ? Math.Min(3, proporcao) : 1;
    }

    /// <summary>A proporção mais estreita entre as fotos, lida no cabeçalho de cada
    /// uma, pulando arquivos quando há muitos. Null quando a pasta não tem foto legível.</summary>
    private static double? ProporcaoMaisEstreita(IReadOnlyList<string> arquivos)
    {
        // An empty folder yields null, which makes ProporcaoCelulaGaleria fall back to the arts.
        if (arquivos.Count == 0) return null;
        double? menor = null;
        // The step grows with the file count. With 600 files the step is 4 and 150 headers are
        // read. Below 300 files the step is 1 and every file is read.
        var passo = Math.Max(1, arquivos.Count / 150);   // no máximo cerca de 150 cabeçalhos lidos por abertura
        for (var n = 0; n < arquivos.Count; n += passo)
        {
            try
            {
                // Só o cabeçalho: SKCodec lê altura e largura sem decodificar os pixels.
                using var codec = SKCodec.Create(arquivos[n]);
                // Files the codec cannot open, or that report no size, are skipped without
                // affecting the minimum.
                if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0) continue;
                var proporcao = (double)codec.Info.Width / codec.Info.Height;
                // Keeps the smallest width/height ratio seen, meaning the tallest-looking photo,
                // so every photo fits its cell.
                menor = menor == null ? proporcao : Math.Min(menor.Value, proporcao);
            }
            catch { /* ignora arquivo ilegível */ }
        }
        // Stays null when no sampled file was readable.
        return menor;
    }

    /// <summary>Cria a moldura de uma sessão, com a imagem digital inteira e a data e
    /// hora da foto. A borda é verde; ao tocar, vira branca e libera as ações.</summary>
    private Border CriarMiniatura(string arquivo)
    {
        // The file name without its extension is the session name. The QR code lookup and the
        // reprint use it as the key.
        var sessao = Path.GetFileNameWithoutExtension(arquivo);
        var (tamanho, coluna) = MedidaMiniatura();

        // The image height follows the cell ratio, so with a ratio of 1.5 a 271-px-wide image is
        // round(271 / 1.5) = 181 high. Uniform stretch keeps every photo whole inside that box.
        var imagem = new System.Windows.Controls.Image
        {
            Width = tamanho, Height = Math.Round(tamanho / ProporcaoCelulaGaleria()),
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        RenderOptions.SetBitmapScalingMode(imagem, System.Windows.Media.BitmapScalingMode.HighQuality);
        // A name whose first 15 characters parse as yyyyMMdd_HHmmss shows day/month on one line
        // and hour:minute below it. Any other name is shown as it is.
        var carimbo = sessao.Length >= 15 && DateTime.TryParseExact(sessao[..15], "yyyyMMdd_HHmmss",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var quando)
            ? quando.ToString("dd/MM", System.Globalization.CultureInfo.InvariantCulture) + "\n" + quando.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : sessao;
        var conteudo = new StackPanel
        {
            Children =
            {
                imagem,
                new TextBlock
                {
                    Text = carimbo,
                    FontSize = 22, LineHeight = 26, TextAlignment = System.Windows.TextAlignment.Center,
                    Foreground = (Brush)FindResource("TextoSecundario"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
                }
            }
        };
        // The unselected look is a 3 px green border with 9 px padding at 0.9 opacity.
        // SelecionarNaGaleria restores exactly these values when it deselects a tile.
        var moldura = new Border
        {
            Child = conteudo,
            Width = coluna,
            BorderBrush = VerdeGaleria,
            BorderThickness = new Thickness(EspessuraGaleria),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(9),
            Background = FundoMiniatura,
            Margin = new Thickness(8),
            Opacity = 0.9, Cursor = System.Windows.Input.Cursors.Hand
        };
        // The decode box is 1.6 times the shown image size. Proporcao starts at 0, meaning
        // unknown, until the thumbnail has been decoded.
        var item = new ItemGaleria(sessao, arquivo, moldura, imagem, tamanho * 1.6, imagem.Height * 1.6) { Proporcao = 0 };
        _itensGaleria.Add(item);
        // Handled keeps the tap from bubbling further once it has selected the tile.
        moldura.MouseLeftButtonUp += (_, e) => { e.Handled = true; SelecionarNaGaleria(item); };
        // The first load starts as soon as the tile is created, even before it is laid out or
        // scrolled into view.
        CarregarMiniatura(item);
        return moldura;
    }

    /// <summary>Decodifica a miniatura fora da thread da interface, já reduzida ao
    /// tamanho da caixa, e só a põe na grade se a galeria ainda está aberta.</summary>
    private void CarregarMiniatura(ItemGaleria item)
    {
        // The two flags keep a tile from being decoded twice, whether it is already showing or
        // still in flight.
        if (item.Carregada || item.Carregando) return;
        item.Carregando = true;
        Task.Run<BitmapSource>(() =>
        {
            // The box width, at least 1, is the fallback when the header cannot be read.
            var largura = (int)Math.Max(1, item.LarguraCaixa);
            try
            {
                // Só o cabeçalho, para decodificar na largura que cabe na caixa.
                using var codec = SKCodec.Create(item.Digital);
                if (codec != null && codec.Info.Width > 0 && codec.Info.Height > 0)
                {
                    // Scales to fit the box without upscaling. A 4000×3000 photo in a 433.6×433.6
                    // box gives a scale of min(0.108, 0.145) ≈ 0.108, which means about 434 px,
                    // clamped to 433.6 and truncated to 433. A 200-px photo keeps 200.
                    var escala = Math.Min(item.LarguraCaixa / codec.Info.Width, item.AlturaCaixa / codec.Info.Height);
                    largura = (int)Math.Clamp(Math.Round(codec.Info.Width * Math.Min(1, escala)), 1, Math.Max(1, item.LarguraCaixa));
                }
            }
            catch { /* decodifica na largura da caixa */ }
            return Decodificador.AbrirArquivo(item.Digital, largura);
        }).ContinueWith(t =>
        {
            // The flag is cleared even on failure, so a later scroll check can retry the tile.
            item.Carregando = false;
            // A faulted or cancelled decode leaves the tile blank and unmarked as loaded.
            if (!t.IsCompletedSuccessfully) return;
            var imagem = t.Result;
            // A galeria pode ter sido fechada no meio da leitura.
            if (imagem != null && GaleriaAberta && _itensGaleria.Contains(item))
            {
                item.Imagem.Source = imagem;
                item.Carregada = true;
                // The ratio is recorded only once, from the first successful decode. Reimprimir
                // uses it to detect the format.
                if (item.Proporcao <= 0)
                    item.Proporcao = (double)imagem.PixelWidth / Math.Max(1, imagem.PixelHeight);
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>Carrega as miniaturas perto da área visível e descarrega as que ficaram
    /// longe, para a memória não crescer com centenas de fotos.</summary>
    private void AtualizarMiniaturasPerto()
    {
        // Runs from the debounce timer, so any failure here is logged and never reaches the
        // dispatcher.
        try
        {
            var alturaVisivel = RolagemGaleria.ViewportHeight;
            // A zero viewport height, as before the first layout, skips the pass.
            if (!GaleriaAberta || alturaVisivel <= 0) return;
            foreach (var item in _itensGaleria)
            {
                // Tiles not yet laid out have zero height and are left alone.
                if (item.Moldura.ActualHeight <= 0) continue;
                double topo;
                try
                {
                    topo = item.Moldura.TranslatePoint(new System.Windows.Point(0, 0), RolagemGaleria).Y;
                }
                catch (InvalidOperationException)
                {
                    // TranslatePoint throws when the tile is not connected to the scroller. Such
                    // tiles are skipped.
                    continue;
                }
                // The keep window runs from two viewports above to three below. With a 900 px
                // viewport, a tile is loaded if its bottom is below −1800 and its top above 2700.
                if (topo + item.Moldura.ActualHeight > -2 * alturaVisivel && topo < 3 * alturaVisivel)
                {
                    CarregarMiniatura(item);
                }
                else if (item.Carregada && item != _selecionadaGaleria)
                {
                    // Clearing Source lets the decoded bitmap be released. The tile reloads when
                    // it comes back into the window.
                    item.Imagem.Source = null;
                    item.Carregada = false;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Galeria: falha ao conferir as miniaturas da rolagem.", ex);
        }
    }

    private void SelecionarNaGaleria(ItemGaleria item)
    {
        // The previous tile gets its unselected look back. Passing null just clears the selection
        // and hides the actions.
        if (_selecionadaGaleria != null)
        {
            _selecionadaGaleria.Moldura.BorderThickness = new Thickness(EspessuraGaleria);
            _selecionadaGaleria.Moldura.Padding = new Thickness(9);
            _selecionadaGaleria.Moldura.BorderBrush = VerdeGaleria;
            _selecionadaGaleria.Moldura.Opacity = 0.9;
        }
        _selecionadaGaleria = item;
        AcoesGaleria.Visibility = item == null ? Visibility.Hidden : Visibility.Visible;
        // Any message left from an earlier QR code or reprint is cleared when the selection
        // changes.
        TxtGaleriaSelecao.Text = "";
        if (item == null) return;

        // 7 + 5 equals the unselected 3 + 9, so the thicker white border does not move or resize
        // the photo.
        item.Moldura.BorderThickness = new Thickness(7);
        item.Moldura.Padding = new Thickness(5);
        item.Moldura.BorderBrush = System.Windows.Media.Brushes.White;
        item.Moldura.Opacity = 1;
        // Only an explicit false hides the button. With no event, or with the setting unset, the
        // QR code stays available.
        BtnQrGaleria.Visibility = Evento?.Config.QrLigado == false ? Visibility.Collapsed : Visibility.Visible;
        // Reprinting needs operator mode and print delivery not explicitly turned off.
        BtnReimprimir.Visibility = _galeriaDoOperador && Evento?.Config.EntregaImpressa != false
            ? Visibility.Visible
            : Visibility.Collapsed;
        // With neither action available, the actions column is hidden even though a tile is
        // selected.
        if (BtnReimprimir.Visibility != Visibility.Visible && BtnQrGaleria.Visibility != Visibility.Visible)
            AcoesGaleria.Visibility = Visibility.Hidden;
    }

    private void AbrirQrGaleria()
    {
        var escolhida = _selecionadaGaleria;
        var evento = Evento;
        if (escolhida == null || evento == null) return;

        // A session with no stored code gets a new one, registered as a pending send of its
        // digital file.
        var (codigo, enviado) = CodigoDaSessao(escolhida.Sessao);
        if (codigo == null)
        {
            codigo = _contexto.Nuvem.NovoCodigoSessao();
            RegistrarEnvioPendente(evento, escolhida.Sessao, codigo, escolhida.Digital);
        }
        else if (enviado && !_contexto.Nuvem.Ativa)
        {
            RegistrarEnvioPendente(evento, escolhida.Sessao, codigo, escolhida.Digital);
        }

        // The cloud address is used when the cloud is active. Otherwise the local photo server's
        // address is used, and it is null when there is no server.
        var endereco = _contexto.Nuvem.Ativa
            ? CodigoSessao.Endereco(_contexto.Nuvem.Endereco, codigo)
            : _contexto.ServidorFotos?.Endereco(codigo);
        if (endereco == null)
        {
            // Without an address no QR code is shown, and the message asks for the network to be
            // turned on.
            TxtGaleriaSelecao.Text = "Sem rede: ligue o Wi-Fi ou o roteador do equipamento para usar o QR code.";
            return;
        }
        ImgQrGaleria.Source = Decodificador.Abrir(GeradorQr.Png(endereco, 20), 0);
        PainelQrGaleria.Visibility = Visibility.Visible;
        // Each opening restarts the 30-second auto-close and also the gallery's inactivity
        // deadline.
        _timerQrGaleria?.Stop();
        _timerQrGaleria?.Start();
        ReiniciarTempoGaleria();
        Log.Info($"Galeria: QR da sessão {escolhida.Sessao} ({endereco}).");
    }

    private void FecharQrGaleria()
    {
        _timerQrGaleria?.Stop();
        PainelQrGaleria.Visibility = Visibility.Collapsed;
    }

    /// <summary>Código de compartilhamento já gravado para a sessão, procurado nos
    /// envios pendentes e depois nos enviados; diz também se veio dos enviados.</summary>
    private (string codigo, bool enviado) CodigoDaSessao(string sessao)
    {
        var evento = Evento;
        if (evento == null) return (null, false);
        // Looks in Envios/Pendentes first and then in Envios/Enviados, both under the event
        // folder, reading Codigo from <session>.json. The flag says which folder the code came
        // from.
        foreach (var (pasta, enviado) in new[] { ("Pendentes", false), ("Enviados", true) })
        {
            try
            {
                var caminho = Path.Combine(_contexto.Repositorio.Pasta(evento), "Envios", pasta, sessao + ".json");
                if (!File.Exists(caminho)) continue;
                using var documento = JsonDocument.Parse(File.ReadAllText(caminho));
                if (documento.RootElement.TryGetProperty("Codigo", out var valor))
                {
                    var codigo = valor.GetString();
                    // An empty or missing Codigo does not count, and the search moves on to the
                    // next folder.
                    if (!string.IsNullOrEmpty(codigo)) return (codigo, enviado);
                }
            }
            catch (Exception ex)
            {
                // An unreadable or malformed record is logged, and the next folder is still tried.
                Log.Aviso($"Não foi possível ler o QR da sessão {sessao} ({pasta}).", ex);
            }
        }
        // No usable code in either folder means the caller creates a new one.
        return (null, false);
    }

    private void Reimprimir()
    {
        // A reimpressão fica restrita ao operador.
        var evento = Evento;
        var escolhida = _selecionadaGaleria;
        // The operator check is repeated here even though the button is hidden outside operator
        // mode.
        if (evento == null || escolhida == null || !_galeriaDoOperador)
            return;
        try
        {
            var caminho = Path.Combine(_contexto.Repositorio.PastaImpressoes(evento),
                Cabine.Core.Eventos.NomesArquivo.Impressao(escolhida.Sessao));
            // Only the saved print sheet is reprinted. No sheet is rebuilt from the digital photo,
            // so a missing file stops here.
            if (!File.Exists(caminho))
            {
                TxtGaleriaSelecao.Text = "A folha de impressão desta foto não foi encontrada.";
                Log.Aviso("Reimpressão: folha não encontrada (" + caminho + ").");
                return;
            }
            // Formato gravado na sessão; na falta dele, o detectado pela proporção da
            // foto e, por último, o das artes do evento quando todas têm o mesmo.
            Cabine.Core.Layout.FormatoArte formato;
            var formatoSalvo = FormatoDoArquivo(escolhida.Digital);
            // The thumbnail ratio is passed as integer width over a height of 1000, so 1.5 becomes
            // 1500 × 1000. A tile whose thumbnail was never decoded still has a ratio of 0, so
            // this step is skipped.
            var detectado = formatoSalvo ?? (escolhida.Proporcao > 0
                ? Cabine.Core.Layout.Formatos.Detectar((int)(escolhida.Proporcao * 1000), 1000, 0.08)
                : null) ?? DetectarPelaArte(evento);
            // When no format can be found nothing is queued, rather than printing in a wrong
            // format.
            if (detectado == null)
            {
                TxtGaleriaSelecao.Text = "Não foi possível identificar o formato desta foto.";
                Log.Aviso("Reimpressão: formato da sessão " + escolhida.Sessao +
                          " não identificado; nada foi impresso.");
                return;
            }
            formato = detectado.Value;
            // Exactly one copy is queued, labelled with the session name.
            _contexto.Impressao.Enfileirar(new TrabalhoImpressao(File.ReadAllBytes(caminho), formato,
                1, "Reimpressão " + escolhida.Sessao));
            // The print count, saved state and paper count change only after the job is queued, so
            // a throwing Enfileirar leaves them untouched.
            _contexto.Estado.ContarImpressoes(1);
            _contexto.SalvarEstado();
            ContarPapel(1);
            Log.Info($"Reimpressão: sessão {escolhida.Sessao}, 1 cópia, {Cabine.Core.Layout.Formatos.Nome(formato)}.");
            // The message reflects the printer's last reported status: sent when it was Ok,
            // otherwise waiting in the queue.
            TxtGaleriaSelecao.Text = _contexto.Impressao.UltimoStatus.Ok
                ? "Enviado para a impressora!"
                : "Na fila: sai assim que a impressora estiver pronta.";
        }
        catch (Exception ex)
        {
            Log.Erro("Falha na reimpressão.", ex);
            TxtGaleriaSelecao.Text = "Não foi possível imprimir.";
        }
    }

    /// <summary>Formato das artes ativas do evento, quando todas têm o mesmo.</summary>
    private static Cabine.Core.Layout.FormatoArte? DetectarPelaArte(Evento evento)
    {
        // Only active arts are considered. No active arts, or more than one distinct format, gives
        // null.
        var formatos = evento.ArtesAtivas.Select(a => a.Formato).Distinct().ToList();
        return formatos.Count == 1 ? formatos[0] : null;
    }
}
