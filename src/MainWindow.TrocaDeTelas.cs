/*
 * Drives the screen-switching part of the kiosk window: it shows exactly one panel at a time and
 * decides whether the camera's live view runs behind it. Camera frames come in through event
 * handlers, are merged so that only the newest waits for the UI thread, and are then drawn on the
 * live view, the live pose image and, while it is open, the aiming screen. On the aiming screen
 * the guide overlay is rebuilt whenever the frame size changes, and each detected face then moves
 * the box, the line and the cross colour held in the fields that drawing creates. The lock screen
 * counts down to its release time and unlocks itself. The operator panel turns the lock guard off
 * while it is open, and when it closes the configuration, the camera and the event's colours and
 * texts are applied again in order.
 */
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.App.Operador;
using Cabine.Core;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Cabine.Core.Camera;
using Cabine.Core.Eventos;

namespace Cabine.App;

public partial class MainWindow
{
    // ----------------------------------------------------------------- guia

    /// <summary>
    /// O espelho é o que orienta a pessoa enquanto ela se posiciona: onde o rosto está, por onde a
    /// câmera anda dele, e se ele já está no centro do quadro — aí a cruz vira verde e dá para travar
    /// a câmera ali.
    /// </summary>
    private void AtualizarGuiaRosto(RostoEncontrado? rosto)
    {
        // The face arrives as fractions of the frame, so each position below is that fraction
        // times the frame's pixel width or height.
        var larg = QuadroEnquadrar.Width;
        var alt = QuadroEnquadrar.Height;
        var destaque = (Brush)FindResource("Destaque");

        // With no face, the box and line are hidden and the cross goes back to the accent colour,
        // so a green cross never lingers after the face is lost.
        if (rosto is not { } r)
        {
            _caixaRosto.Visibility = Visibility.Collapsed;
            _linhaRosto.Visibility = Visibility.Collapsed;
            _cruzH.Stroke = _cruzV.Stroke = destaque;
            TxtEnquadrar.Text = "Procurando um rosto… Fique na frente do espelho, no lugar dos convidados.";
            return;
        }

        _caixaRosto.Visibility = Visibility.Visible;
        _caixaRosto.Width = r.Largura * larg;
        _caixaRosto.Height = r.Altura * alt;
        Canvas.SetLeft(_caixaRosto, r.X * larg);
        Canvas.SetTop(_caixaRosto, r.Y * alt);

        _linhaRosto.Visibility = Visibility.Visible;
        _linhaRosto.X1 = larg / 2;
        _linhaRosto.Y1 = alt / 2;
        _linhaRosto.X2 = r.CentroX * larg;
        _linhaRosto.Y2 = r.CentroY * alt;

        // The target is 0.45 down, a bit above the middle, with a tolerance of 0.04 across and
        // 0.06 down. Example: a centre at (0.55, 0.45) gives offsets 0.05 and 0, so it is not
        // centred and only horizontal advice follows.
        var deslocX = r.CentroX - 0.5;
        var deslocY = r.CentroY - 0.45;
        var centrado = Math.Abs(deslocX) < 0.04 && Math.Abs(deslocY) < 0.06;
        _cruzH.Stroke = _cruzV.Stroke = centrado ? Brushes.LimeGreen : destaque;
        _caixaRosto.Stroke = centrado ? Brushes.LimeGreen : Brushes.White;

        if (centrado)
        {
            TxtEnquadrar.Text = "✓ Centralizado! Pode travar a câmera nesta posição. Toque na tela para sair.";
            return;
        }

        // Advice is built only when the face is off-centre, so at least one of the two checks
        // below adds a phrase; they are joined with " e ".
        var conselhos = new List<string>();
        // Direita/esquerda de quem olha de frente para a tela. Com a tela espelhada, o lado se inverte.
        // Com a câmera girada, a lateral não se resume a uma inversão fixa, e o texto fica genérico.
        if ((Config.RotacaoCamera % 360 + 360) % 360 == 0)
        {
            // When no event is loaded the screen counts as mirrored. Example: a face right of
            // centre (offset 0.05) on a mirrored screen gives "gire a câmera para a ESQUERDA".
            var espelhado = Evento?.Config.EspelharTela ?? true;
            bool rostoDireita = deslocX > 0;
            bool mandarProDireita = espelhado ? !rostoDireita : rostoDireita;
            if (Math.Abs(deslocX) >= 0.04)
            {
                conselhos.Add(mandarProDireita ? "gire a câmera para a DIREITA" : "gire a câmera para a ESQUERDA");
            }

            // A negative vertical offset means the face sits above the target, so the advice is to
            // tilt up.
            if (Math.Abs(deslocY) >= 0.06)
            {
                conselhos.Add(deslocY < 0 ? "incline a câmera para CIMA" : "incline a câmera para BAIXO");
            }

            TxtEnquadrar.Text = "Olhando de frente para a tela: " + string.Join(" e ", conselhos) +
                ", até a cruz ficar verde.";
        }
        else
        {
            TxtEnquadrar.Text =
                "Mova a câmera até o rosto ficar sobre a cruz (ela fica verde quando estiver centralizado).";
        }
    }

