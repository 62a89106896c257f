/*
 * Runs the capture and review steps of a kiosk session and builds the template preview cards. For
 * one pose, FotografarComRepeticaoAsync sets up the screen and picks a countdown: a random
 * animation, a random countdown video, or the numeric ring. The countdown hands back the camera
 * task while it may still be running, so a post-shot animation can play while the camera finishes.
 * Both countdowns start the camera AntecipacaoMs early and use the same button-or-automatic
 * trigger rule. RevisarAsync then shows the shot with a shrinking bar and waits for a retake,
 * continue, timeout or cancellation. It publishes its pending answer in _respostaRevisao and
 * always detaches its handlers on exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Cabine.App.Camera;
using Cabine.App.Infra;

namespace Cabine.App;

/// <summary>
/// Captura das poses (contagem, disparo e tentativas) e revisão de cada foto.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Gera a pré-visualização de um modelo na tela de escolha.</summary>
    private static BitmapSource? GerarPrevia(string caminhoArte, Cabine.Core.Eventos.ArteEvento arte, Cabine.Core.Layout.TipoExemplo tipo, string? pastaFotos, Cabine.Core.Layout.FiltroFoto filtro)
    {
        // Every failure while opening, laying out or encoding is logged and turned into null, so a
        // broken template loses only its preview and the choice screen still loads.
        try
        {
            // The using declaration disposes the decoded art when the method leaves, including the
            // early null return below.
            using var artePronta = Cabine.Core.Layout.Imagens.AbrirArquivo(caminhoArte);
            // A null from AbrirArquivo means the art could not be opened, so no preview is drawn.
            if (artePronta == null)
            {
                return null;
            }

            // LerFotosExemplo may return null for a blank or missing folder, and that null is
            // passed straight into the preview builder.
            using var folha = Cabine.Core.Layout.PreviaModelo.Gerar(
                artePronta, arte.CalcularLayout(), tipo, LerFotosExemplo(pastaFotos), arte.Ajuste, filtro);
            // The finished sheet is re-encoded as JPEG and decoded back into a BitmapSource that a
            // WPF Image can show, and the sheet itself is disposed on return.
            return Decodificador.Abrir(Cabine.Core.Layout.Imagens.ParaJpeg(folha, 90, 300), 0);
        }
        catch (Exception erro)
        {
            // The template name goes into the warning so the failing art can be found in the log.
            Cabine.Core.Infra.Log.Aviso($"Não foi possível preparar a prévia do modelo {arte.Nome}.", erro);
            return null;
        }
    }

    /// <summary>As seis primeiras imagens (jpg ou png) da pasta de fotos de exemplo, em ordem de nome.</summary>
    private static List<byte[]>? LerFotosExemplo(string? pasta)
    {
        try
        {
            // A blank or missing folder gives null rather than an empty list, so callers get "no
            // sample photos".
            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
            {
                return null;
            }

            // The extension is lowercased before the test, so for files b.png, a.JPG and c.txt the
            // result is a.JPG then b.png, and c.txt is dropped. Take(6) runs before Select, so at
            // most six files are ever read.
            return Directory.EnumerateFiles(pasta)
                .Where(static a =>
                {
                    var extensao = Path.GetExtension(a).ToLowerInvariant();
                    return extensao is ".jpg" or ".jpeg" or ".png";
                })
                .OrderBy(static a => a)
                .Take(6)
                .Select(File.ReadAllBytes)
                .ToList();
        }
        catch (Exception erro)
        {
            // An I/O error on any single file discards the whole list, not just that file.
            Cabine.Core.Infra.Log.Aviso("Não foi possível ler a pasta de fotos de exemplo.", erro);
            return null;
        }
    }

    /// <summary>Uma prévia do modelo num cartão, com o formato e o número de fotos logo abaixo.</summary>
    private FrameworkElement CartaoModelo(System.Windows.Controls.Image imagem, Cabine.Core.Eventos.ArteEvento arte, double larguraMaxima = double.PositiveInfinity)
    {
        // FindResource throws if the MolduraLayout style is missing from the resources.
        var cartao = new Border
        {
            Child = imagem,
            Style = (Style)FindResource("MolduraLayout"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // For example, 1 gives "1 foto" and 3 gives "3 fotos", and the label is uppercased below.
        var etiqueta = $"{(arte.FotosPorSessao == 1 ? "1 foto" : $"{arte.FotosPorSessao} fotos")}";
        var legenda = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 26, 0, 0),
            Children =
            {
                new System.Windows.Shapes.Path
                {
                    // The star icon and its colour come from window resources and sit 12 px left
                    // of the caption.
                    Data = (Geometry)FindResource("Estrela"),
                    Fill = (Brush)FindResource("Destaque"),
                    Width = 22, Height = 22,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 12, 0)
                },
                new TextBlock
                {
                    Text = $"{Cabine.Core.Layout.Formatos.Nome(arte.Formato).ToUpperInvariant()}  ·  {etiqueta.ToUpperInvariant()}",
                    Foreground = (Brush)FindResource("TextoTelaSecundario"),
                    FontSize = 26, FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            }
        };
        // The caption sits in a DownOnly Viewbox, so a long format name shrinks to fit and never
        // grows. MaxWidth never drops below 120: a width of 80 becomes 120, and the default
        // infinity leaves the caption unbounded.
        return new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Children =
            {
                cartao,
                new Viewbox
                {
                    Child = legenda,
                    Stretch = Stretch.Uniform,
                    StretchDirection = StretchDirection.DownOnly,
                    MaxWidth = Math.Max(120, larguraMaxima),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                }
            }
        };
    }

    /// <summary>Um ControlTemplate mínimo para botões: só o conteúdo.</summary>
    private static ControlTemplate CriarTemplateSimples()
    {
        // With only a ContentPresenter in the visual tree, the button loses its default chrome and
        // draws nothing but its content.
        return new ControlTemplate(typeof(Button))
        {
            VisualTree = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter))
        };
    }

    /// <summary>
    /// Captura uma pose com até três tentativas; na primeira, a contagem pode ser
    /// uma animação sorteada ou um vídeo de contagem. Devolve null se desistir.
    /// </summary>
    private async Task<byte[]?> FotografarComRepeticaoAsync(Cabine.Core.Eventos.Evento evento, Cabine.Core.Eventos.ConfigEvento config, Cabine.Core.Layout.LayoutFolha layout, int numero, int total, CancellationToken cancelamento)
    {
        // Até TentativasPorFoto tentativas; se falharem, segue sem a foto.
        // Only FalhaCameraException moves on to the next attempt. Cancellation and every other
        // exception leave the method at once.
        for (var tentativa = 1; tentativa <= TentativasPorFoto; tentativa++)
        {
            // Cancellation is checked again before each attempt starts.
            cancelamento.ThrowIfCancellationRequested();

            // Only the first attempt may draw a pre-shot animation. Retries always use the plain
            // countdown.
            var animacao = tentativa == 1 ? SortearAnimacao(Animacoes.LetraAntesDaFoto, false) : null;
            AjustarMolduraLiveView(layout.ProporcaoFoto(numero));
            // While an animation plays, the live view and the photo label are hidden so the
            // animation has the whole screen.
            CamadaLiveView.Visibility = animacao == null ? Visibility.Visible : Visibility.Collapsed;
            // The label is left blank for single-photo sessions.
            TxtFotoDeTotal.Text = total > 1 ? config.Textos.FotoDeTotalFormatado(numero, total) : "";
            EtiquetaFoto.Visibility = animacao == null ? Visibility.Visible : Visibility.Collapsed;
            // Thumbnails appear only when no animation is playing, the event enables them and the
            // session has more than one photo.
            MiniaturasCaptura.Visibility = animacao == null && config.MostrarMiniaturas && total > 1 ? Visibility.Visible : Visibility.Collapsed;
            // The cancel button is hidden when the event asks for it or while an animation plays.
            BtnCancelarCaptura.Visibility = config.OcultarBotaoCancelar || animacao != null ? Visibility.Collapsed : Visibility.Visible;
            // A field records whether this pose used an animation, for use outside this method.
            _ultimaPoseComAnimacao = animacao != null;

            // The pose is drawn inside the art only when there is no animation and LiveViewNaArte
            // is on. Otherwise the live art is switched off.
            if (animacao == null && config.LiveViewNaArte)
            {
                MostrarPoseNaArte(numero, config);
            }
            else
            {
                UsarArteAoVivo(false);
            }

            MostrarSomente(PainelCaptura);
            var segundos = config.SegundosDaPose(numero);
            // Retries get at least 3 s. A configured 1 s becomes 3 s, while 5 s stays 5 s.
            if (tentativa > 1)
            {
                segundos = Math.Max(3, segundos); // repetição dá mais tempo para ajustar.
            }

            // The reaction task is declared outside the try so the catch can stop it.
            Task? reacao = null; // animação de resultado que toca junto da foto.
            try
            {
                // The countdowns return the camera task itself rather than the photo, so the
                // capture can still be in flight while the reaction starts.
                Task<byte[]?>? esperandoFoto = null;
                if (animacao != null)
                {
                    CamadaAnimacao.Visibility = Visibility.Visible;
                    // A null result means the animation file did not open. The screen then goes
                    // back to the camera, and the numeric countdown below takes over.
                    esperandoFoto = await ContarComVideoAsync(animacao, config, VideoAnimacao, cancelamento);
                    if (esperandoFoto == null)
                    {
                        // Não abriu: volta a câmera e a contagem com números.
                        CamadaAnimacao.Visibility = Visibility.Collapsed;
                        CamadaLiveView.Visibility = Visibility.Visible;
                        EtiquetaFoto.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    // Animações da contagem se revezam, sorteadas a cada vez.
                    var video = tentativa == 1 ? SortearVideo(config.PastaVideosContagem) : null;
                    // Only the first attempt uses a video, and SortearVideo returns null when the
                    // folder is missing or has no video.
                    if (video != null)
                    {
                        esperandoFoto = await ContarComVideoAsync(video, config, VideoContagem, cancelamento);
                    }
                }

                // The numeric countdown runs whenever no animation or video produced a capture
                // task, including after a video failed to open. It uses the retry-adjusted
                // seconds.
                esperandoFoto ??= await ContarAsync(segundos, config, cancelamento);

                // Once the shutter has been triggered, cancelling is no longer offered.
                BtnCancelarCaptura.Visibility = Visibility.Collapsed;

                // The reaction is started without awaiting it, so it plays while the camera
                // finishes. The smile call is hidden first so the two don't overlap.
                var videoReacao = SortearAnimacao(Animacoes.LetraDepoisDaFoto, false);
                if (videoReacao != null)
                {
                    EsconderSorria();
                    reacao = TocarAnimacaoAsync(videoReacao, false, cancelamento, false);
                }

                // A camera failure raised by the capture task surfaces at this await and is caught
                // below.
                var foto = await esperandoFoto;
                EsconderSorria();
                // The animation layer is hidden only after the reaction finishes, so the reaction
                // is not cut short.
                if (reacao != null)
                {
                    await reacao;
                    CamadaAnimacao.Visibility = Visibility.Collapsed;
                }

                // A null photo from the camera is returned as is, without another attempt.
                return foto;
            }
            catch (FalhaCameraException erro)
            {
                // A reaction already started is stopped so it does not keep playing over the error
                // message.
                if (reacao != null)
                {
                    PararAnimacao();
                }
                EsconderSorria();
                Cabine.Core.Infra.Log.Aviso($"Foto {numero}: tentativa {tentativa} falhou: {erro.Message}");
                // After the third failure, the camera-unavailable text is shown and the pose gives
                // up with null.
                if (tentativa == TentativasPorFoto)
                {
                    await MensagemAsync(config.Textos.CameraIndisponivel, 3, cancelamento);
                    return null;
                }

                // Earlier failures show a short retry message and then loop to the next attempt.
                await MensagemAsync("Ops! Vamos tentar de novo.", 2, cancelamento);
            }
        }

        return null;
    }

    /// <summary>
    /// Contagem com números e o anel; na hora do disparo, mostra o "Sorria!".
    /// Devolve a tarefa do disparo (já em curso na maior parte dos casos).
    /// </summary>
    private async Task<Task<byte[]?>> ContarAsync(int segundos, Cabine.Core.Eventos.ConfigEvento config, CancellationToken cancelamento)
    {
        // Worked example: 3 s with a 500 ms lead gives totalMs 3000 and disparoMs 2500. The camera
        // fires at 2.5 s, and the loop ends at 3 s. A lead longer than the count clamps disparoMs
        // to 0, so the shot fires at once.
        segundos = Math.Max(1, segundos);
        var totalMs = segundos * 1000;
        var disparoMs = Math.Max(0, totalMs - AntecipacaoMs(config));

        BlocoContagem.Visibility = Visibility.Visible;
        TxtSorria.Visibility = Visibility.Collapsed;
        // In button mode, waiting for the physical press starts with the count, so an early press
        // is not lost. In automatic mode, the capture starts at disparoMs.
        Task<byte[]?>? captura = DisparoPeloBotao ? Camera.AguardarFotoDoBotaoAsync(cancelamento) : null;

        var relogio = Stopwatch.StartNew();
        while (true)
        {
            cancelamento.ThrowIfCancellationRequested();
            var decorrido = relogio.ElapsedMilliseconds;

            // After MostrarSorria, either the image or the text is visible, so this check lets the
            // trigger and the call happen only once.
            if (decorrido >= disparoMs && TxtSorria.Visibility != Visibility.Visible && ImgSorria.Visibility != Visibility.Visible)
            {
                // The ??= keeps an existing button-wait task instead of starting a second capture.
                captura ??= Camera.TirarFotoAsync(cancelamento);
                MostrarSorria(config);
            }

            if (decorrido >= totalMs)
            {
                break;
            }

            // The number rounds up: 2999 ms left shows 3, and 1 ms left shows 1.
            var restante = (int)Math.Ceiling((totalMs - decorrido) / 1000.0);
            TxtContagem.Text = restante.ToString();
            // The ring shows the share of time left, clamped to the range 0 to 1. For example, 750
            // ms left out of 3000 draws a quarter ring.
            AtualizarAnel(Math.Clamp((double)(totalMs - decorrido) / totalMs, 0, 1));
            // The loop ticks about every 15 ms. A cancellation during the delay throws from
            // Task.Delay.
            await Task.Delay(15, cancelamento);
        }

        // Se a câmera ainda não recebeu a ordem, ela sai já.
        return captura ?? Disparar(cancelamento);
    }

    /// <summary>O anel mostra a fração do tempo que ainda falta.</summary>
    private void AtualizarAnel(double fracao)
    {
        // The arc geometry is rebuilt on every tick from the remaining fraction.
        AnelContagem.Data = Arco(220, 203, fracao);
    }

    /// <summary>O disparo da pose: pelo botão da câmera ou automático.</summary>
    private Task<byte[]?> Disparar(CancellationToken cancelamento)
    {
        // Both branches return a task for the photo bytes. The button branch completes only after
        // a physical press.
        return DisparoPeloBotao ? Camera.AguardarFotoDoBotaoAsync(cancelamento) : Camera.TirarFotoAsync(cancelamento);
    }

    /// <summary>Se a foto espera o toque do botão físico da câmera.</summary>
    private bool DisparoPeloBotao => !Config.DisparoAutomatico && Camera.TemBotaoDeDisparo;

    /// <summary>A antecedência do disparo: o atraso fixo da câmera, quando houver, ou o do evento (até 2 s).</summary>
    private int AntecipacaoMs(Cabine.Core.Eventos.ConfigEvento config)
    {
        // A fixed camera delay wins and is used unclamped. The event value is clamped to 0–2000
        // ms, so 3500 becomes 2000 and -100 becomes 0.
        return Camera.AtrasoFixoDisparoMs ?? Math.Clamp(config.AntecipacaoDisparoMs, 0, 2000);
    }

    /// <summary>A tela de captura para um evento: a cor do anel da contagem, a imagem do "Sorria" e as miniaturas.</summary>
    private void PrepararTelaCaptura(Cabine.Core.Eventos.Evento evento, Cabine.Core.Eventos.ConfigEvento config, int total)
    {
        // A blank colour uses the theme's Destaque brush. Otherwise the colour is parsed by Cor,
        // with the given RGB passed as its fallback.
        AnelContagem.Stroke = !string.IsNullOrWhiteSpace(config.CorContagem)
            ? new SolidColorBrush(Cor(config.CorContagem, Color.FromRgb(41, 178, 160)))
            : (Brush)FindResource("Destaque");
        // The smile image path is relative to the event folder. A blank setting leaves Source
        // null, which makes MostrarSorria fall back to the text.
        ImgSorria.Source = string.IsNullOrWhiteSpace(config.ImagemSorria) ? null : Decodificador.AbrirArquivo(Path.Combine(_contexto.Repositorio.Pasta(evento), config.ImagemSorria), 1400);
        // Thumbnails left from a previous session are cleared.
        MiniaturasCaptura.Items.Clear();
        MiniaturasCaptura.Visibility = config.MostrarMiniaturas && total > 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Atualiza as miniaturas com o que já foi tirado.</summary>
    private void AtualizarMiniaturas(Cabine.Core.Eventos.ConfigEvento config, byte[][] fotos, int total)
    {
        // Nothing is drawn when thumbnails are off or the session has a single photo.
        if (!config.MostrarMiniaturas || total < 2)
        {
            return;
        }

        // The strip is rebuilt from scratch on every call, with one square per pose.
        MiniaturasCaptura.Items.Clear();
        for (var i = 0; i < total; i++)
        {
            // Taken poses get the accent border, and pending ones a faint white border.
            var quadrado = new Border
            {
                Width = 170, Height = 120,
                Margin = new Thickness(8, 0, 8, 0),
                CornerRadius = new CornerRadius(14),
                BorderBrush = fotos[i] != null ? (Brush)FindResource("Destaque") : new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
                BorderThickness = new Thickness(3),
                Background = new SolidColorBrush(Color.FromArgb(153, 16, 22, 31)),
                ClipToBounds = true
            };
            if (fotos[i] != null)
            {
                var imagem = new System.Windows.Controls.Image
                {
                    Source = Decodificador.Abrir(fotos[i], 340),
                    Stretch = Stretch.UniformToFill,
                    RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
                };
                // Thumbnails are mirrored the same way as the review when EspelharFoto is on.
                AplicarTransformacoes(imagem, config.EspelharFoto);
                quadrado.Child = imagem;
            }
            else
            {
                // Pending squares show their pose number, counting from 1.
                quadrado.Child = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    Foreground = Brushes.White,
                    FontSize = 44,
                    Opacity = 0.6,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
            }
            MiniaturasCaptura.Items.Add(quadrado);
        }
    }

    /// <summary>A chamada do disparo: a imagem do "Sorria", se houver, ou a frase; com a tela branca ligada, um pulso de flash.</summary>
    private void MostrarSorria(Cabine.Core.Eventos.ConfigEvento config, bool texto = true)
    {
        // Hidden keeps the countdown's layout space, so the call appears without the screen
        // shifting.
        BlocoContagem.Visibility = Visibility.Hidden;

        // Com imagem configurada, ela entra no lugar da frase; sem imagem, vale a frase.
        var mostrarImagem = texto && ImgSorria.Source != null;
        // With texto false, both the image and the text stay collapsed.
        ImgSorria.Visibility = mostrarImagem ? Visibility.Visible : Visibility.Collapsed;
        TxtSorria.Visibility = texto && !mostrarImagem ? Visibility.Visible : Visibility.Collapsed;

        // The pulse goes from 0 to full opacity in 150 ms, holds until 600 ms and fades back to 0
        // by 900 ms.
        if (config.TelaBrancaNoDisparo)
        {
            var pulso = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(900) };
            pulso.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            pulso.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))));
            pulso.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(600))));
            pulso.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))));
            FlashBranco.BeginAnimation(OpacityProperty, pulso);
        }
    }

    /// <summary>Apaga a chamada depois do disparo, inclusive o flash.</summary>
    private void EsconderSorria()
    {
        // Both call variants are hidden, because either one may be showing.
        TxtSorria.Visibility = Visibility.Collapsed;
        ImgSorria.Visibility = Visibility.Collapsed;
        // The running animation is removed first. Otherwise its animated value would override the
        // local opacity of 0 set next.
        FlashBranco.BeginAnimation(OpacityProperty, null);
        FlashBranco.Opacity = 0;
    }

    /// <summary>A animação desta contagem: sorteada entre os vídeos da pasta de vídeos de contagem do evento.</summary>
    private static string? SortearVideo(string? pasta)
    {
        // Any error reading the folder is logged and gives null, so the numeric countdown is used.
        try
        {
            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
            {
                return null;
            }

            // Extensions are matched against ExtensoesVideo ignoring case, and Random.Shared picks
            // any file with equal chance.
            var opcoes = Directory.EnumerateFiles(pasta)
                .Where(static a => ExtensoesVideo.Contains(Path.GetExtension(a), StringComparer.OrdinalIgnoreCase))
                .ToList();
            return opcoes.Count == 0 ? null : opcoes[Random.Shared.Next(opcoes.Count)];
        }
        catch (Exception erro)
        {
            Cabine.Core.Infra.Log.Aviso("Não foi possível ler a pasta de vídeos de contagem.", erro);
            return null;
        }
    }

    /// <summary>
    /// Conta tocando um vídeo no player indicado; o disparo sai perto do fim dele.
    /// Null se o vídeo não abrir; aí a contagem volta aos números.
    /// </summary>
    private async Task<Task<byte[]?>> ContarComVideoAsync(string video, Cabine.Core.Eventos.ConfigEvento config, MediaElement player, CancellationToken cancelamento)
    {
        // Only the animation player suppresses the smile text, because that animation brings its
        // own call.
        var animacaoDoEspelho = player == VideoAnimacao;

        // RunContinuationsAsynchronously keeps the media event handlers from running the awaiting
        // code inline when they complete these sources.
        var aberto = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var terminou = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void AoAbrir(object? _, RoutedEventArgs __) => aberto.TrySetResult(true);
        // A failure completes both sources, so neither the open wait nor the end wait can hang.
        void AoFalhar(object? _, ExceptionRoutedEventArgs erro)
        {
            Cabine.Core.Infra.Log.Aviso("Vídeo de contagem com problema: " + video, erro.ErrorException);
            aberto.TrySetResult(false);
            terminou.TrySetResult(false);
        }

        void AoTerminar(object? _, RoutedEventArgs __) => terminou.TrySetResult(true);

        // The handlers are attached before Source is set, so an immediate open or failure is not
        // missed.
        player.MediaOpened += AoAbrir;
        player.MediaFailed += AoFalhar;
        player.MediaEnded += AoTerminar;
        try
        {
            // The numbers are hidden while the video counts.
            BlocoContagem.Visibility = Visibility.Hidden;
            player.Source = new Uri(video);

            player.Visibility = Visibility.Visible;
            player.Play();

            // The video gets up to 4 s to open. If cancelled, the delay finishes as cancelled, and
            // the next line throws.
            var primeiro = await Task.WhenAny(aberto.Task, Task.Delay(4000, cancelamento));
            cancelamento.ThrowIfCancellationRequested();
            // The count falls back to numbers if the open timed out, the video failed, or it has
            // no known duration. The player is also stopped again in finally.
            if (primeiro != aberto.Task || !await aberto.Task || !player.NaturalDuration.HasTimeSpan)
            {
                // Arquivo com codec esquisito não pode travar a sessão: volta para a contagem normal.
                Cabine.Core.Infra.Log.Aviso("Vídeo de contagem não abriu; usando a contagem com números: " + video);
                PararPlayer(player);
                return null;
            }

            var duracao = player.NaturalDuration.TimeSpan;
            // For example, a 5 s video with a 500 ms lead fires at 4.5 s. A lead longer than the
            // video makes the mark negative, so the shot fires on the first check.
            var disparo = duracao - TimeSpan.FromMilliseconds(AntecipacaoMs(config));
            // This stopwatch is a backstop: if Position never reaches the mark, the shot fires at
            // duration plus 3 s.
            var limite = Stopwatch.StartNew();
            // In button mode, a press is accepted from the moment the video opens.
            Task<byte[]?>? captura = DisparoPeloBotao ? Camera.AguardarFotoDoBotaoAsync(cancelamento) : null;

            var mostrouSorria = false;
            while (!mostrouSorria)
            {
                cancelamento.ThrowIfCancellationRequested();

                var chegou = player.Position >= disparo;
                // The shot fires at whichever comes first: the mark, the end of the video or the
                // backstop.
                if (chegou || terminou.Task.IsCompleted || limite.Elapsed > duracao + TimeSpan.FromSeconds(3))
                {
                    captura ??= Disparar(cancelamento);
                    MostrarSorria(config, !animacaoDoEspelho); // a animação do espelho já traz sua própria chamada.
                    mostrouSorria = true;
                }
                else
                {
                    await Task.Delay(15, cancelamento);
                }
            }

            // O vídeo segue um pouco depois da foto.
            await Task.WhenAny(terminou.Task, Task.Delay(TimeSpan.FromMilliseconds(1500), cancelamento));
            // The capture task may still be running. The video plays for up to 1.5 s more and is
            // then stopped in finally.
            return captura;
        }
        finally
        {
            // Detaching stops this call's handlers from completing the sources of a later call
            // that uses the same player.
            player.MediaOpened -= AoAbrir;
            player.MediaFailed -= AoFalhar;
            player.MediaEnded -= AoTerminar;
            PararPlayer(player);
        }
    }

    // Para a animação de contagem (se estiver tocando) quando a sessão é cancelada.
    private void PararVideo()
    {
        // Only the countdown player is stopped, not the animation player.
        PararPlayer(VideoContagem);
    }

    /// <summary>
    /// Mostra a foto capturada com a barra de tempo da revisão. Devolve true para
    /// tirar outra foto e false para continuar ou quando o tempo acaba.
    /// </summary>
    private async Task<bool> RevisarAsync(byte[] foto, Cabine.Core.Eventos.ConfigEvento config, double proporcao, Task<byte[]?>? previaProcessada, CancellationToken cancelamento)
    {
        // The screen side is read on the UI thread before the background decode uses it.
        var lado = LadoTelaPx;
        // Each review gets a new number, which is handed to the background preview tasks started
        // below.
        var versao = ++_versaoRevisao;
        // Decoding runs off the UI thread. Only the black-and-white filter is applied here, and
        // other filters show the unfiltered photo.
        ImgRevisao.Source = config.Filtro == Cabine.Core.Layout.FiltroFoto.PretoEBranco
            ? await Task.Run(() => FotoComFiltro(foto, config.Filtro, lado))
            : await Task.Run(() => Decodificador.Abrir(foto, lado));
        // A processed preview, when given, takes priority over building one with effects. Both are
        // started without being awaited.
        if (previaProcessada != null)
        {
            _ = MostrarRevisaoProcessadaAsync(previaProcessada, versao);
        }
        else if (_contexto.Evento is { } evento && _contexto.OpcoesEfeitos(evento, _fundoDaSessao) is { Algum: true } efeitos)
        {
            _ = MostrarRevisaoComEfeitosAsync(foto, config.Filtro, efeitos, versao);
        }
        // The bar shrinks from full to empty over SegundosRevisao, with a minimum of 1 s.
        EscalaBarraRevisao.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(Math.Max(1, config.SegundosRevisao))));
        AplicarTransformacoes(ImgRevisao, config.EspelharFoto);
        AjustarMolduraLiveView(proporcao);

        CamadaLiveView.Visibility = Visibility.Collapsed;
        BtnRepetir.Visibility = config.MostrarBotaoRepetir ? Visibility.Visible : Visibility.Collapsed;

        MostrarSomente(PainelRevisao);
        // The pending answer is also kept in _respostaRevisao while the review waits, and cleared
        // in finally.
        var resposta = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _respostaRevisao = resposta;
        // Retake resolves true and continue resolves false.
        RoutedEventHandler repetir = (_, _) => resposta.TrySetResult(true);
        RoutedEventHandler continuar = (_, _) => resposta.TrySetResult(false);
        BtnRepetir.Click += repetir;
        BtnContinuar.Click += continuar;
        // Example: with 8 s configured and no touch, the loop returns false after about 8 s.
        var restante = TimeSpan.FromSeconds(config.SegundosRevisao);
        var relogio = Stopwatch.StartNew();
        var pausada = false;
        // Tocar e segurar pausa a revisão; ao soltar, o tempo recomeça com a barra cheia.
        MouseButtonEventHandler apertou = (_, _) =>
        {
            // A press resets the timer and hides the bar. A release restarts the full time, so
            // holding for 20 s and then letting go still gives another 8 s.
            restante = TimeSpan.FromSeconds(config.SegundosRevisao);
            relogio.Restart();
            EscalaBarraRevisao.ScaleX = 1;
            pausada = true;
            BarraRevisao.Opacity = 0;
        };
        MouseButtonEventHandler soltou = (_, _) =>
        {
            restante = TimeSpan.FromSeconds(config.SegundosRevisao);
            relogio.Restart();
            EscalaBarraRevisao.ScaleX = 1;
            pausada = false;
            BarraRevisao.Opacity = 1;
        };
        // Touch reuses the mouse handlers, and their arguments are never read.
        EventHandler<TouchEventArgs> tocou = (_, _) => apertou(null, null!);
        EventHandler<TouchEventArgs> largou = (_, _) => soltou(null, null!);
        MouseEventHandler saiu = (_, _) => { pausada = false; BarraRevisao.Opacity = 1; }; // sair da janela solta: não dá para ficar preso ao segurar fora dela.
        // Preview events tunnel, so a press anywhere in the panel, including on its buttons,
        // pauses the timer.
        PainelRevisao.PreviewMouseDown += apertou;
        PainelRevisao.PreviewMouseUp += soltou;
        PainelRevisao.PreviewTouchDown += tocou;
        PainelRevisao.PreviewTouchUp += largou;
        PainelRevisao.MouseLeave += saiu;
        try
        {
            // The loop polls every 100 ms. Timing out returns false, the same as continuing, and is
            // never checked while paused.
            while (true)
            {
                if (!pausada && relogio.Elapsed >= restante)
                {
                    return false;
                }

                // A cancelled delay completes this WhenAny, and the next line throws.
                var pronto = await Task.WhenAny(resposta.Task, Task.Delay(100, cancelamento));
                cancelamento.ThrowIfCancellationRequested();
                if (pronto == resposta.Task)
                {
                    return await resposta.Task;
                }
            }
        }
        finally
        {
            // The finally always runs, so this review's handlers never fire during the next review
            // or the next pose.
            PainelRevisao.PreviewMouseDown -= apertou;
            PainelRevisao.PreviewMouseUp -= soltou;
            PainelRevisao.PreviewTouchDown -= tocou;
            PainelRevisao.PreviewTouchUp -= largou;
            PainelRevisao.MouseLeave -= saiu;
            BarraRevisao.Opacity = 1;
            BtnRepetir.Click -= repetir;
            BtnContinuar.Click -= continuar;
            _respostaRevisao = null;
            ImgRevisao.Source = null; // Solta a foto de alta resolução.
        }
    }

    /// <summary>Se a origem do toque está dentro de um botão.</summary>
    private static bool DentroDeBotao(object? origem)
    {
        // The walk goes up the visual tree for visuals and the logical tree otherwise. For
        // example, a Run inside a button's TextBlock reaches the TextBlock logically and then the
        // Button visually.
        var no = origem as System.Windows.DependencyObject;
        while (no != null)
        {
            if (no is ButtonBase)
            {
                return true;
            }

            no = no is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(no)
                : LogicalTreeHelper.GetParent(no);
        }

        // The root was reached without passing through a button.
        return false;
    }
}
