/*
 * Drives the kiosk through a whole customer session with no person present and saves a named
 * screenshot of every screen it reaches. Unless an options flag picks one of the narrower tests,
 * it starts a session and then polls the window's panels in a fixed priority order. Each newly
 * visible screen is captured, and the button that moves on gets a Click raised on it. A set of
 * seen keys makes most screens act once, while counters pair countdowns with reviews. After the
 * session it visits the gallery, the camera-framing screen and the operator panel, and the finally
 * block stops any recording and closes the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Cabine.Core.Infra;

namespace Cabine.App;

public partial class MainWindow
{
    /// <summary>
    /// Roteiro de autoteste: percorre as telas da sessão, captura cada uma e fecha o programa ao terminar.
    /// </summary>
    private async Task ExecutarAutoTesteAsync(OpcoesAutoTeste opcoes)
    {
        // The capture folder must exist before any mode runs, because every mode writes
        // screenshots into it.
        Directory.CreateDirectory(opcoes.PastaCapturas);
        // Each flag runs one narrower test and returns before the try/finally below, so for these
        // modes this method neither stops a recording nor calls FecharPrograma.
        if (opcoes.Reimprimir)
        {
            await TestarReimpressaoAsync(opcoes);
            return;
        }
        if (opcoes.Editor)
        {
            await TestarEditorAsync(opcoes);
            return;
        }
        if (opcoes.EditorTelas)
        {
            await AutotesteEditorTelasAsync(opcoes);
            return;
        }
        if (opcoes.Diagnostico)
        {
            await TestarDiagnosticoAsync(opcoes);
            return;
        }

        // Holds one key per screen already handled; HashSet.Add returns false on a repeat, which
        // turns most branches below into one-shot steps.
        var vistos = new HashSet<string>();
        // Stays null unless CABINE_GRAVAR_TELA is set; it is cleared after stopping so the finally
        // block does not stop it a second time.
        GravacaoAutoTeste? gravacao = null;
        try
        {
            try
            {
                // The delays before each capture give the screen time to draw, so the screenshot
                // shows the finished screen and not a half-rendered one.
                await Task.Delay(1500);
                Capturar(opcoes, "00_abertura");
                MostrarInicio();
                // Any non-blank value of this variable is passed as the recording destination, and
                // recording starts only after the start screen is shown.
                var destinoGravacao = Environment.GetEnvironmentVariable("CABINE_GRAVAR_TELA");
                if (!string.IsNullOrWhiteSpace(destinoGravacao))
                    gravacao = new GravacaoAutoTeste(this, destinoGravacao);
                await Task.Delay(1000);
                Capturar(opcoes, "01_inicio");
                // When the start logo is still playing, an extra 7.5 s wait lets a later frame of
                // it be captured.
                if (_logoInicioTocando)
                {
                    await Task.Delay(7500);
                    Capturar(opcoes, "01b_inicio_logo");
                }

                // Not awaited, so the polling loop begins at once and watches the screens while
                // the session runs.
                IniciarSessaoAsync();
                // Caps the loop at four minutes and also supplies the total time logged at the
                // end, measured from the session start.
                var relogio = Stopwatch.StartNew();
                int revisoes = 0;
                int contagens = 0;
                ImageSource? ultimaRevisao = null;
                var animacoes = new HashSet<string>();
                // Only the exact value "1" switches the choice and review screens to focus-driven
                // navigation instead of direct clicks.
                bool teclado = Environment.GetEnvironmentVariable("CABINE_TESTE_TECLADO") == "1";

                // Each pass sleeps 120 ms, and the first branch whose condition holds wins and
                // restarts the loop through continue, so branch order sets priority.
                while (relogio.Elapsed < TimeSpan.FromMinutes(4))
                {
                    await Task.Delay(120);

                    if (CamadaAnimacao.Visibility == Visibility.Visible)
                    {
                        var video = VideoAnimacao.Source;
                        // The key is the video path plus "captura" when the capture panel is up,
                        // so the same video is captured once outside and once during capture; for
                        // example "Intro Logo.mp4" as the first one gives anim_01_IntroLogo.
                        if (video != null && animacoes.Add(video.LocalPath + (PainelCaptura.Visibility == Visibility.Visible ? "captura" : "")))
                        {
                            await Task.Delay(2500);
                            Capturar(opcoes, $"anim_{animacoes.Count:00}_{Path.GetFileNameWithoutExtension(video.LocalPath).Replace(" ", "")}");
                            continue;
                        }
                    }

                    // Keyed by the current animation count, so the mirror layout is captured at
                    // most once between animations.
                    if (CaixaArteAoVivo.Visibility == Visibility.Visible
                        && PainelCaptura.Visibility != Visibility.Visible
                        && CamadaLiveView.Visibility == Visibility.Visible
                        && vistos.Add($"layout_{animacoes.Count}"))
                    {
                        await Task.Delay(800);
                        Capturar(opcoes, $"espelho_layout_{animacoes.Count:00}");
                        continue;
                    }

                    if (PainelTermo.Visibility == Visibility.Visible && vistos.Add("termo"))
                    {
                        await Task.Delay(600);
                        Capturar(opcoes, "01b_termo");
                        BtnTermoAceito.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        continue;
                    }

                    // Email mode is handled once; the "email" key it leaves is what the later
                    // final and message branches test for.
                    if (PainelCadastro.Visibility == Visibility.Visible && _fimCadastro != null && _modoEmail && vistos.Add("email"))
                    {
                        await PreencherEmailAsync(opcoes);
                        continue;
                    }

                    // This branch has no seen-key guard, so it repeats on every pass while the
                    // sign-up panel stays up. The file name depends on whether sign-up comes
                    // before or after the photos.
                    if (PainelCadastro.Visibility == Visibility.Visible && _fimCadastro != null && !_modoEmail)
                    {
                        await AutotesteCadastroAsync(opcoes, _cadastroAntes ? "01c_cadastro" : "05d_cadastro");
                        continue;
                    }

                    // Only the first visit to the choice panel lands here; later visits fall
                    // through to the background branch below.
                    if (PainelEscolha.Visibility == Visibility.Visible && vistos.Add("escolha"))
                    {
                        await Task.Delay(600);
                        Capturar(opcoes, "02_escolha");
                        // Moves focus right twice and activates it, so the keyboard path picks a
                        // different item than the mouse path does.
                        if (teclado)
                        {
                            MoverFoco(1, 0);
                            MoverFoco(1, 0);
                            await Task.Delay(300);
                            Capturar(opcoes, "02a_teclado_escolha");
                            AtivarFoco();
                            continue;
                        }
                        // Clicks the last model in the list, and does nothing if the list is empty
                        // or its last item is not a Button.
                        var itens = ListaModelos.Items;
                        if (itens.Count > 0 && itens[itens.Count - 1] is Button ultimo)
                            ultimo.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        continue;
                    }

                    // Handles a later visit of the same panel whose title matches the
                    // background-choice title, and picks the first entry.
                    if (PainelEscolha.Visibility == Visibility.Visible && TxtEscolha.Text == TituloEscolhaFundo && vistos.Add("fundo"))
                    {
                        await Task.Delay(800);
                        Capturar(opcoes, "02b_fundo");
                        if (ListaModelos.Items.Count > 0 && ListaModelos.Items[0] is Button primeiro)
                            primeiro.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        continue;
                    }

                    // A countdown is captured only while it is at most one ahead of the reviews.
                    // Starting from 0/0, the first countdown makes contagens 1, and further polls
                    // of that countdown fail 1 < 1 until a review raises revisoes to 1.
                    if (PainelCaptura.Visibility == Visibility.Visible && BlocoContagem.Visibility == Visibility.Visible && contagens < revisoes + 1)
                    {
                        contagens++;
                        await Task.Delay(1100);
                        Capturar(opcoes, $"03_contagem_{contagens}");
                        continue;
                    }

                    // A new review needs a countdown not yet matched, or mirror mode. The image
                    // must also differ, by reference, from the last one captured, which keeps one
                    // review from being counted twice.
                    if (PainelRevisao.Visibility == Visibility.Visible
                        && (revisoes < contagens || ModoEspelho)
                        && ImgRevisao.Source != ultimaRevisao)
                    {
                        ultimaRevisao = ImgRevisao.Source;
                        revisoes++;
                        await Task.Delay(400);
                        Capturar(opcoes, $"04_revisao_{revisoes}");
                        // The keyboard focus path is exercised only on the first review.
                        if (teclado && revisoes == 1)
                        {
                            PassarFoco(true);
                            PassarFoco(true);
                            await Task.Delay(300);
                            Capturar(opcoes, "04a_teclado_revisao");
                            MarcarBotao(null);
                        }
                        BtnContinuar.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        continue;
                    }

                    // No delay here, so the processing screen is caught before it can disappear.
                    if (PainelProcessando.Visibility == Visibility.Visible && vistos.Add("processando"))
                    {
                        Capturar(opcoes, "05_processando");
                        continue;
                    }

                    if (PainelEnfeitar.Visibility == Visibility.Visible && vistos.Add("enfeitar"))
                    {
                        await Task.Delay(700);
                        Capturar(opcoes, "05b_enfeitar");
                        // Indices beyond the palette size are skipped. A child that is not a
                        // Button throws, and the catch below then ends the whole test.
                        foreach (int indice in new[] { 0, 5, 12 })
                        {
                            if (PaletaEmojis.Children.Count > indice)
                                ((Button)PaletaEmojis.Children[indice]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        }
                        // Applies two Transformar calls to the current emoji between the two
                        // captures, so 05c_enfeitado shows their result.
                        Transformar(_emojiSelecionado, 0, 1.2);
                        Transformar(_emojiSelecionado, 15, 1);
                        await Task.Delay(500);
                        Capturar(opcoes, "05c_enfeitado");
                        BtnProntoEnfeite.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        continue;
                    }

                    // When the emoji button is on the final screen, that screen is captured once
                    // before decorating, and the real final capture waits for its next appearance.
                    if (PainelFinal.Visibility == Visibility.Visible && BtnEmojis.Visibility == Visibility.Visible && vistos.Add("emojis"))
                    {
                        await Task.Delay(800);
                        Capturar(opcoes, "06a_final_antes_emojis");
                        BtnEmojis.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        continue;
                    }

                    if (PainelFinal.Visibility == Visibility.Visible && vistos.Add("final"))
                    {
                        await Task.Delay(800);
                        Capturar(opcoes, "06_final");
                        // Waits 4 s more so the recording includes the final screen, then stops
                        // it.
                        if (gravacao != null)
                        {
                            await Task.Delay(4000);
                            gravacao.Parar();
                            gravacao = null;
                        }
                        // The QR screen is captured, the server is checked while it is open, and
                        // then it is closed.
                        if (BtnQrCode.Visibility == Visibility.Visible)
                        {
                            BtnQrCode.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                            await Task.Delay(500);
                            Capturar(opcoes, "06b_qr");
                            await TestarServidorAsync();
                            BtnFecharQr.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        }
                        // The copies panel is captured and closed, so the test does not go on past
                        // it.
                        if (BtnImprimir.Visibility == Visibility.Visible)
                        {
                            BtnImprimir.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                            await Task.Delay(400);
                            if (PainelCopias.Visibility == Visibility.Visible)
                            {
                                Capturar(opcoes, "06c_copias");
                                BtnFecharCopias.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                            }
                        }
                        // When email is offered the session is not finished here; the email flow
                        // runs, and the final screen's next appearance is handled by the
                        // final-after-email branch.
                        if (BtnEmail.Visibility == Visibility.Visible)
                        {
                            BtnEmail.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                            continue;
                        }
                        // CABINE_TESTE_REFAZER=1 ends through the redo button instead of the
                        // finish button.
                        UIElement botaoFim = Environment.GetEnvironmentVariable("CABINE_TESTE_REFAZER") == "1" ? BtnRefazer : BtnConcluir;
                        botaoFim.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        continue;
                    }

                    // Reached only after the email flow, and it ends the session the same way the
                    // plain final branch does.
                    if (PainelFinal.Visibility == Visibility.Visible && vistos.Contains("email") && vistos.Add("final_depois_email"))
                    {
                        await Task.Delay(800);
                        Capturar(opcoes, "06f_final_depois_email");
                        UIElement botaoFim = Environment.GetEnvironmentVariable("CABINE_TESTE_REFAZER") == "1" ? BtnRefazer : BtnConcluir;
                        botaoFim.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                        continue;
                    }

                    // A message seen between the email step and the final-after-email step is
                    // filed as the email confirmation; any other message falls to the generic
                    // branch once.
                    if (PainelMensagem.Visibility == Visibility.Visible
                        && vistos.Contains("email")
                        && !vistos.Contains("final_depois_email")
                        && vistos.Add("email_pronto"))
                    {
                        await Task.Delay(300);
                        Capturar(opcoes, "06e_email_pronto");
                        continue;
                    }

                    if (PainelMensagem.Visibility == Visibility.Visible && vistos.Add("mensagem"))
                    {
                        Capturar(opcoes, "07_mensagem");
                        continue;
                    }

                    // The loop ends normally only after the final screen was handled and the
                    // session flag has cleared. If four minutes pass first, the steps below still
                    // run.
                    if (vistos.Contains("final") && !_sessaoEmAndamento)
                    {
                        await Task.Delay(500);
                        Capturar(opcoes, "08_fim");
                        break;
                    }
                }

                // Opens the gallery and waits for it to load before it checks the items.
                await AbrirGaleriaAsync(true);
                await Task.Delay(2500);
                // With an empty gallery nothing is selected, so the capture shows the empty
                // gallery and the QR step below is skipped.
                if (_itensGaleria.Count > 0)
                {
                    SelecionarNaGaleria(_itensGaleria[0]);
                    await Task.Delay(500);
                }
                Capturar(opcoes, "10_galeria");
                if (_selecionadaGaleria != null)
                {
                    BtnQrGaleria.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    await Task.Delay(500);
                    Capturar(opcoes, "10b_galeria_qr");
                    await TestarServidorAsync();
                    FecharQrGaleria();
                }
                // The gallery is closed before the framing screen opens, so each screenshot shows
                // one screen.
                FecharGaleria();
                MostrarEnquadramento();
                await Task.Delay(2500);
                Capturar(opcoes, "09_posicionar_camera");
                SairEnquadramento();
                // The operator panel is the last screen captured before the closing log line.
                await CapturarPainelOperadorAsync(opcoes);
                Log.Info($"Autoteste concluído em {relogio.Elapsed.TotalSeconds:0} s.");
            }
            catch (Exception ex)
            {
                // Any exception in the run or after it is logged and ends the test; the finally
                // block still runs.
                Log.Erro("Autoteste falhou.", ex);
            }
        }
        finally
        {
            // Stops a recording left running when the final screen was never reached, then closes
            // the program whether or not the test passed.
            gravacao?.Parar();
            FecharPrograma();
        }
    }
}