    /// <summary>
    /// Sai da tela de posicionar a câmera (toque na tela ou botão "Concluir").
    /// </summary>
    private void SairEnquadramento()
    {
        // The null-conditional stop allows the face timer to be missing.
        _timerRostos?.Stop();
        Log.Info("Tela de posicionar a câmera fechada.");
        // Volta para a tela inicial (ou para o bloqueio, se a cabine estiver bloqueada).
        MostrarInicio();
    }

    // ---------------------------------------------------------- enquadramento

    private void AplicarTransformacoesQuadro(bool espelhar)
    {
        // Normalising turns -90 into 270 ((-90 % 360 + 360) % 360). Rotation goes in
        // LayoutTransform so the element's layout size swaps with it, while the mirror goes in
        // RenderTransform, which flips the drawing without changing layout.
        var rot = (Config.RotacaoCamera % 360 + 360) % 360;
        QuadroEnquadrar.LayoutTransform = rot == 0 ? Transform.Identity : new RotateTransform(rot);
        QuadroEnquadrar.RenderTransform = espelhar ? new ScaleTransform(-1, 1) : Transform.Identity;
    }

    private void MostrarQuadroEnquadrar(System.Windows.Media.Imaging.BitmapSource quadro)
    {
        // A half-pixel tolerance compares the double-sized container with the integer bitmap size,
        // so guides are redrawn only on a real size change or when none have been drawn yet.
        var mudouTamanho = Math.Abs(QuadroEnquadrar.Width - quadro.PixelWidth) > 0.5 ||
            Math.Abs(QuadroEnquadrar.Height - quadro.PixelHeight) > 0.5;
        ImgEnquadrar.Source = quadro;
        // Os guias são desenhados no tamanho exato do quadro: a espessura dos traços e o ajuste
        // de proporção da moldura dependem do tamanho, que varia com a rotação da câmera.
        if (mudouTamanho || GuiasEnquadrar.Children.Count == 0)
        {
            QuadroEnquadrar.Width = quadro.PixelWidth;
            QuadroEnquadrar.Height = quadro.PixelHeight;
            DesenharGuias(quadro.PixelWidth, quadro.PixelHeight);
        }
    }

    /// <summary>Monta os guias visuais: a moldura na proporção da foto, os divisores, a caixa do rosto
    /// e a cruz que indica o centro (e vira verde quando o rosto está centralizado).</summary>
    private void DesenharGuias(double largura, double altura)
    {
        // Every guide is rebuilt, and the face box, the face line and both cross lines are new
        // objects stored in fields. AtualizarGuiaRosto writes to those fields, so it needs this to
        // have run for the current frame size.
        GuiasEnquadrar.Children.Clear();
        // Os traços são calculados sobre o tamanho do quadro (uma espessura a cada 600 px de largura,
        // no mínimo 1), para aparecerem nitidamente em qualquer resolução.
        var espessura = Math.Max(1, largura / 600.0);
        // Thickness example: a 1920 px frame gives 3.2, and a 480 px frame gives max(1, 0.8) = 1.
        var cinza = new SolidColorBrush(Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF));
        var destaque = (Brush)FindResource("Destaque");

        // Regra dos terços.
        for (int i = 1; i <= 2; i++)
        {
            // The thirds lines fall at width·i/3 and height·i/3; for 1920×1080 that is x = 640 and
            // 1280, y = 360 and 720.
            DesenharGuia(largura * i / 3, 0, largura * i / 3, altura, cinza, espessura);
            DesenharGuia(0, altura * i / 3, largura, altura * i / 3, cinza, espessura);
        }

