/*
 * Saves files on a worker thread and keeps a disk-failure alert in step with the result. It also
 * runs two self-tests. The sign-up test fills each guest form step and takes a screenshot. The
 * editor test opens the screen editor off-screen, changes previews, orientation and style, closes
 * it, and compares the event's serialized config before and after. Two fields, _falhaGravacao and
 * _discoConferidoEm, hold the save outcome between calls, and _fimCadastro marks which sign-up run
 * is current. The editor test always ends by shutting the program down.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using Cabine.App.Operador;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.App;

public partial class MainWindow : Window
{
    private enum TipoTeclado
    {
        Nenhum = 0,
        Nome = 1,
        Texto = 2,
        Email = 3,
        Numeros = 4,
    }

    /// <summary>
    /// The write runs on the thread pool, and any exception is caught inside the lambda and
    /// returned as a tuple. Write failures therefore never throw here; they come back as false
    /// after logging and showing the alert.
    /// </summary>
    private async Task<bool> GravarArquivoAsync(string caminho, byte[] dados)
    {
        (Exception? erro, string aviso) = await Task.Run<(Exception?, string)>(() =>
        {
            try
            {
                GravarSeguro(caminho, dados);
                return (null, "");
            }
            catch (Exception falha)
            {
                return (falha, MotivoFalhaGravacao(falha, caminho));
            }
        });
        if (erro == null)
        {
            // O aviso de disco some sozinho na primeira gravação que voltar a dar certo.
            if (_falhaGravacao != null)
            {
                _falhaGravacao = null;
                // Set to DateTime.MinValue on both the success and the failure path whenever the
                // alert state changes.
                _discoConferidoEm = DateTime.MinValue;
                // A failure to refresh the indicators is only logged, so the write itself still
                // returns true.
                try { AtualizarIndicadores(); }
                catch (Exception erroAviso) { Cabine.Core.Infra.Log.Aviso("Não foi possível tirar o aviso da gravação.", erroAviso); }
            }
            return true;
        }
        Cabine.Core.Infra.Log.Erro($"Falha ao gravar {caminho}.", erro);
        // The alert text is MotivoFalhaGravacao's reading of the failure; the full exception goes to
        // the log above.
        _falhaGravacao = aviso;
        _discoConferidoEm = DateTime.MinValue;
        try
        {
            AtualizarIndicadores();
            // Skipped when _sinalVida is null.
            _sinalVida?.Acordar();
        }
        catch (Exception erroAviso)
        {
            Cabine.Core.Infra.Log.Aviso("Não foi possível mostrar o aviso da gravação.", erroAviso);
        }
        return false;
    }

    private async Task AutotesteCadastroAsync(OpcoesAutoTeste opcoes, string prefixo)
    {
        // Taken at start so the loops below stop as soon as this run completes or another run
        // replaces _fimCadastro. This keeps the test from typing into a later sign-up.
        TaskCompletionSource<bool>? fim = _fimCadastro;
        string? modo = Environment.GetEnvironmentVariable("CABINE_TESTE_CADASTRO");
        await Task.Delay(600);
        // With "pular" or "esperar", one screenshot is taken. Only "pular" presses Skip. Both then
        // poll every 250 ms until the run ends. Any other value, or none, runs the full fill
        // below.
        if (modo == "pular" || modo == "esperar")
        {
            Capturar(opcoes, $"{prefixo}_{modo}");
            if (modo == "pular")
            {
                BtnPularCadastro.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            }
            while (_fimCadastro == fim && fim != null && !fim.Task.IsCompleted)
            {
                await Task.Delay(250);
            }
            return;
        }
        // Capped at 20 steps, so a flow that never completes cannot keep the test looping.
        for (int i = 0; i < 20 && _fimCadastro == fim && fim != null && !fim.Task.IsCompleted; i++)
        {
            PassoCadastro? passo = PassoAtual;
            if (passo == null)
            {
                break;
            }
            // One-based for file names, so step index 2 is saved as prefixo_3.
            int numero = _passoCadastro + 1;
            switch (passo.Tipo)
            {
                case TipoPassoCadastro.Nome:
                    DigitarNoTeclado("Beatriz Lima Rocha");
                    break;
                case TipoPassoCadastro.WhatsApp:
                    DigitarNoTeclado("11987654321");
                    break;
                case TipoPassoCadastro.Email:
                    // The address has no domain when Next is pressed, so the capture named _erro
                    // shows how the step reacts to it. The domain is then appended before the
                    // regular Next press at the end of the loop.
                    DigitarNoTeclado("beatriz.rocha");
                    BtnProximoCadastro.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    await Task.Delay(300);
                    Capturar(opcoes, $"{prefixo}_{numero}_erro");
                    DigitarNoTeclado("@gmail.com");
                    break;
                case TipoPassoCadastro.Pergunta:
                    if (passo.Pergunta?.Tipo == TipoPergunta.Texto)
                    {
                        DigitarNoTeclado("Festa de 15 anos");
                    }
                    else
                    {
                        // Yes/no questions get option 0, and other non-text questions get option
                        // 1.
                        EscolherOpcaoCadastro(passo.Pergunta?.Tipo == TipoPergunta.SimNao ? 0 : 1);
                    }
                    break;
                case TipoPassoCadastro.Aceite:
                    EscolherOpcaoCadastro(0);
                    break;
            }
            // The waits let the screen render before each capture and after each Next press.
            await Task.Delay(400);
            Capturar(opcoes, $"{prefixo}_{numero}");
            BtnProximoCadastro.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Task.Delay(300);
        }
    }

    private async Task AutotesteEditorTelasAsync(OpcoesAutoTeste opcoes)
    {
        // Placed at -30000 and kept out of the taskbar, so the window can be shown without
        // appearing on the guest screen.
        JanelaOperador operador = new(_contexto, this, false)
        {
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -30000,
            Top = -30000,
        };
        JanelaEditorTelas? editor = null;
        JanelaEditorTelas? janela = null;
        try
        {
            try
            {
                Cabine.Core.Eventos.Evento evento = Evento
                    ?? throw new InvalidOperationException("Autoteste do editor das telas precisa de um evento em uso.");
                // Snapshot of the config, compared with the one taken after the editor closes.
                string antes = JsonSerializer.Serialize(evento.Config, ArquivoJson.Opcoes);
                await Task.Delay(1500);
                MostrarInicio();
                await Task.Delay(500);
                Capturar(opcoes, "editor_telas_0_convidado_antes");
                operador.Show();
                // Fits the capture size into 98% of the primary screen and never enlarges it. For
                // 1920x1080 on a 1366x768 screen: min(0.7115, 0.7111) × 0.98 ≈ 0.6969, giving
                // 1338x752. Math.Max(1, …) avoids dividing by zero.
                double escala = Math.Min(1, 0.98 * Math.Min(
                    SystemParameters.PrimaryScreenWidth / Math.Max(1, opcoes.Largura),
                    SystemParameters.PrimaryScreenHeight / Math.Max(1, opcoes.Altura)));
                editor = new JanelaEditorTelas(operador, this, _contexto.Repositorio, evento, null, null)
                {
                    Owner = operador,
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    WindowState = WindowState.Normal,
                    Left = -30000,
                    Top = -30000,
                    Width = Math.Max(400, Math.Floor(opcoes.Largura * escala)),
                    Height = Math.Max(300, Math.Floor(opcoes.Altura * escala)),
                };
                editor.Show();
                // Kept separately from editor, which is cleared on close, so Fotografar still has
                // the window to capture.
                janela = editor;
                await Task.Delay(1200);
                janela.TesteOrientacao(false);
                await Fotografar("1_inicio_deitada");
                janela.TesteSelecionar(TelaPrevia.Final);
                await Fotografar("2_final_deitada");
                janela.TesteOrientacao(true);
                await Fotografar("3_final_em_pe");
                janela.TesteSelecionar(TelaPrevia.Contagem);
                await Fotografar("4_contagem_em_pe");
                // Changes colours, font and a text template, so the captures that follow show the
                // altered look.
                janela.TesteAlterar(c =>
                {
                    c.CorFundo = "#FF3A1030";
                    c.CorDestaque = "#FFE8A317";
                    c.CorTexto = "#FFFFE08A";
                    c.FonteTitulos = "Georgia";
                    c.Textos.FotoDeTotal = "Pose {0}";
                });
                await Fotografar("5_contagem_mudada_em_pe");
                janela.TesteSelecionar(TelaPrevia.EscolhaModelo);
                janela.TesteOrientacao(false);
                await Fotografar("6_escolha_mudada_deitada");
                // Optional screens are only captured when the event has them enabled.
                if (evento.Config.PedirTermoImagem)
                {
                    janela.TesteSelecionar(TelaPrevia.Termo);
                    await Fotografar("7_termo_mudado");
                }
                if (evento.Config.Cadastro.Ligado)
                {
                    janela.TesteSelecionar(TelaPrevia.Cadastro);
                    await Fotografar("7b_cadastro_mudado");
                }
                janela.TesteSelecionar(TelaPrevia.QrCode);
                await Fotografar("8_qr_mudado");
                if (evento.Config.EmailLigado)
                {
                    janela.TesteSelecionar(TelaPrevia.Email);
                    await Fotografar("8b_email_mudado");
                }
                janela.Close();
                // Cleared so the finally block does not close the editor a second time.
                editor = null;
                string depois = JsonSerializer.Serialize(evento.Config, ArquivoJson.Opcoes);
                // Equal JSON means closing the editor left the event config unchanged.
                Cabine.Core.Infra.Log.Info(antes == depois
                    ? "Autoteste do editor das telas: cancelado sem mudar o evento (OK)."
                    : "Autoteste do editor das telas: ATENÇÃO, o evento mudou depois de Cancelar.");
                await Task.Delay(800);
                Capturar(opcoes, "editor_telas_9_convidado_depois");
            }
            catch (Exception erro)
            {
                Cabine.Core.Infra.Log.Erro("Autoteste do editor das telas falhou.", erro);
            }
        }
        finally
        {
            // Runs whether the test passed or threw. It closes the editor if still open, ends the
            // preview, closes the operator window and exits the program.
            try
            {
                editor?.Close();
            }
            catch (Exception erro)
            {
                Cabine.Core.Infra.Log.Aviso("Autoteste do editor das telas: falha ao fechar o editor.", erro);
            }
            EncerrarPrevia();
            operador.Close();
            FecharPrograma();
        }

        // Uses janela with a null-forgiving operator; every call comes after janela is assigned.
        Task Fotografar(string nome) => CapturarJanelaAsync(janela!, opcoes, nome);
    }
}
