/*
 * Plays the video clips of the kiosk and mirror screen and builds the screen where guests pick a
 * background. Clips are drawn per letter from shuffled queues and played on the animation layer. A
 * clip gets a few seconds to open before it is skipped. The idle screen runs a loop that keeps
 * drawing clips until it is stopped or no clip will open. Shared fields link the methods:
 * `_animacao` holds the token source of the clip now playing, `_rodizioInicial` and
 * `_animacaoInicialTocando` hold the idle loop, and `_iniciaisComProblema` records idle clips that
 * failed. Background previews are rendered in parallel on worker threads, then laid out as cards,
 * and the code waits for a tap or a timeout.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Cabine.App.Infra;
using Cabine.Core.Camera;
using Cabine.Core.Config;
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using System.Linq;
using System;
using SkiaSharp;
using Microsoft.Win32;
using Button = System.Windows.Controls.Button;
using Path = System.IO.Path;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace Cabine.App;

public partial class MainWindow
{
    /// <summary>
    /// Aplica o modo espelho: procura sozinho a pasta das animações se a configurada não servir,
    /// pinta o fundo de preto no espelho e descarta os sorteios já feitos.
    /// </summary>
    private void AplicarModoEspelho()
    {
        // If the configured folder fails the check, the app data "Animacoes" folder is searched.
        // The result's first item is saved to the config and logged only when the result matches
        // `{ Item2: false }`.
        if (!BibliotecaAnimacoes.PastaValida(Animacoes.Pasta))
        {
            var proprio = BibliotecaAnimacoes.Localizar(Path.Combine(_contexto.PastaDados, "Animacoes"),
                Array.Empty<string>());
            if (proprio is { Item2: false } publico)
            {
                Animacoes.Pasta = publico.Item1;
                BibliotecaAnimacoes.Sugerir(Animacoes);
                _contexto.SalvarConfig();
                Log.Info($"Animações do espelho encontradas sozinhas: {publico.Item1}");
            }
        }

        // `??=` captures the window's own background on the first call only, so leaving mirror
        // mode can restore it.
        _fundoNormal ??= Raiz.Background;
        Raiz.Background = ModoEspelho ? Brushes.Black : _fundoNormal;
        // Emptying the queues and the failed-clip set makes the next draw read the folder again,
        // because it may have just changed.
        _sacolasAnimacao.Clear();
        _iniciaisComProblema.Clear();
        // Stops a running idle loop; `AtualizarTelaInicialEspelho` starts a new one when the start
        // screen is shown again.
        if (_animacaoInicialTocando) PararAnimacao();
    }

    /// <summary>
    /// Sorteia um clipe da letra por sacola: cada clipe toca uma vez antes de algum se repetir, e o último
    /// de uma sacola não abre a seguinte. Sortear na hora tocaria duas vezes o mesmo num lote pequeno.
    /// </summary>
    /// <returns>O caminho do clipe que o totem vai tocar, ou nulo se a etapa ficar sem vídeo.</returns>
    private string SortearAnimacao(string letra, bool telaInicial = false)
    {
        // The idle screen is gated by `InicioComAnimacao` and the steps by `EspelhoComAnimacoes`.
        // A blank letter also gives no clip.
        if (!(telaInicial ? InicioComAnimacao : EspelhoComAnimacoes) || string.IsNullOrWhiteSpace(letra)) return null;
        try
        {
            // Only the before-photo letter honours the event's disabled list. For any other letter
            // the list is null, so nothing is removed.
            var desligadas = letra.Equals(Animacoes.LetraAntesDaFoto, StringComparison.OrdinalIgnoreCase)
                ? Evento?.Config.AnimacoesDesligadas : null;
            // The key joins type, letter and disabled list, so a change to either list or type
            // starts a fresh queue. Example: type X, letter "a", nothing disabled gives "X|a|".
            var chave = $"{TipoAnimacoes}|{letra}|{string.Join(",", desligadas ?? [])}";
            // A missing or empty queue is rebuilt. An empty queue means every clip of the last
            // round has already had its turn.
            if (!_sacolasAnimacao.TryGetValue(chave, out var sacola) || sacola.Count == 0)
            {
                var lote = BibliotecaAnimacoes.SemDesligadas(BibliotecaAnimacoes.PorLetra(Animacoes.Pasta, letra,
                    TipoAnimacoes), desligadas);
                // When nothing is left after filtering, no queue is stored, so the next call tries
                // the folder again.
                if (lote.Count == 0) return null;
                // Shuffles by sorting on random keys.
                var embaralhado = lote.OrderBy(_ => Random.Shared.Next()).ToList();
                // Example: the last round ended with C and the new shuffle is C, A, B. C moves to
                // the back, giving A, B, C, so it never plays twice in a row. A lone clip may
                // repeat.
                if (embaralhado.Count > 1 && _ultimaAnimacao.TryGetValue(chave, out var ultimo)
                    && embaralhado[0] == ultimo)
                {
                    embaralhado.RemoveAt(0);
                    embaralhado.Add(ultimo);
                }

                sacola = new Queue<string>(embaralhado);
                _sacolasAnimacao[chave] = sacola;
            }

            // The clip is dequeued before its file is checked. A deleted file uses up its turn and
            // gives null, while the queue keeps advancing.
            var escolhida = sacola.Dequeue();
            _ultimaAnimacao[chave] = escolhida;
            // Null here also ends the idle loop, which treats any null draw as no video.
            return File.Exists(escolhida) ? escolhida : null;
        }
        catch (Exception erro)
        {
            // Any failure while drawing is logged and treated as a step without video.
            Log.Aviso($"Não foi possível sortear a animação \"{letra}\".", erro);
            return null;
        }
    }

    /// <summary>Qual clipe a tela inicial toca quando a animação dela é fixa; nulo se não houver.</summary>
    private string AnimacaoInicial()
    {
        if (!InicioComAnimacao) return null;
        // Any error from the lookup of the fixed clip is logged and turned into null.
        try { return BibliotecaAnimacoes.Inicial(Animacoes, TipoAnimacoes); }
        catch (Exception erro)
        {
            Log.Aviso("Animação da tela inicial indisponível.", erro);
            return null;
        }
    }

    /// <summary>O caminho da animação de uma etapa, ou nulo se a etapa fica sem vídeo.</summary>
    private string AnimacaoDaEtapa(string arquivo, bool telaInicial = false, string inclusa = null)
    {
        if (!(telaInicial ? InicioComAnimacao : EspelhoComAnimacoes)) return null;
        try
        {
            // When `inclusa` is given, the lookup goes through `Etapa` with it; otherwise
            // `Caminho` uses only the file name.
            return inclusa != null
                ? BibliotecaAnimacoes.Etapa(Animacoes, arquivo, TipoAnimacoes, inclusa)
                : BibliotecaAnimacoes.Caminho(Animacoes, arquivo, TipoAnimacoes);
        }
        catch (Exception erro)
        {
            Log.Aviso($"Animação indisponível: {arquivo}", erro);
            return null;
        }
    }

    /// <summary>
    /// Reposiciona os elementos que mudam de lugar entre o totem e o espelho: no espelho, a barra de
    /// cancelar, a escolha e as miniaturas sobem para longe da borda de baixo.
    /// </summary>
    private void PosicionarParaEspelho()
    {
        var espelho = ModoEspelho;
        BlocoTocar.VerticalAlignment = VerticalAlignment.Center;
        BlocoTocar.Margin = new Thickness(60, 260, 60, 0);
        ImgLogoInicio.Margin = new Thickness(0, 0, 0, 300);
        // Offsets scale with screen height. Example: with a 1920 height, the bottom bar sits 576
        // up in the mirror and 30 up on the kiosk.
        var margemBarra = espelho ? Math.Round(Tela.Height * 0.30) : 30;
        BtnCancelarCaptura.Margin = new Thickness(44, 0, 0, margemBarra);
        // At a 1920 height the choice panel gets about 154 at the top and 576 at the bottom in the
        // mirror.
        PainelEscolha.Margin = espelho ? new Thickness(0, Math.Round(Tela.Height * 0.08), 0,
            Math.Round(Tela.Height * 0.30)) : new Thickness(0);
        // In the mirror the choice-screen cancel button moves into row 2, centred at the top. On
        // the kiosk it spans rows 0 to 2 at the bottom left.
        Grid.SetRow(BtnCancelarEscolha, espelho ? 2 : 0);
        Grid.SetRowSpan(BtnCancelarEscolha, espelho ? 1 : 3);
        BtnCancelarEscolha.HorizontalAlignment =
            espelho ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        BtnCancelarEscolha.VerticalAlignment =
            espelho ? VerticalAlignment.Top : VerticalAlignment.Bottom;
        BtnCancelarEscolha.Margin = espelho ? new Thickness(0, 0, 0, 0) : new Thickness(50, 0, 40, margemBarra);
        // At a 1920 height the thumbnails sit 480 above the bottom edge in the mirror.
        CaixaMiniaturas.Margin = new Thickness(160, 0, 160, espelho ? Math.Round(Tela.Height * 0.25) : margemBarra);
    }

    /// <summary>
    /// Monta a tela inicial: com animação, desliga a live view e começa o rodízio dos clipes; sem
    /// animação, mostra o bloco de tocar, o fundo e a logo animada.
    /// </summary>
    private void AtualizarTelaInicialEspelho()
    {
        PosicionarParaEspelho();
        AjustarMolduraLiveView(_proporcaoLiveView);
        // In rotating mode, at least one letter "a" clip must not have failed. In fixed mode, the
        // fixed clip must exist and not have failed. Once all have failed, the plain start screen
        // is used.
        var comAnimacao = InicioComAnimacao
            && (Animacoes.InicialTrocando
                ? BibliotecaAnimacoes.PorLetra(Animacoes.Pasta, "a", TipoAnimacoes).Any(v => !_iniciaisComProblema.Contains(v))
                : AnimacaoInicial() is { } esperado && !_iniciaisComProblema.Contains(esperado));
        BlocoTocar.Visibility = comAnimacao ? Visibility.Collapsed : Visibility.Visible;
        ImgFundoInicio.Visibility = comAnimacao ? Visibility.Collapsed : Visibility.Visible;
        // The logo shows only without animation. The config comes from the second item of
        // `_fundosEvento` when set, otherwise from the event.
        ImgLogoInicio.Visibility = !comAnimacao && LogoIxtaLiaNoInicio(_fundosEvento?.Item2 ?? Evento?.Config)
            ? Visibility.Visible : Visibility.Collapsed;
        foreach (var atalho in new[] { BotaoConfiguracoes, BotaoContador })
            atalho.Opacity = OpacidadeAtalho;
        if (!comAnimacao)
        {
            // Any running idle loop is stopped before the logo starts, so video and logo never
            // share the screen.
            if (_animacaoInicialTocando) PararAnimacao();
            TocarLogoInicio();
            return;
        }
        PararLogoInicio();
        // A loop that is already running is left alone, so repeated refreshes never start a second
        // one.
        if (_animacaoInicialTocando) return;
        Camera.DesligarLiveView();
        CamadaLiveView.Visibility = Visibility.Collapsed;
        // The flag is set before the loop is started without awaiting, so a re-entry returns early
        // at the check above.
        _animacaoInicialTocando = true;
        _ = RodarTelaInicialAsync();
    }

    /// <summary>Toca as animações da tela inicial enquanto ela estiver em repouso; se nenhuma abrir, a tela segue sem vídeo.</summary>
    private async Task RodarTelaInicialAsync()
    {
        // Each run owns its token source, and `_rodizioInicial` exposes it to `PararAnimacao`.
        // `using` disposes it when the method ends, which is why every `Cancel` call on it catches
        // `ObjectDisposedException`.
        using var rodizio = new CancellationTokenSource();
        try
        {
            _rodizioInicial = rodizio;
            var semVideo = false;
            int falhasSeguidas = 0;
            // The loop ends when `PararAnimacao` or a step play clears the flag, or when the run's
            // token is cancelled.
            while (_animacaoInicialTocando && !rodizio.IsCancellationRequested)
            {
                if (!Animacoes.InicialTrocando)
                {
                    // O clipe fixo toca sozinho e repetindo, até sair da tela.
                    var fixo = AnimacaoInicial();
                    if (fixo == null || _iniciaisComProblema.Contains(fixo)) { semVideo = true; break; }
                    // With `repetir`, the call returns true only when a later play cancelled it.
                    // Cancelling `rodizio` instead throws out to the outer catch.
                    if (await TocarAnimacaoAsync(fixo, repetir: true, cancelamento: rodizio.Token, telaInicial: true))
                        break;
                    // A fixed clip that failed is recorded, so `AtualizarTelaInicialEspelho` stops
                    // choosing video for it.
                    _iniciaisComProblema.Add(fixo);
                    semVideo = true;
                    break;
                }

                // O rodízio não termina sozinho: enquanto a tela estiver em repouso, um clipe só acaba quando
                // o próximo começa. A vez de um clipe que não abre vai para um que ainda não falhou. Só desiste
                // quando não resta nenhum.
                var video = SortearAnimacao("a", telaInicial: true);
                if (video == null) { semVideo = true; break; }
                // A failed clip only loses its turn: `continue` draws the next one while any good
                // clip remains. Draining the queue rebuilds it, so a good clip is reached.
                if (_iniciaisComProblema.Contains(video))
                {
                    if (BibliotecaAnimacoes.PorLetra(Animacoes.Pasta, "a", TipoAnimacoes).Any(v => !_iniciaisComProblema.Contains(v)))
                        continue;
                    semVideo = true;
                    break;
                }
                // True means the clip finished, hit the end-wait cap or was taken over. The
                // counter resets and the next clip is drawn.
                if (await TocarAnimacaoAsync(video, repetir: false, cancelamento: rodizio.Token, telaInicial: true))
                {
                    falhasSeguidas = 0;
                    continue;
                }
                _iniciaisComProblema.Add(video);
                // Três falhas seguidas é a pasta ruim, não um clipe: sai do ciclo em vez de dar em falha
                // depois de falha para sempre. Abrir um só já zera a conta.
                if (++falhasSeguidas >= 3) { semVideo = true; break; }
            }
            // Só volta ao início sem vídeo se este ciclo ainda manda na tela; um ciclo que já passou a
            // tela para outro não tem o que desfazer.
            if (semVideo && (object)_rodizioInicial == rodizio && _animacaoInicialTocando
                && !_sessaoEmAndamento && !_operadorAberto && !_previaAtiva
                && PainelInicio.Visibility == Visibility.Visible)
            {
                Log.Aviso("O vídeo da tela inicial não abriu; a tela inicial segue sem vídeo.", null);
                PararAnimacao();
                MostrarInicio();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception erro) { Log.Aviso("Falha nas animações da tela inicial.", erro); }
        finally { if ((object)_rodizioInicial == rodizio) _rodizioInicial = null; }
    }

    /// <summary>Corta a animação que estiver tocando, da tela inicial ou de uma etapa, e esconde a camada delas.</summary>
    private void PararAnimacao()
    {
        // Clearing the flag first makes the loop's `while` condition fail even if cancellation is
        // not seen yet.
        _animacaoInicialTocando = false;
        try { _rodizioInicial?.Cancel(); } catch (ObjectDisposedException) { }
        _rodizioInicial = null;
        // The field is swapped out before `Cancel`, so the cancelled play's `finally` sees it no
        // longer owns the layer. This method then stops the player and hides the layer itself.
        var animacao = _animacao;
        _animacao = null;
        try { animacao?.Cancel(); } catch (ObjectDisposedException) { }
        PararPlayer(VideoAnimacao);
        CamadaAnimacao.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Toca um clipe na camada das animações. Com <paramref name="repetir"/>, fica em laço até ser
    /// cancelado. Um clipe que não abra em alguns segundos é saltado e o retorno é <c>false</c>.
    /// </summary>
    private async Task<bool> TocarAnimacaoAsync(string video, bool repetir, CancellationToken cancelamento,
        bool telaInicial = false)
    {
        // Throws before touching the current play when the caller has already cancelled.
        cancelamento.ThrowIfCancellationRequested();
        // Picks the clip version for the screen's orientation, passing `!TelaEmPe`.
        video = BibliotecaAnimacoes.VersaoParaTela(video, !TelaEmPe);
        var problema = false;
        // Cancelling the previous play leaves one handler set driving `VideoAnimacao`; the
        // previous play's `finally` skips cleanup because it no longer owns the field.
        var anterior = _animacao;
        _animacao = null;
        try { anterior?.Cancel(); } catch (ObjectDisposedException) { }
        // Fora da tela inicial, o rodízio dela deixa de valer.
        if (!telaInicial) _animacaoInicialTocando = false;
        // Linked so that either the caller's token or a later play, through `_animacao`, can stop
        // this one.
        using var propria = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
        _animacao = propria;
        // One signal is for the clip opening and one for it ending. Continuations run
        // asynchronously, so awaiting code never runs inside the media event handlers.
        var aberto = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var terminou = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void AoAbrir(object remetente, RoutedEventArgs args) => aberto.TrySetResult(true);
        // A media failure completes both signals with false, releasing whichever wait is pending.
        void AoFalhar(object _, ExceptionRoutedEventArgs e)
        {
            Log.Aviso($"Animação com problema: {video}", e.ErrorException);
            aberto.TrySetResult(false);
            terminou.TrySetResult(false);
        }

        // In repeat mode the end event rewinds and replays; otherwise it marks the clip finished.
        void AoTerminar(object remetente, RoutedEventArgs args)
        {
            if (repetir && !propria.IsCancellationRequested)
            {
                VideoAnimacao.Position = TimeSpan.Zero;
                VideoAnimacao.Play();
            }
            else terminou.TrySetResult(true);
        }

        // Handlers are attached before `Source` is set, so an early open or failure is not missed.
        // `finally` detaches them.
        VideoAnimacao.MediaOpened += AoAbrir;
        VideoAnimacao.MediaFailed += AoFalhar;
        VideoAnimacao.MediaEnded += AoTerminar;
        try
        {
            CamadaAnimacao.Visibility = Visibility.Visible;
            VideoAnimacao.Source = new Uri(video);
            VideoAnimacao.Play();
            // Waits up to 4 s for the open. The delay uses the play's own token, so a cancel also
            // ends the wait and the next line throws.
            var primeiro = await Task.WhenAny(aberto.Task, Task.Delay(4000, propria.Token));
            propria.Token.ThrowIfCancellationRequested();
            // A timeout or a media failure returns false. `finally` still stops the player if this
            // play owns it.
            if (primeiro != aberto.Task || !await aberto.Task)
            {
                Log.Aviso($"Animação não abriu; seguindo sem ela: {video}", null!);
                return false;
            }
            // Com o vídeo já na tela, mede os níveis de preto sem esperar por isso.
            _ = MedirNiveisDoVideoAsync(propria.Token);
            if (repetir)
            {
                // A clip longer than 1 s is rewound within 150 ms of its end. Example: a 10 s clip
                // at 9.85 s goes back to 0. Clips of 1 s or less rely on the end event.
                var voltar = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
                voltar.Tick += (_, _) =>
                {
                    if (VideoAnimacao.NaturalDuration.HasTimeSpan
                        && VideoAnimacao.NaturalDuration.TimeSpan > TimeSpan.FromSeconds(1)
                        && VideoAnimacao.Position >= VideoAnimacao.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(150))
                        VideoAnimacao.Position = TimeSpan.Zero;
                };
                voltar.Start();
                // An endless delay: a repeated clip ends only through cancellation.
                try { await Task.Delay(-1, propria.Token); }
                finally { voltar.Stop(); }
            }
            else
            {
                // The end wait is capped at the clip's length, or 15 s when unknown, plus 2 s.
                // Example: an 8 s clip waits at most 10 s, and an unknown length waits 17 s.
                // Reaching the cap still counts as success.
                var maximo = VideoAnimacao.NaturalDuration.HasTimeSpan
                    ? VideoAnimacao.NaturalDuration.TimeSpan : TimeSpan.FromSeconds(15);
                await Task.WhenAny(terminou.Task, Task.Delay(maximo + TimeSpan.FromSeconds(2), propria.Token));
                propria.Token.ThrowIfCancellationRequested();
            }
        }
        catch (OperationCanceledException) when (!cancelamento.IsCancellationRequested)
        {
            // Outra etapa começou ou a tela deixou a sessão: não é falha da animação.
        }
        catch (Exception erro) when (erro is not OperationCanceledException)
        {
            // Any other error marks the play as failed, so the caller moves on without the clip.
            Log.Aviso($"Falha ao tocar a animação; seguindo sem ela: {video}", erro);
            problema = true;
        }
        finally
        {
            VideoAnimacao.MediaOpened -= AoAbrir;
            VideoAnimacao.MediaFailed -= AoFalhar;
            VideoAnimacao.MediaEnded -= AoTerminar;
            // Cleanup runs only if this play still owns `_animacao`. The layer is hidden here only
            // for repeated step clips; other cases leave that to the callers.
            if ((object)_animacao == propria)
            {
                _animacao = null;
                PararPlayer(VideoAnimacao);
                if (repetir && !telaInicial) CamadaAnimacao.Visibility = Visibility.Collapsed;
            }
        }

        // Returns true for a clip that ended, hit the cap or was taken over. Returns false for a
        // clip that did not open or threw.
        return !problema;
    }

    /// <summary>
    /// Mede os níveis de preto do vídeo na tela e aplica a correção. Na primeira medição espera um
    /// instante para o vídeo começar a aparecer.
    /// </summary>
    private async Task MedirNiveisDoVideoAsync(CancellationToken cancelamento)
    {
        try
        {
            // The 800 ms wait happens only while `PretoLavado` is null, which is before the first
            // measurement.
            if (NiveisVideo.PretoLavado == null)
                await Task.Delay(800, cancelamento);
            // Skips measuring if the clip was cancelled or the layer is no longer visible.
            if (!cancelamento.IsCancellationRequested && CamadaAnimacao.Visibility == Visibility.Visible)
                NiveisVideo.MedirEAplicar(VideoAnimacao, CamadaAnimacao);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// No espelho, mostra a arte sobre a live view depois de uma foto, pelo tempo da revisão
    /// (entre 3 e 10 segundos).
    /// </summary>
    private async Task MostrarLayoutNoEspelhoAsync(int numero, ConfigEvento config, CancellationToken cancelamento)
    {
        // Does nothing unless the live artwork is active.
        if (!ArteAoVivoAtiva) return;
        CamadaAnimacao.Visibility = Visibility.Collapsed;
        BlocoContagem.Visibility = Visibility.Collapsed;
        MostrarPoseNaArte(0, config);
        CamadaLiveView.Visibility = Visibility.Visible;
        MostrarSomente(CamadaAnimacao);
        Log.Info($"Espelho: layout mostrado depois da foto {numero}.");
        // The review time is clamped. Example: 2 s becomes 3 and 15 s becomes 10. A cancel throws
        // here, so the lines below run only after the full wait.
        await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(config.SegundosRevisao, 3, 10)), cancelamento);
        CamadaLiveView.Visibility = Visibility.Collapsed;
        UsarArteAoVivo(false);
    }

    /// <summary>Toca a animação de uma etapa com a live view escondida; sem vídeo, não faz nada.</summary>
    private async Task EtapaComAnimacaoAsync(string video, CancellationToken cancelamento)
    {
        // A step without video returns at once and leaves the screen as it was.
        if (video == null) return;
        CamadaLiveView.Visibility = Visibility.Collapsed;
        MostrarSomente(CamadaAnimacao);
        // The play's result is ignored. The layer is hidden even on an exception or a cancel.
        try { await TocarAnimacaoAsync(video, repetir: false, cancelamento); }
        finally { CamadaAnimacao.Visibility = Visibility.Collapsed; }
    }

    /// <summary>Zera um player: para o vídeo, solta a fonte e, se for o da contagem, esconde-o.</summary>
    private void PararPlayer(MediaElement player)
    {
        // Errors from stopping or releasing the clip are logged, not thrown.
        try { player.Stop(); player.Source = null; }
        catch (Exception erro) { Log.Aviso("Falha ao parar o vídeo.", erro); }
        // Only the countdown player is also hidden.
        if (ReferenceEquals(player, VideoContagem)) VideoContagem.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// O fundo da sessão: quando o evento tem mais de um, o convidado escolhe na tela.
    /// </summary>
    /// <returns><c>false</c> se ninguém escolheu a tempo</returns>
    private async Task<(bool Continuar, string Fundo)> FundoDaSessaoAsync(Evento evento, ArteEvento arte,
        ConfigEvento config, CancellationToken cancelamento)
    {
        // Only the `TelaVerde` and `Imagem` modes let the guest choose; any other mode continues with no
        // background.
        var escolhe = evento.Config.Fundo is ModoFundo.TelaVerde or ModoFundo.Imagem;
        if (!escolhe) return (true, null);
        var fundos = BibliotecaFundos.DoEvento(evento.Config, _contexto.Repositorio.Pasta(evento));
        // With one background it is used directly, and with none `FirstOrDefault` gives null. Both
        // skip the choice screen.
        if (fundos.Count <= 1)
            return (true, fundos.FirstOrDefault());

        var escolha = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each card's click completes the wait. `TrySetResult` keeps the first tap and ignores any
        // later ones.
        await MontarEscolhaFundosAsync(evento, arte, fundos, fundo => escolha.TrySetResult(fundo));
        CamadaLiveView.Visibility = Visibility.Collapsed;
        MostrarSomente(PainelEscolha);
        try
        {
            // Waits at least 10 s. Example: an idle setting of 30 waits 30 s, and a setting of 5
            // waits 10 s.
            var tempoDeEspera = Task.Delay(TimeSpan.FromSeconds(Math.Max(10, config.SegundosInatividade)), cancelamento);
            if (await Task.WhenAny(escolha.Task, tempoDeEspera) != escolha.Task)
            {
                // If the wait ended through cancellation, it throws. Otherwise nobody chose, and
                // the session does not continue.
                cancelamento.ThrowIfCancellationRequested();
                Log.Info("Ninguém escolheu o fundo; voltando ao início.");
                return (false, null);
            }
            var escolhido = await escolha.Task;
            Log.Info($"Fundo escolhido: {BibliotecaFundos.Nome(escolhido ?? "")} ({escolhido}).");
            return (true, escolhido);
        }
        finally
        {
            // Restores the texts that `MontarEscolhaFundosAsync` replaced, whatever the outcome.
            TxtEscolha.Text = config.Textos.EscolhaModelo;
            TxtToqueModelo.Text = config.Textos.ToqueNoModelo;
        }
    }

    /// <summary>As miniaturas da escolha do fundo: um cartão por fundo, com a foto e o nome.</summary>
    /// <param name="aoEscolher">Recebe o fundo que o guest pediu</param>
    private async Task MontarEscolhaFundosAsync(Evento evento, ArteEvento arte, List<string> fundos,
        Action<string> aoEscolher)
    {
        var pastaEvento = _contexto.Repositorio.Pasta(evento);
        var caminhoArte = _contexto.Repositorio.CaminhoArte(evento, arte);
        // Brings any rotation into 0 to 359. Example: -90 gives 270 and 450 gives 90. 90 and 270
        // mean a portrait photo.
        var rotacao = (Config.RotacaoCamera % 360 + 360) % 360;
        var fotoEmPe = rotacao is 90 or 270;

        // Previews are built in parallel on the thread pool. `Task.WhenAll` keeps the input order,
        // so `previas[i]` matches `fundos[i]`. An entry is null when the path is missing or the
        // preview fails.
        var previas = (await Task.WhenAll(fundos.Select(fundo =>
            Task.Run(() =>
            {
                var caminho = BibliotecaFundos.Caminho(fundo, pastaEvento);
                return caminho == null ? null : PreviaComFundo(caminhoArte, arte, caminho, fotoEmPe);
            })))).ToList();

        TxtEscolha.Text = TituloEscolhaFundo;
        TxtToqueModelo.Text = ToqueEscolhaFundo;
        // Each card's proportion comes from its preview and the artwork.
        var proporcoes = fundos.Select((_, indice) => ProporcaoPrevia(previas[indice], arte)).ToList();
        var (linhas, maiorLargura, maiorAltura) = CalcularGradeModelos(proporcoes);
        ListaModelos.Items.Clear();
        for (int indice = 0; indice < fundos.Count; indice++)
        {
            var fundo = fundos[indice];
            // Each image is fitted into the largest box by its own proportion, so cards of
            // different shapes line up.
            var (larguraFundo, alturaFundo) = Encaixar(proporcoes[indice], maiorLargura, maiorAltura);
            var imagemFundo = new Image
            {
                Source = previas[indice],
                Stretch = Stretch.Uniform,
                Width = larguraFundo,
                Height = alturaFundo
            };
            var item = new Button
            {
                Content = CartaoFundo(imagemFundo, BibliotecaFundos.Nome(fundo), maiorLargura + 30),
                Margin = new Thickness(24),
                Focusable = false,
                Template = CriarTemplateSimples()
            };
            // The lambda captures the loop-local `fundo`, so each card reports its own background.
            item.Click += (_, _) => aoEscolher(fundo);
            ListaModelos.Items.Add(item);
        }

        // The grid panel uses the row count worked out above.
        ListaModelos.ItemsPanel = PainelGrade(linhas);
    }

    /// <summary>A arte com o fundo no lugar das fotos, para mostrar o ambiente sem esperar a foto de um guest.</summary>
    private static BitmapSource PreviaComFundo(string caminhoArte, ArteEvento arte, string caminhoFundo, bool fotoEmPe)
    {
        try
        {
            // Without a readable artwork file there is no preview.
            using var art = Imagens.AbrirArquivo(caminhoArte);
            if (art == null) return null;
            // Asks for the background version with a 2:3 ratio for portrait photos and 3:2 for
            // landscape ones.
            var bytesFundo = File.ReadAllBytes(BibliotecaFundos.VersaoParaFoto(caminhoFundo,
                fotoEmPe ? 2 : 3, fotoEmPe ? 3 : 2));
            using var combinada = PreviaModelo.Gerar(art, arte.CalcularLayout(), TipoExemplo.Fundo,
                new List<byte[]> { bytesFundo }, arte.Ajuste, FiltroFoto.Nenhum, false, null);
            // The combined image is turned into JPEG bytes and decoded into the `BitmapSource` the
            // card shows.
            return Decodificador.Abrir(Imagens.ParaJpeg(combinada, 88, 300), 0);
        }
        catch (Exception erro)
        {
            // Any failure gives a null preview, so that card shows no image.
            Log.Aviso($"Não foi possível preparar a prévia do fundo {caminhoFundo}.", erro);
            return null;
        }
    }

    /// <summary>A moldura e o nome sob a foto; a moldura deixa uma margem que entra na conta deste cartão.</summary>
    private System.Windows.FrameworkElement CartaoFundo(Image imagem, string nome, double larguraMaxima)
    {
        // The card stacks the framed image over the name, aligned to the bottom so cards in a row
        // line up.
        var cartao = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
        cartao.Children.Add(new Border
        {
            Child = imagem,
            Style = (Style)FindResource("MolduraLayout"),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        // `DownOnly` shrinks a long name to the card width but never enlarges it. The width is
        // never below 120.
        cartao.Children.Add(new Viewbox
        {
            Child = new TextBlock
            {
                Text = nome.ToUpperInvariant(),
                Foreground = (Brush)FindResource("TextoTelaSecundario"),
                FontSize = 26,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 26, 0, 0)
            },
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            MaxWidth = Math.Max(120, larguraMaxima),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        return cartao;
    }
}