        // Moldura do tamanho da área impressa: segue a proporção da foto da primeira arte ativa.
        var ev = Evento;
        var arte = ev?.ArtesAtivas.FirstOrDefault();
        // With no event or no active art, the frame's own ratio is used, so the border fills the
        // whole frame. A 90° or 270° rotation inverts the ratio, for example 1.5 becomes about
        // 0.667, to match the rotated image.
        double proporcaoFoto = arte?.CalcularLayout().ProporcaoFoto(1) ?? largura / altura;
        var rotFoto = (Config.RotacaoCamera % 360 + 360) % 360;
        if (rotFoto == 90 || rotFoto == 270) proporcaoFoto = 1.0 / proporcaoFoto;
        var (caixaLargura, caixaAltura) = Encaixar(proporcaoFoto, largura, altura);
        var moldura = new Rectangle { Width = caixaLargura, Height = caixaAltura, Stroke = destaque, StrokeThickness = espessura * 2.5 };
        // The print-area border is centred by splitting the leftover width and height evenly.
        Canvas.SetLeft(moldura, (largura - caixaLargura) / 2);
        Canvas.SetTop(moldura, (altura - caixaAltura) / 2);
        GuiasEnquadrar.Children.Add(moldura);

        // Eixo da câmera: liga o centro do quadro ao rosto detectado. Centralizando-se, a linha
        // simplesmente zera (o rosto cai em cima da cruz do centro).
        _linhaRosto = new Line
        {
            Stroke = destaque,
            StrokeThickness = espessura * 2,
            StrokeDashArray = new DoubleCollection { 3, 2 },
            Visibility = Visibility.Collapsed
        };
        GuiasEnquadrar.Children.Add(_linhaRosto);

        _caixaRosto = new Rectangle
        {
            Stroke = Brushes.White,
            StrokeThickness = espessura * 2,
            RadiusX = 8,
            RadiusY = 8,
            Visibility = Visibility.Collapsed
        };
        GuiasEnquadrar.Children.Add(_caixaRosto);

