/*
 * Drives the kiosk's start screen and session lifecycle. A hidden corner button, held down, shows
 * a counter card built from the event's folders. A timer-driven printer read and callbacks for
 * cancelled print jobs keep a remaining-paper figure that mixes a printer reading with a local
 * estimate. Start-screen touches or the action key launch one session at a time. Fields shared
 * across these paths hold the printer reading and a flag marking it as locally decremented, the
 * session-in-progress flag, and the session's cancellation source and pending completion sources.
 * The Iniciar* and Ligar* methods attach handlers and must run before the controls and timers are
 * used.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Cabine.App.Impressao;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Opens a SkiaSharp codec to get the pixel size without decoding the image, then asks
    /// Formatos.Detectar for the matching format, passing 0.08 as its third argument. A missing
    /// codec or a zero size returns null. Any exception is logged and also returns null, so this
    /// never throws.
    /// </summary>
    private static FormatoArte? FormatoDoArquivo(string arquivo)
    {
        try
        {
            // The using declaration disposes the codec on every path, including the early null
            // return.
            using var codec = SKCodec.Create(arquivo);
            if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
            {
                return null;
            }

            return Formatos.Detectar(codec.Info.Width, codec.Info.Height, 0.08);
        }
        catch (Exception ex)
        {
            Log.Aviso("Reimpressão: não foi possível ler o tamanho de " + arquivo + ".", ex);
            return null;
        }
    }

    /// <summary>Atalhos discretos da operadora: quase transparentes, acendem só enquanto pressionados.</summary>
    private void PrepararAtalhos()
    {
        // Both operator buttons get the same stay-dim-until-pressed behaviour.
        foreach (var atalho in new[] { BotaoConfiguracoes, BotaoContador })
        {
            atalho.Opacity = OpacidadeAtalho;
            atalho.PreviewMouseLeftButtonDown += (_, _) => atalho.Opacity = 1;
            atalho.PreviewMouseLeftButtonUp += (_, _) => atalho.Opacity = OpacidadeAtalho;
            // Leaving the button while it still holds capture, as the counter button does while
            // held, must not dim it. Losing capture restores the dim state instead.
            atalho.MouseLeave += (_, _) => { if (!atalho.IsMouseCaptured) { atalho.Opacity = OpacidadeAtalho; } };
            atalho.LostMouseCapture += (_, _) => atalho.Opacity = OpacidadeAtalho;
        }
    }

    private void IniciarContador()
    {
        PrepararAtalhos();

        // The timer polls every 200 ms at input priority instead of firing once. This lets
        // AtualizarContador compare the elapsed hold time with SegurarContador and keep the
        // figures fresh while the button stays down.
        _timerContador = new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Input, (_, _) => AtualizarContador(), Dispatcher);

        BotaoContador.MouseLeftButtonDown += (_, e) =>
        {
            // Marking the press as handled stops it from bubbling to the elements behind the
            // button.
            e.Handled = true;
            _contadorPressionadoEm = DateTime.UtcNow;
            // Capture makes the release reach this button even if the finger slides off it, so
            // SoltarContador still runs and hides the card.
            BotaoContador.CaptureMouse();
            _timerContador.Start();
        };
        BotaoContador.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            SoltarContador();
        };
        BotaoContador.LostMouseCapture += (_, _) => SoltarContador();
    }

    /// <summary>
    /// Reached from both button-up and lost-capture. ReleaseMouseCapture raises LostMouseCapture,
    /// which re-enters this method; by then the capture check fails, so nothing repeats.
    /// </summary>
    private void SoltarContador()
    {
        _contadorPressionadoEm = null;
        _timerContador?.Stop();
        if (BotaoContador.IsMouseCaptured)
        {
            BotaoContador.ReleaseMouseCapture();
        }
        CartaoContador.Visibility = Visibility.Collapsed;
    }

    /// <summary>Mostra o cartão do contador depois de o botão ficar pressionado pelo tempo de segurar.</summary>
    private void AtualizarContador()
    {
        // The card needs three things: the button is down, it has been held for at least
        // SegurarContador, and an event is loaded. For example, with a two-second hold the card
        // would first appear on about the tenth 200 ms tick.
        if (_contadorPressionadoEm is not { } pressionadoEm || DateTime.UtcNow - pressionadoEm < SegurarContador || Evento is not { } evento)
        {
            return;
        }

        try
        {
            // A session file counts as today's when its name starts with today's eight-digit local
            // date, compared ordinally.
            var hoje = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var pastaDigital = _contexto.Repositorio.PastaDigital(evento);
            // Sessions are the .jpg files in the digital folder and photos are the .jpg files in
            // the originals folder. A missing folder counts as zero instead of throwing.
            var sessoes = Directory.Exists(pastaDigital)
                ? Directory.EnumerateFiles(pastaDigital, "*.jpg").Select(f => Path.GetFileName(f)).OfType<string>().ToList()
                : new List<string>();
            var pastaOriginais = _contexto.Repositorio.PastaOriginais(evento);
            var fotos = Directory.Exists(pastaOriginais) ? Directory.EnumerateFiles(pastaOriginais, "*.jpg").Count() : 0;
            var sessoesHoje = sessoes.Count(n => n.StartsWith(hoje, StringComparison.Ordinal));

            TxtContadorImpressoes.Text = _contexto.Estado.TotalImpressoes.ToString("N0");
            // A leading tilde marks the paper figure as the local estimate. When a printer reading
            // is held, the tilde is dropped and the source note is added.
            TxtContadorDetalhe.Text = $"{sessoes.Count:N0} sessões ({sessoesHoje:N0} hoje) · {fotos:N0} fotos · papel: {(PapelDaDnp ? "" : "~")}{PapelRestante} impressões{(PapelDaDnp ? " (lido da DNP)" : "")}";
            CartaoContador.Visibility = Visibility.Visible;
        }
        catch (Exception ex) { Log.Aviso("Falha ao mostrar o contador.", ex); }
    }

    /// <summary>Entrada animada do logo na tela inicial; sem vídeo disponível, fica a imagem estática.</summary>
    private void TocarLogoInicio()
    {
        // Settings come from the event-backgrounds tuple when it is set, otherwise from the loaded
        // event; either can be null.
        var cfg = _fundosEvento?.Item2 ?? Evento?.Config;
        // Orientation chooses both the clip and the logo geometry used to place the tap prompt.
        var deitado = Raiz.ActualWidth > Raiz.ActualHeight;
        string? video = null;
        try
        {
            // The clip is used only when the logo setting is on and live view is not shown on the
            // start screen. Otherwise, or if the lookup throws, video stays null and the static
            // images are restored.
            if (LogoIxtaLiaNoInicio(cfg) && cfg?.LiveViewNaTelaInicial != true)
            {
                video = BibliotecaAnimacoes.LogoInicio(deitado);
            }
        }
        catch (Exception ex) { Log.Aviso("Entrada do logo indisponível.", ex); }

        if (video is null)
        {
            PararLogoInicio();
            return;
        }

        ImgLogoInicio.Visibility = Visibility.Collapsed;
        ImgFundoInicio.Visibility = Visibility.Collapsed;
        PosicionarToqueAbaixoDoLogo(deitado ? VideoLogoDeitado : VideoLogoEmPe);

        // The prompt fades in over 0.6 s, starting SegundosAteOLogo seconds after the clip begins.
        // HoldEnd keeps it visible after the fade.
        BlocoTocar.Opacity = 0;
        BlocoTocar.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.6))
        {
            BeginTime = TimeSpan.FromSeconds(SegundosAteOLogo),
            FillBehavior = FillBehavior.HoldEnd,
        });

        try
        {
            // The flag is set before playback so the MediaEnded handler and PararLogoInicio treat
            // the clip as active.
            _logoInicioTocando = true;
            VideoLogoInicio.Source = new Uri(video);
            VideoLogoInicio.Visibility = Visibility.Visible;
            VideoLogoInicio.Position = TimeSpan.Zero;
            VideoLogoInicio.Play();
        }
        catch (Exception ex)
        {
            Log.Aviso("Entrada do logo com problema: " + video, ex);
            PararLogoInicio();
        }
    }

    /// <summary>Coloca o convite de tocar logo abaixo do logo do vídeo, que preenche a tela.</summary>
    private void PosicionarToqueAbaixoDoLogo((double Largura, double Altura, double BaseDoLogo) logo)
    {
        // The clip is scaled to cover the screen, using the larger ratio, and stays centred. The
        // logo's base in clip units is mapped to screen units, plus a gap of 70 scaled the same
        // way. Example: a 1080x1920 screen and a 1080x1920 clip with base 1200 give scale 1 and
        // 960 + 240 + 70 = 1270.
        var largura = Tela.Width;
        var altura = Tela.Height;
        var escala = Math.Max(largura / logo.Largura, altura / logo.Altura);
        var baseDoLogo = altura / 2 + (logo.BaseDoLogo - logo.Altura / 2) * escala + 70 * escala;

        BlocoTocar.UpdateLayout();
        // Uses the measured height once layout has produced one; otherwise falls back to 280.
        var alturaBloco = BlocoTocar.ActualHeight > 0 ? BlocoTocar.ActualHeight : 280;
        // Continuing the example, with a 280-high block the top margin is 2*(1270-960)+280 = 900.
        // The margin is clamped to zero when the base sits more than half the block height above
        // the centre.
        BlocoTocar.Margin = new Thickness(60, Math.Max(0, 2 * (baseDoLogo - altura / 2) + alturaBloco), 60, 0);
    }

    private void PararLogoInicio()
    {
        // There is nothing to undo when the clip is neither flagged as playing nor visible.
        if (!_logoInicioTocando && VideoLogoInicio.Visibility != Visibility.Visible)
        {
            return;
        }

        _logoInicioTocando = false;
        // Passing null removes the delayed fade, so the prompt shows fully at once instead of
        // waiting for the animation.
        BlocoTocar.BeginAnimation(UIElement.OpacityProperty, null);
        BlocoTocar.Opacity = 1;
        try
        {
            VideoLogoInicio.Stop();
            VideoLogoInicio.Source = null;
        }
        catch (Exception ex) { Log.Aviso("Falha ao parar a entrada do logo.", ex); }

        VideoLogoInicio.Visibility = Visibility.Collapsed;
        ImgFundoInicio.Visibility = Visibility.Visible;
        // The static logo comes back only when the logo setting allows it. The settings are
        // resolved the same way as in TocarLogoInicio.
        ImgLogoInicio.Visibility = LogoIxtaLiaNoInicio(_fundosEvento?.Item2 ?? Evento?.Config) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LigarLogoInicio()
    {
        // At the end the clip is paused rather than stopped, so its last frame stays on screen
        // while the flag is set.
        VideoLogoInicio.MediaEnded += (_, _) =>
        {
            if (_logoInicioTocando)
            {
                VideoLogoInicio.Pause();
            }
        };
        // A playback failure falls back to the static images and then calls PosicionarParaEspelho.
        VideoLogoInicio.MediaFailed += (_, e) =>
        {
            Log.Aviso("Entrada do logo com problema.", e.ErrorException);
            PararLogoInicio();
            PosicionarParaEspelho();
        };
    }

    internal Cabine.App.Impressao.LeituraDnp LeituraDnpAtual => _leituraDnp;

    /// <summary>
    /// Impressões restantes a mostrar: a contagem lida da DNP e, sem ela, a nossa estimativa.
    /// </summary>
    internal int PapelRestante => LeituraDnpAtual?.Restantes ?? Config.Papel.Restantes;

    /// <summary>
    /// This stays true after local decrements, as long as any printer reading is held.
    /// </summary>
    internal bool PapelDaDnp => _leituraDnp != null;

    /// <summary>
    /// The threshold is inclusive. With AvisarQuandoRestar at 20, exactly 20 remaining already
    /// counts as running low.
    /// </summary>
    private bool PapelAcabando => PapelRestante <= Config.Papel.AvisarQuandoRestar;

    private void IniciarPapel()
    {
        BtnPapelTrocado.Click += (_, _) => RegistrarPapelTrocado();
        // Marking taps on the no-paper panel as handled keeps them from bubbling to the elements
        // behind it.
        PainelSemPapel.MouseLeftButtonUp += (_, e) => e.Handled = true;

        // The timer ticks every 20 s, but LerDnpSePossivelAsync applies its own interval and busy
        // checks, so many ticks return without reading.
        _timerDnp = new DispatcherTimer(TimeSpan.FromSeconds(20), DispatcherPriority.Background, async (_, _) => await LerDnpSePossivelAsync(), Dispatcher);
        _timerDnp.Start();

        // The refund is queued on the dispatcher so it runs on the UI thread, which owns the
        // config, state and controls it changes.
        _contexto.Impressao.TrabalhoDesistido += (nome, copias) => Dispatcher.BeginInvoke(DispatcherPriority.Background, () => EstornarImpressao(nome, copias));
    }

    /// <summary>
    /// Devolve à contagem do papel e do evento uma impressão que não saiu.
    /// </summary>
    private void EstornarImpressao(string nomeTrabalho, int copias)
    {
        try
        {
            // Zero or negative copies change nothing.
            if (copias <= 0) { return; }

            // Sheets used since the last roll change drop by the refunded copies, clamped at zero.
            // For example, 3 used and 5 refunded leaves 0.
            Config.Papel.FolhasDesdeTroca = Math.Max(0, Config.Papel.FolhasDesdeTroca - copias);
            _contexto.SalvarConfig();

            // Jobs whose names start with PrefixoTrabalhoTeste restore only paper; the event
            // statistics and the heartbeat are left alone for them.
            if (!nomeTrabalho.StartsWith(PrefixoTrabalhoTeste, StringComparison.Ordinal))
            {
                _contexto.Estado.RegistrarFalhaImpressao(copias);
                _contexto.SalvarEstado();
                _sinalVida?.Acordar();
            }

            // A leitura da DNP já descontada localmente recebe as folhas de volta.
            if (_leituraDnp is not null && _leituraDnpDescontada)
            {
                _leituraDnp = _leituraDnp with { Restantes = _leituraDnp.Restantes + copias };
            }

            Log.Info($"Impressão não saiu ({nomeTrabalho}): {copias} folha(s) devolvida(s) à contagem do papel e do evento.");
            AtualizarIndicadores();
        }
        catch (Exception ex) { Log.Aviso("Falha ao devolver a contagem de uma impressão que não saiu.", ex); }
    }

    private async Task LerDnpSePossivelAsync(bool forcar = false)
    {
        // Unless forced, a read is skipped when the last one is newer than IntervaloLeituraDnp, or
        // when a session, the operator panel or queued print jobs are active. Forcing never
        // bypasses the in-progress guard.
        if (_lendoDnp || (!forcar && DateTime.UtcNow - _leituraDnpEm < IntervaloLeituraDnp)) { return; }
        if (!forcar && (_sessaoEmAndamento || _operadorAberto || _contexto.Impressao.UltimoStatus.TrabalhosNaFila > 0)) { return; }

        // The guard is set after the checks and cleared in finally, so an exception from the read
        // cannot leave later reads blocked.
        _lendoDnp = true;
        try
        {
            var leitura = await StatusDnp.LerIsoladoAsync(_contexto.PastaDados);
            // The timestamp advances even when the read returns null, so a failed read waits a
            // full interval before the next unforced attempt.
            _leituraDnpEm = DateTime.UtcNow;
            if (leitura is not null)
            {
                if (_leituraDnp?.Restantes != leitura.Restantes)
                {
                    Log.Info($"DNP: restam {leitura.Restantes} impressões (série {leitura.Serie}).");
                }

                _leituraDnp = leitura;
                // A fresh reading replaces any locally decremented one and clears the flag, so the
                // printer's own figure counts again for the no-paper check.
                _leituraDnpDescontada = false;
            }
            AtualizarIndicadores();
        }
        finally { _lendoDnp = false; }
    }

    /// <summary>Lê a contagem da DNP agora, fora do intervalo.</summary>
    internal Task LerDnpAgoraAsync() => LerDnpSePossivelAsync(forcar: true);

    /// <summary>Desconta o que acabou de ser impresso até a próxima leitura da DNP.</summary>
    private void DescontarLeituraDnp(int folhas)
    {
        if (_leituraDnp is not null)
        {
            // For example, a reading of 2 with 3 sheets printed becomes 0. The flag marks it as
            // decremented until the next read replaces it.
            _leituraDnp = _leituraDnp with { Restantes = Math.Max(0, _leituraDnp.Restantes - folhas) };
            _leituraDnpDescontada = true;
        }
    }

    private void RegistrarPapelTrocado()
    {
        // The old reading is dropped and its timestamp reset. _papelTrocadoEm starts the grace
        // period in which AtualizarAvisoSemPapel keeps the panel hidden.
        Config.Papel.RegistrarTroca();
        _contexto.SalvarConfig();
        _papelTrocadoEm = DateTime.UtcNow;
        _leituraDnp = null;
        _leituraDnpDescontada = false;
        _leituraDnpEm = DateTime.MinValue;
        PainelSemPapel.Visibility = Visibility.Collapsed;
        Log.Info("Papel trocado (aviso da tela inicial).");
        // The forced read runs without being awaited; its task is discarded.
        _ = LerDnpSePossivelAsync(true);
    }

    /// <summary>
    /// Mostra o painel "sem papel" quando a impressora ou a leitura da DNP dizem que o rolo acabou; com só a
    /// estimativa zerada, avisa a operadora sem bloquear.
    /// </summary>
    private void AtualizarAvisoSemPapel()
    {
        var evento = Evento;
        var imprime = evento is not null && evento.Config.UsaImpressao;

        // A locally decremented reading never triggers the panel. Only an unmodified printer
        // reading of zero or less does.
        var semPapelDnp = _leituraDnp is not null && !_leituraDnpDescontada && !(_leituraDnp.Restantes > 0);
        var semPapel = _contexto.Impressao.UltimoStatus.SemPapel || semPapelDnp;
        // The panel shows only for events that print, and not within GraçaDepoisDaTroca of a roll
        // change.
        var mostrar = imprime && semPapel && DateTime.UtcNow - _papelTrocadoEm > GraçaDepoisDaTroca;
        PainelSemPapel.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;

        // When only the estimate has run out, a non-blocking operator notice is queued instead. It
        // rechecks the conditions when it runs and leaves any existing notice text in place.
        if (imprime && !mostrar && PapelRestante <= 0)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                try
                {
                    if (PapelRestante <= 0 && PainelSemPapel.Visibility != Visibility.Visible && string.IsNullOrEmpty(TxtAvisoOperador.Text))
                    {
                        TxtAvisoOperador.Text = "Papel deve estar acabando (estimativa). Confira o rolo e toque em Troquei o papel.";
                        AvisoOperador.Visibility = Visibility.Visible;
                    }
                }
                catch
                {
                }
            });
        }
    }

    /// <summary>Toques logo depois do fim de uma sessão não abrem outra.</summary>
    private bool LogoDepoisDoFimDaSessao => Environment.TickCount64 - _sessaoTerminouEm < 1500;

    private void AoTocarInicio()
    {
        if (LogoDepoisDoFimDaSessao) { return; }

        // The task is not awaited. IniciarSessaoAsync catches session errors itself and always
        // returns to the start screen.
        IniciarSessaoAsync();
    }

    /// <summary>
    /// Mede o espaço livre do disco dos eventos, no máximo uma vez por minuto salvo quando forçado.
    /// </summary>
    private void ConferirDisco(Evento? evento, bool forcar = false)
    {
        if (!forcar && DateTime.UtcNow - _discoConferidoEm < TimeSpan.FromMinutes(1))
        {
            return;
        }

        // The time is stamped before measuring, so a failed measurement also waits a minute before
        // the next unforced try.
        _discoConferidoEm = DateTime.UtcNow;
        try
        {
            var pasta = evento is not null ? _contexto.Repositorio.Pasta(evento) : _contexto.Repositorio.PastaRaiz;
            var raiz = Path.GetPathRoot(Path.GetFullPath(pasta));
            // Paths with no root and network-share roots clear both the figure and the warning
            // instead of being measured.
            if (string.IsNullOrEmpty(raiz) || raiz.StartsWith(@"\\", StringComparison.Ordinal))
            {
                _discoLivre = null;
                _avisoDisco = null;
                return;
            }

            var drive = new DriveInfo(raiz);
            var livre = drive.AvailableFreeSpace;
            var aviso = PainelDono.AvisoDisco(livre, drive.Name);
            // A warning is logged only when its text changes, so an ongoing low-disk condition is
            // not written every minute.
            if (aviso is not null && aviso != _avisoDisco)
            {
                Log.Aviso(aviso + " (pasta dos eventos: " + pasta + ")");
            }
            _discoLivre = livre;
            _avisoDisco = aviso;
        }
        catch (Exception ex)
        {
            _discoLivre = null;
            _avisoDisco = null;
            // A falta do aviso não pode derrubar a estação: ir em frente é o de sempre.
            Log.Aviso("Não foi possível medir o espaço livre do disco dos eventos.", ex);
        }
    }

    private void AoTeclaAcao()
    {
        // Outside a session the key starts one, with the same post-session cooldown as a touch.
        // Inside a session it acts only on whichever of the review or final screens is visible.
        if (!_sessaoEmAndamento)
        {
            if (!LogoDepoisDoFimDaSessao)
            {
                _ = IniciarSessaoAsync();
            }
            return;
        }

        if (PainelRevisao.Visibility == Visibility.Visible)
        {
            // Answers the pending review with false. TrySetResult makes repeated presses harmless.
            _respostaRevisao?.TrySetResult(false);
        }
        else if (PainelFinal.Visibility == Visibility.Visible)
        {
            _fimTelaFinal?.TrySetResult(true);
        }
    }

    private void CancelarSessao()
    {
        // Cancels the token that IniciarSessaoAsync passed to ExecutarSessaoAsync. The field is
        // null outside a session, so this call then does nothing.
        _cancelamentoSessao?.Cancel();
        // Escolhas e finais em aberto liberam a sessão em espera: não ficam pendurados eternamente.
        _escolhaModelo?.TrySetResult(null);
        _fimTelaFinal?.TrySetResult(true);
    }

    // ------------------ loop do fluxo do cliente ------------------
    private async Task IniciarSessaoAsync()
    {
        // The no-paper panel is dropped when the current event does not print, so a leftover panel
        // cannot block sessions for it.
        if (PainelSemPapel.Visibility == Visibility.Visible)
        {
            var imprime = Evento?.Config.UsaImpressao == true;
            if (!imprime)
            {
                PainelSemPapel.Visibility = Visibility.Collapsed;
            }
        }

        // Only one session at a time, and none while the operator panel, the preview or the lock
        // is active, or while the panel still shows.
        if (_sessaoEmAndamento || _operadorAberto || _previaAtiva || Bloqueado || PainelSemPapel.Visibility == Visibility.Visible)
        {
            return;
        }

        // The flag is set before the first await, so a second touch arriving in the meantime is
        // rejected by the check above.
        _sessaoEmAndamento = true;
        AvisarCameraParada(false);

        _contexto.Atualizacao.SessaoComecou();

        _semFotoDigital = false;
        _imprimirComAnimacao = false;
        PararAnimacao();

        _cancelamentoSessao = new CancellationTokenSource();
        var cancelamento = _cancelamentoSessao.Token;
        try
        {
            await ExecutarSessaoAsync(cancelamento);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Sessão cancelada.");
        }
        catch (Exception ex)
        {
            Log.Erro("Erro inesperado na sessão; voltando ao início.", ex);
            // Uses CancellationToken.None so the message still shows whatever state the session
            // token is in.
            await MensagemAsync("Ops! Algo deu errado. Vamos começar de novo.", 3, CancellationToken.None);
        }
        finally
        {
            // Cleanup always runs: it clears the session flag, records the end time for the
            // cooldown, resets the per-session fields and disposes the token source.
            _sessaoEmAndamento = false;
            _sessaoTerminouEm = Environment.TickCount64;
            _semFotoDigital = false;
            _contexto.Atualizacao.SessaoTerminou();

            GravarCadastroPendente("");

            _cancelamentoSessao.Dispose();
            _cancelamentoSessao = null;

            FlashBranco.Opacity = 0;
            PararVideo();
            PararAnimacao();
            _arteAoVivo = null;
            _fotosDaSessao = null;
            UsarArteAoVivo(false);

            // A failure while returning to the start screen is logged here so the finally block
            // itself does not throw.
            try
            {
                MostrarInicio();
            }
            catch (Exception ex)
            {
                Log.Erro("Falha ao voltar à tela inicial.", ex);
            }
        }
    }
}