        // Cruz do centro: escura, por baixo de uma cruz mais fina na cor do destaque.
        var tamCruz = Math.Min(largura, altura) * 0.12;
        var escuro = new SolidColorBrush(Color.FromArgb(0xAA, 0, 0, 0));
        // Children are drawn in the order they are added, so these thicker dark lines (5×
        // thickness) sit under the thinner accent cross (3×). Example: 1920×1080 gives an arm
        // length of 1080·0.12 = 129.6 px each way.
        DesenharGuia(largura / 2 - tamCruz, altura / 2, largura / 2 + tamCruz, altura / 2, escuro, espessura * 5);
        DesenharGuia(largura / 2, altura / 2 - tamCruz, largura / 2, altura / 2 + tamCruz, escuro, espessura * 5);
        _cruzH = new Line { X1 = largura / 2 - tamCruz, Y1 = altura / 2, X2 = largura / 2 + tamCruz, Y2 = altura / 2, Stroke = destaque, StrokeThickness = espessura * 3 };
        _cruzV = new Line { X1 = largura / 2, Y1 = altura / 2 - tamCruz, X2 = largura / 2, Y2 = altura / 2 + tamCruz, Stroke = destaque, StrokeThickness = espessura * 3 };
        GuiasEnquadrar.Children.Add(_cruzH);
        GuiasEnquadrar.Children.Add(_cruzV);
        // The dot is 6× thickness across and offset by 3× to sit on the exact centre.
        var centro = new Ellipse { Width = espessura * 6, Height = espessura * 6, Fill = Brushes.White };
        Canvas.SetLeft(centro, largura / 2 - espessura * 3);
        Canvas.SetTop(centro, altura / 2 - espessura * 3);
        GuiasEnquadrar.Children.Add(centro);
    }

    // -------------------------------------------------------------- bloqueio

    private bool Bloqueado => Config.Bloqueio.Ativo;

    /// <summary>
    /// Atualiza a tela de bloqueio: o horário de liberação e, vencendo o relógio, desbloqueia sozinho
    /// (o aplicativo pode ficar no ar desde cedo, mas a experiência pública começa na hora certa).
    /// </summary>
    private void AtualizarBloqueio()
    {
        // When the lock is off, nothing on the lock panel changes.
        var bloqueio = Config.Bloqueio;
        if (!bloqueio.Ativo)
        {
            return;
        }

        if (bloqueio.LiberarEm is { } liberarEm)
        {
            // The time left is measured against local DateTime.Now. Once it reaches zero or less,
            // the unlock is saved and the start screen shows.
            var falta = liberarEm - DateTime.Now;
            if (falta <= TimeSpan.Zero)
            {
                Log.Info("Tela de bloqueio liberada automaticamente no horário marcado.");
                LiberarBloqueio();
                return;
            }
            BlocoBloqueioHorario.Visibility = Visibility.Visible;
            // Example: 2h05m left reads "faltam 2h05"; 4m07s left reads "faltam 4min 07s". Minutes
            // and Seconds are the components after whole hours and minutes.
            TxtBloqueioHorario.Text = falta.TotalHours >= 1
                ? $"Liberação às {liberarEm:HH:mm}  ·  faltam {(int)falta.TotalHours}h{falta.Minutes:00}"
                : $"Liberação às {liberarEm:HH:mm}  ·  faltam {falta.Minutes}min {falta.Seconds:00}s";
        }
        else
        {
            // With no release time set, the countdown block is hidden and the lock stays until it
            // is unlocked by hand.
            BlocoBloqueioHorario.Visibility = Visibility.Collapsed;
        }
    }

    private void Desbloquear()
    {
        // Senha da trava (ou, sem ela, o PIN de operador) para destravar; sem nada configurado, abre direto.
        var pin = string.IsNullOrEmpty(Config.Bloqueio.Senha) ? Config.Pin : Config.Bloqueio.Senha;
        if (!string.IsNullOrEmpty(pin))
        {
            // The guard is turned off only for the PIN dialog and turned back on whatever the
            // answer. Only a confirmed PIN goes on to release the lock.
            _bloqueio.Ativo = false;
            Cursor = Cursors.Arrow;
            var ok = JanelaPin.Confirmar(this, pin);
            _bloqueio.Ativo = true;
            if (!ok)
            {
                return;
            }
        }

        // With no lock password and no operator PIN, the lock is released at once.
        LiberarBloqueio();
    }

    private void LiberarBloqueio()
    {
        // The flag and the release time are both cleared and then saved, so the cabin stays
        // unlocked after a restart and an old time cannot fire again.
        Config.Bloqueio.Ativo = false;
        Config.Bloqueio.LiberarEm = null;
        _contexto.SalvarConfig();
        Log.Info("Cabine desbloqueada.");
        MostrarInicio();
    }

    // --------------------------------------------------------- painel operador

    private void AbrirOperador()
    {
        AbrirOperador(false);
    }

    /// <param name="boasVindas">Abre o painel com a mensagem de boas-vindas.</param>
    /// <param name="painelDeEntrada">Abre o painel maximizado.</param>
    private void AbrirOperador(bool boasVindas, bool painelDeEntrada = false)
    {
        // Re-entry is ignored while the panel is already open or a session is running, so the
        // dialog never stacks and never breaks into a capture.
        if (_operadorAberto || _sessaoEmAndamento)
        {
            return;
        }

        // Sem PIN por padrão — só pede quando o operador define um.
        if (!string.IsNullOrEmpty(Config.Pin) && !JanelaPin.Confirmar(this, Config.Pin))
        {
            return;
        }

        // The flag is set before anything else so that a second call during the modal dialog
        // returns at the check above.
        _operadorAberto = true;
        PararAnimacao();
        // Enquanto o operador está mexendo nos ajustes, a trava da cabine fica desligada.
        _bloqueio.Ativo = false;
        Topmost = false;
        Cursor = Cursors.Arrow;
        // The finally block restores the flag, the guard, the hidden cursor and Topmost, and
        // reapplies the configuration even when the panel throws; the exception is only logged.
        try
        {
            var painel = new JanelaOperador(_contexto, this, boasVindas) { Owner = this };
            if (painelDeEntrada)
            {
                painel.WindowState = WindowState.Maximized;
            }
            painel.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Erro("Falha no painel do operador.", ex);
        }
        finally
        {
            _operadorAberto = false;
            _bloqueio.Ativo = true;
            Cursor = Cursors.None;
            Topmost = true;
            AplicarConfiguracao();
        }
    }

    /// <summary>
    /// Reaplica a configuração depois de salva pelo painel do operador.
    /// </summary>
    public void AplicarConfiguracao()
    {
        // The preview is closed before any camera change so it does not keep using the old camera.
        EncerrarPrevia();
        if (_contexto.CameraPrecisaRecriar())
        {
            // Handlers come off the old camera before it is recreated, and LigarCamera attaches
            // them to the new one; this keeps handlers from piling up across recreations.
            Camera.QuadroLiveView -= AoQuadroLiveView;
            Camera.EstadoMudou -= AoMudarCamera;
            _contexto.RecriarCamera();
            LigarCamera();
        }

        // Window position comes first, then the event's look, then the start screen (or the lock),
        // and only after that the optional jump to aiming.
        PosicionarNoMonitor();
        AplicarEvento();
        MostrarInicio();
        Activate();

        // Se o operador pediu para posicionar a câmera ao salvar, leva direto para essa tela.
        if (EnquadrarAoVoltar)
        {
            // The flag is cleared before the aiming screen opens, so the jump happens once per
            // save.
            EnquadrarAoVoltar = false;
            MostrarEnquadramento();
        }
    }

    // --------------------------------------------------------------- câmera

    private void LigarCamera()
    {
        // Subscribing before Iniciar lets the first frame and state change reach the handlers.
        Camera.QuadroLiveView += AoQuadroLiveView;
        Camera.EstadoMudou += AoMudarCamera;
        Camera.Iniciar();
    }

    private void AoMudarCamera()
    {
        // BeginInvoke queues the indicator refresh on the window's dispatcher without blocking the
        // camera's caller.
        Dispatcher.BeginInvoke(AtualizarIndicadores);
    }

    private void AoQuadroLiveView(byte[] jpeg)
    {
        // The last JPEG is kept in a field before it goes to _exibidor.
        _ultimoJpeg = jpeg;
        _exibidor.Receber(jpeg);
    }

    private void MostrarQuadro(BitmapSource quadro)
    {
        // Frames are merged: each call replaces the pending frame, and only the first call since
        // the last render queues a dispatcher callback. Both steps happen under the same lock as
        // the callback, so a frame arriving mid-render is either picked up now or queues a new
        // callback.
        lock (_exibidor)
        {
            _quadroPendente = quadro;
            if (_quadroAgendado)
            {
                return;
            }

            _quadroAgendado = true;
        }

        // Render priority draws the frame with the next layout and render pass.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            BitmapSource? proximo;
            lock (_exibidor)
            {
                proximo = _quadroPendente;
                _quadroPendente = null;
                _quadroAgendado = false;
            }

            if (proximo is not null)
            {
                ImgLiveView.Source = proximo;
                // A pose ao vivo mostra o mesmo quadro.
                if (_imgPoseAoVivo is not null)
                {
                    _imgPoseAoVivo.Source = proximo;
                }

                // The aiming image is updated only while its panel is visible, which also keeps
                // guide redraws off hidden screens.
                if (PainelEnquadrar.Visibility == Visibility.Visible)
                {
                    MostrarQuadroEnquadrar(proximo);
                }
            }
        });
    }

    private void AjustarMolduraLiveView(double proporcao)
    {
        // The live view fits inside the screen less 80 px across and 260 px down, with no extra
        // border passed in.
        _proporcaoLiveView = proporcao;
        (var larguraLive, var alturaLive) = EncaixarLongeDoCancelar(
            proporcao,
            Tela.Width - 80,
            Tela.Height - 260,
            0);
        MolduraLiveView.Width = larguraLive;
        MolduraLiveView.Height = alturaLive;
        OrganizarRevisao();
        // Revisão: em pé reserva mais altura para os botões e as escolhas de baixo; no espelho, a
        // moldura fica ao lado dos botões.
        double revisaoGap = TelaEmPe ? 360 : 320;
        // Mirror mode keeps at least 300 px of width beside the side buttons and 60% of the
        // height; otherwise the review frame takes the screen less 60 px across and less the
        // reserved button height.
        var (molduraLarg, molduraAlt) = ModoEspelho
            ? Encaixar(proporcao, Math.Max(300, Tela.Width - 520), Tela.Height * 0.6)
            : Encaixar(proporcao, Tela.Width - 60, Tela.Height - revisaoGap);
        MolduraRevisao.Width = molduraLarg;
        MolduraRevisao.Height = molduraAlt;
    }

    private (double largura, double altura) EncaixarLongeDoCancelar(
        double proporcao,
        double larguraMaxima,
        double alturaMaxima,
        double moldura)
    {
        (var largura, var altura) = Encaixar(proporcao, larguraMaxima, alturaMaxima);
        // Before the first layout pass ActualHeight is 0, so 160 px stands in for the button
        // height.
        var alturaBotao = BtnCancelarCaptura.ActualHeight > 0 ? BtnCancelarCaptura.ActualHeight : 160;
        var topoDoBotao = Tela.Height - BtnCancelarCaptura.Margin.Bottom - alturaBotao - 16;
        var baixoDaMoldura = (Tela.Height + altura + moldura) / 2;
        // These are the bottom and left edges of the centred frame. The width shrinks to screen
        // width less 320 only when the frame both reaches the button's top and comes within 160 px
        // of the left edge, and the height is then refitted to keep the ratio.
        var esquerdaDaMoldura = (Tela.Width - largura - moldura) / 2;

        // Só ajusta quando a moldura desce até a altura do botão de cancelar e invade o canto dele.
        if (baixoDaMoldura > topoDoBotao && esquerdaDaMoldura < 160)
        {
            // Estreita a moldura para ela não ficar por baixo do botão.
            larguraMaxima = Math.Max(1, Math.Min(larguraMaxima, Tela.Width - 320 - moldura));
            (largura, altura) = Encaixar(proporcao, larguraMaxima, alturaMaxima);
        }

        return (largura, altura);
    }

    /// <summary>Arruma a tela de revisão conforme o modo: espelho, tela em pé ou horizontal.</summary>
    private void OrganizarRevisao()
    {
        // No espelho, os botões ficam ao lado do quadro e empilhados (Repetir em cima de Continuar).
        var espelho = ModoEspelho;
        // In mirror mode the buttons share the photo's row 0, to its side; otherwise they sit in
        // row 1 below it.
        Grid.SetRow(BotoesRevisao, espelho ? 0 : 1);
        PilhaBotoesRevisao.Orientation = espelho ? Orientation.Vertical : Orientation.Horizontal;
        BotoesRevisao.VerticalAlignment = espelho ? VerticalAlignment.Center : VerticalAlignment.Stretch;
        // Espelho: os botões vão para o lado configurado. Telas em pé / horizontais ficam centralizados.
        BotoesRevisao.HorizontalAlignment = !espelho ? HorizontalAlignment.Center
            : Config.BotoesFinaisNaEsquerda ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        // One of three layouts: mirror, portrait and landscape each set their own photo-row
        // height, alignment, margins and button width (170, 170, 140).
        if (espelho)
        {
            LinhaFotoRevisao.Height = new GridLength(1, GridUnitType.Star);
            PainelRevisao.VerticalAlignment = VerticalAlignment.Stretch;
            MolduraRevisao.Margin = new Thickness(30);
            BtnRepetir.Width = BtnContinuar.Width = 170;
            BotoesRevisao.Margin = Config.BotoesFinaisNaEsquerda
                ? new Thickness(30, 0, 0, 0) : new Thickness(0, 0, 30, 0);
        }
        else if (TelaEmPe)
        {
            LinhaFotoRevisao.Height = GridLength.Auto;
            PainelRevisao.VerticalAlignment = VerticalAlignment.Center;
            MolduraRevisao.Margin = new Thickness(30, 30, 30, 40);
            BtnRepetir.Width = BtnContinuar.Width = 170;
            BotoesRevisao.Margin = new Thickness(0, 0, 0, 30);
        }
        else
        {
            LinhaFotoRevisao.Height = new GridLength(1, GridUnitType.Star);
            PainelRevisao.VerticalAlignment = VerticalAlignment.Stretch;
            MolduraRevisao.Margin = new Thickness(30);
            BtnRepetir.Width = BtnContinuar.Width = 140;
            BotoesRevisao.Margin = new Thickness(0, 0, 0, 36);
        }
    }

    private static (double largura, double altura) Encaixar(double proporcao, double larguraMaxima, double alturaMaxima)
    {
        // Fits the largest box of the given width-to-height ratio. Example: ratio 1.5 in 1000×600
        // first gives a height of 666.7, which is too tall, so the height becomes 600 and the
        // width 900.
        var largura = larguraMaxima;
        var altura = largura / proporcao;
        if (altura > alturaMaxima)
        {
            altura = alturaMaxima;
            largura = altura * proporcao;
        }

        // Each side is at least 1, so a zero or negative space still gives a usable size.
        return (Math.Max(1, largura), Math.Max(1, altura));
    }

    private void AplicarTransformacoes(System.Windows.Controls.Image imagem, bool espelhar)
    {
        // Normaliza a rotação: um valor negativo (sentido anti-horário) é aceito e corrigido, e qualquer
        // múltiplo de 360 vira 0 (sem girar).
        var rot = (Config.RotacaoCamera % 360 + 360) % 360;
        imagem.LayoutTransform = rot == 0 ? Transform.Identity : new RotateTransform(rot);
        imagem.RenderTransform = espelhar ? new ScaleTransform(-1, 1) : Transform.Identity;
    }

    private void AplicarEvento(ConfigEvento? configPrevia = null)
    {
        var ev = Evento;
        // A preview config passed by the operator comes before the event's own config, which comes
        // before built-in defaults.
        var cfg = configPrevia ?? ev?.Config ?? new ConfigEvento();
        var corDestaque = Cor(cfg.CorDestaque, Color.FromRgb(41, 178, 160));
        var corFundo = Cor(cfg.CorFundo, Color.FromRgb(27, 35, 80));

        Resources["Destaque"] = new SolidColorBrush(corDestaque);
        // Perceived brightness picks the text colour on the accent. Example: the default
        // (41,178,160) gives about 135, below 140, so the text is white.
        var luminanciaDestaque = 0.299 * corDestaque.R + 0.587 * corDestaque.G + 0.114 * corDestaque.B;
        Resources["TextoSobreDestaque"] = new SolidColorBrush(
            luminanciaDestaque > 140 ? Color.FromRgb(0x0B, 0x11, 0x18) : Colors.White);
        // Example: the default background (27,35,80) blended 7% toward white gives (42,50,92),
        // since the byte cast truncates; the surface brush uses the same tint at alpha 0xE6.
        FundoCentro.Color = Misturar(corFundo, Colors.White, 0.07);
        FundoBorda.Color = Misturar(corFundo, Colors.Black, 0.35);
        var superficie = Misturar(corFundo, Colors.White, 0.07);
        Resources["Superficie"] = new SolidColorBrush(Color.FromArgb(0xE6, superficie.R, superficie.G, superficie.B));

        var t = cfg.Textos;
        TxtTocar.Text = t.TocarParaComecar;
        TxtEscolha.Text = t.EscolhaModelo;
        TxtSorria.Text = t.Sorria;
        TxtPreparando.Text = t.Preparando;
        BtnRepetir.Content = t.Repetir;
        BtnContinuar.Content = t.Continuar;
        BtnImprimir.Content = t.Imprimir;
        BtnCancelarCaptura.Content = t.Cancelar;
        BtnCancelarEscolha.Content = t.Cancelar;
        TxtCopias.Text = "Quantas cópias?";
        // An empty QR text, or one starting with "Aponte a câmera", is replaced by the standard
        // scan prompt.
        TxtLeiaQr.Text = string.IsNullOrWhiteSpace(t.LeiaQrCode) || t.LeiaQrCode.StartsWith("Aponte a câmera", StringComparison.Ordinal)
            ? "Escaneie o QR code para receber a foto"
            : t.LeiaQrCode;
        TxtTituloFinal.Text = t.FotoPronta;
        BtnConcluir.Content = t.Concluir;
        BtnEmail.Content = t.EmailBotao;
        TxtToqueModelo.Text = t.ToqueNoModelo;
        PrepararPrevias();

        // Aparência do evento: fundo das telas, textos sobre o fundo e a tela de compartilhar.
        _fundosEvento = (ev, cfg);
        // The event and config pair is kept in a field. The start background is requested at 2560
        // and picked for portrait or landscape through TelaEmPe.
        ImgFundoInicio.Source = ImagemDoEvento(ev, AparenciaTelas.FundoInicio(cfg, TelaEmPe), 2560);
        AplicarAparencia(ev, cfg, corFundo);
        ImgLogoInicio.Visibility = LogoIxtaLiaNoInicio(cfg) ? Visibility.Visible : Visibility.Collapsed;
        AplicarModoEspelho();
    }

    /// <summary>
    /// With a blend fraction from 0 to 1 each channel stays between the two colours, and the byte
    /// cast truncates any fraction.
    /// </summary>
    private static Color Misturar(Color cor, Color com, double quanto) => Color.FromRgb(
        (byte)(cor.R + (com.R - cor.R) * quanto),
        (byte)(cor.G + (com.G - cor.G) * quanto),
        (byte)(cor.B + (com.B - cor.B) * quanto));

    internal static Color Cor(string? texto, Color padrao)
    {
        // Empty text or any text the converter rejects gives the default, so a bad colour in the
        // config never stops the event from loading.
        try { return string.IsNullOrWhiteSpace(texto) ? padrao : (Color)ColorConverter.ConvertFromString(texto); }
        catch { return padrao; }
    }

    private void MostrarSomente(UIElement painel)
    {
        // A animação e o logo da tela inicial só valem nela: ao sair, param.
        if (_animacaoInicialTocando && painel != PainelInicio)
        {
            PararAnimacao();
        }

        if (painel != PainelInicio)
        {
            PararLogoInicio();
        }

        // Exactly the requested panel is shown and all others are collapsed; a panel missing from
        // this list would leave every listed panel hidden.
        foreach (UIElement elemento in new UIElement[]
        {
            PainelGaleria,
            PainelEnquadrar,
            PainelEnfeitar,
            PainelBloqueio,
            PainelAbertura,
            PainelInicio,
            PainelEscolha,
            PainelTermo,
            PainelCadastro,
            PainelCaptura,
            PainelRevisao,
            PainelProcessando,
            PainelFinal,
            PainelMensagem
        })
        {
            elemento.Visibility = ReferenceEquals(elemento, painel) ? Visibility.Visible : Visibility.Collapsed;
        }

        // The camera counts as stopped only on the start or lock screen with no session and no
        // preview running.
        AvisarCameraParada((ReferenceEquals(painel, PainelInicio) || ReferenceEquals(painel, PainelBloqueio)) &&
            !_sessaoEmAndamento && !_previaAtiva);
        AoTrocarTela(painel);
    }

    /// <summary>
    /// A troca de webcam só é liberada com a cabine parada (tela inicial ou bloqueio, sem sessão nem prévia).
    /// </summary>
    private void AvisarCameraParada(bool parada)
    {
        // Only the webcam implementation has this switch; other camera types ignore the call.
        if (_contexto.Camera is Cabine.App.Camera.CameraWebcam webcam)
        {
            webcam.PodeTrocarDeWebcam = parada;
        }
    }

    private void MostrarInicio()
    {
        // When locked, the live view is switched off and its layer hidden before the lock panel
        // shows, and the countdown is drawn at once.
        if (Bloqueado)
        {
            // Bloqueia por cima de tudo: desliga a prévia e mostra o painel de bloqueio.
            Camera.DesligarLiveView();
            CamadaLiveView.Visibility = Visibility.Collapsed;
            TxtBloqueioTitulo.Text = Config.Bloqueio.Titulo;
            TrocarMarcaIxtaLia(ImgLogoBloqueio);
            TxtBloqueioMensagem.Text = Config.Bloqueio.Mensagem;
            MostrarSomente(PainelBloqueio);
            AtualizarBloqueio();
            return;
        }

        var cfg = Evento?.Config;
        var comLiveView = cfg?.LiveViewNaTelaInicial ?? false;
        if (comLiveView)
        {
            AplicarTransformacoes(ImgLiveView, cfg!.EspelharTela);
            // On the start screen the live view uses the screen's own aspect ratio.
            AjustarMolduraLiveView(Tela.Width / Tela.Height);
            Camera.LigarLiveView();
        }
        else
        {
            Camera.DesligarLiveView();
            ImgLiveView.Source = null;
            if (_imgPoseAoVivo is not null)
                _imgPoseAoVivo.Source = null; // sem pose ao vivo, também
        }
        UsarArteAoVivo(false); // a arte ao vivo não aparece na tela inicial

        // The live view layer is visible only when the event asks for live view on the start
        // screen.
        CamadaLiveView.Visibility = comLiveView ? Visibility.Visible : Visibility.Collapsed;
        MostrarSomente(PainelInicio);
        AtualizarTelaInicialEspelho();
        AtualizarPilhaGaleria();
    }
}
