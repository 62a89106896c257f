/*
 * The self-test pieces that ExecutarAutoTesteAsync calls: the options the start sets in AutoTeste,
 * the narrower tests chosen by the option flags (reprint from the gallery, the layout editor and
 * the quick diagnostic; the screens editor test is AutotesteEditorTelasAsync), the e-mail screen
 * filled through the on-screen keyboard, the check that the local photo server answers, and the
 * captures of other windows (the operator panel, the editors) into the same folder as Capturar.
 * Like the screens editor test, every narrower test ends by closing the program. None of them
 * changes the event: the editor and the operator panel are closed without saving.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cabine.App.Compartilhar;
using Cabine.App.Operador;
using Cabine.Core.Infra;

namespace Cabine.App;

public partial class MainWindow
{
    /// <summary>Com opções, a janela roda o autoteste fora da tela e fecha o programa no fim.</summary>
    public static OpcoesAutoTeste? AutoTeste { get; set; }

    /// <summary>
    /// Reimpressão pela galeria do operador: seleciona a foto mais nova, aperta Reimprimir e anota o
    /// que a galeria respondeu em teste_reimpressao.txt.
    /// </summary>
    private async Task TestarReimpressaoAsync(OpcoesAutoTeste opcoes)
    {
        var relatorio = new StringBuilder();
        void Anotar(string linha) => RegistrarTesteReimpressao(linha, relatorio, opcoes.PastaCapturas);
        try
        {
            await Task.Delay(1500);
            MostrarInicio();
            await AbrirGaleriaAsync(true);
            await Task.Delay(2500);
            Anotar(GaleriaAberta ? $"Galeria aberta: {_itensGaleria.Count} foto(s)." : "A galeria não abriu.");
            if (_itensGaleria.Count == 0)
            {
                Anotar("Sem fotos no evento: nada para reimprimir.");
                return;
            }
            SelecionarNaGaleria(_itensGaleria[0]);
            await Task.Delay(500);
            Anotar($"Selecionada a sessão {_itensGaleria[0].Sessao}; botão Reimprimir {(BtnReimprimir.Visibility == Visibility.Visible ? "à vista" : "escondido")}.");
            Capturar(opcoes, "reimpressao_1_selecionada");
            BtnReimprimir.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Task.Delay(800);
            Anotar("Resposta da galeria: " + TxtGaleriaSelecao.Text);
            Capturar(opcoes, "reimpressao_2_resultado");
        }
        catch (Exception erro)
        {
            Anotar("FALHA: " + erro.Message);
            Log.Erro("Autoteste da reimpressão falhou.", erro);
        }
        finally
        {
            FecharGaleria();
            FecharPrograma();
        }
    }

    /// <summary>
    /// Editor de layout do primeiro modelo do evento, fora da tela: seleciona peças e o QR, captura
    /// cada passo e fecha sem salvar.
    /// </summary>
    private async Task TestarEditorAsync(OpcoesAutoTeste opcoes)
    {
        JanelaOperador operador = JanelaForaDaTela(new JanelaOperador(_contexto, this, false));
        JanelaEditorLayout? editor = null;
        try
        {
            var evento = Evento ?? throw new InvalidOperationException("Autoteste do editor de layout precisa de um evento em uso.");
            var arte = evento.ArtesAtivas.FirstOrDefault() ?? evento.Artes.FirstOrDefault()
                ?? throw new InvalidOperationException("Autoteste do editor de layout precisa de um modelo no evento.");
            await Task.Delay(1500);
            operador.Show();
            editor = JanelaForaDaTela(new JanelaEditorLayout(operador, _contexto.Repositorio, evento, arte,
                _contexto.Repositorio.AbrirLayout(evento, arte), arte.Nome, QrDoLayout.Exemplo(_contexto, evento), _contexto.Nuvem.Ativa)
            { Owner = operador }, opcoes);
            editor.Show();
            await CapturarJanelaAsync(editor, opcoes, "editor_1_aberto");
            editor.TesteSelecionar(0);
            await CapturarJanelaAsync(editor, opcoes, "editor_2_peca");
            if (editor.TesteSelecionarQr())
                await CapturarJanelaAsync(editor, opcoes, "editor_3_qr");
            var tocada = editor.TesteTocar(arte.LarguraArte / 2.0, arte.AlturaArte / 2.0);
            await CapturarJanelaAsync(editor, opcoes, "editor_4_toque_no_meio");
            editor.TesteSelecionar(-1);
            await CapturarJanelaAsync(editor, opcoes, "editor_5_layout");
            Log.Info($"Autoteste do editor de layout: modelo \"{arte.Nome}\"; o toque no meio {(tocada is null ? "não pegou peça" : "pegou uma peça")}.");
        }
        catch (Exception erro)
        {
            Log.Erro("Autoteste do editor de layout falhou.", erro);
        }
        finally
        {
            try { editor?.Close(); }
            catch (Exception erro) { Log.Aviso("Autoteste do editor de layout: falha ao fechar o editor.", erro); }
            operador.Close();
            FecharPrograma();
        }
    }

    /// <summary>Diagnóstico rápido do painel, fora da tela: roda os testes até o fim e captura o resultado.</summary>
    private async Task TestarDiagnosticoAsync(OpcoesAutoTeste opcoes)
    {
        JanelaOperador operador = JanelaForaDaTela(new JanelaOperador(_contexto, this, false));
        JanelaDiagnostico? diagnostico = null;
        try
        {
            await Task.Delay(1500);
            operador.Show();
            diagnostico = JanelaForaDaTela(new JanelaDiagnostico(_contexto, this, operador) { Owner = operador }, opcoes);
            diagnostico.Show();
            await diagnostico.TestarAsync();
            // A rodada pode ter começado sozinha ao abrir; aí TestarAsync volta na hora e a espera é aqui.
            await diagnostico.Concluido.Task;
            await CapturarJanelaAsync(diagnostico, opcoes, "diagnostico");
            Log.Info("Autoteste do diagnóstico concluído.");
        }
        catch (Exception erro)
        {
            Log.Erro("Autoteste do diagnóstico falhou.", erro);
        }
        finally
        {
            diagnostico?.Close();
            operador.Close();
            FecharPrograma();
        }
    }

    /// <summary>Confere se o servidor de fotos da rede local responde no endereço que os QR codes usam.</summary>
    private async Task TestarServidorAsync()
    {
        var servidor = _contexto.ServidorFotos;
        if (servidor is null || !servidor.Rodando)
        {
            Log.Aviso($"Autoteste: o servidor de fotos não está no ar ({servidor?.Motivo ?? "sem servidor"}).");
            return;
        }
        var ip = ServidorFotos.EnderecosLocais().FirstOrDefault();
        if (ip is null)
        {
            Log.Aviso("Autoteste: sem rede; o servidor de fotos não tem endereço para os QR codes.");
            return;
        }
        var endereco = $"http://{ip}:{servidor.Porta}/";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var resposta = await http.GetAsync(endereco);
            Log.Info($"Autoteste: o servidor de fotos respondeu {(int)resposta.StatusCode} em {endereco}.");
        }
        catch (Exception erro)
        {
            Log.Aviso($"Autoteste: o servidor de fotos não respondeu em {endereco}.", erro);
        }
    }

    /// <summary>Tela do e-mail: captura vazia, digita um endereço pelo teclado da tela e manda.</summary>
    private async Task PreencherEmailAsync(OpcoesAutoTeste opcoes)
    {
        await Task.Delay(600);
        Capturar(opcoes, "06d_email");
        DigitarNoTeclado("beatriz.rocha");
        ApertarTecla("@gmail.com");
        await Task.Delay(400);
        Capturar(opcoes, "06d_email_preenchido");
        BtnProximoCadastro.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }

    /// <summary>O painel do operador, aberto fora da tela só para a captura e fechado sem salvar nada.</summary>
    private async Task CapturarPainelOperadorAsync(OpcoesAutoTeste opcoes)
    {
        JanelaOperador operador = JanelaForaDaTela(new JanelaOperador(_contexto, this, false), opcoes);
        try
        {
            operador.Show();
            await CapturarJanelaAsync(operador, opcoes, "11_operador");
        }
        catch (Exception erro)
        {
            Log.Aviso("Autoteste: não foi possível capturar o painel do operador.", erro);
        }
        finally
        {
            operador.Close();
        }
    }

    /// <summary>
    /// Espera a janela desenhar e grava o que ela mostra na pasta do autoteste, com o mesmo nome de
    /// arquivo que as capturas da tela do convidado.
    /// </summary>
    private async Task CapturarJanelaAsync(Window janela, OpcoesAutoTeste opcoes, string nome)
    {
        await Task.Delay(1200);
        try
        {
            janela.UpdateLayout();
            var bmp = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(janela.ActualWidth)),
                Math.Max(1, (int)Math.Ceiling(janela.ActualHeight)), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(janela);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(Path.Combine(opcoes.PastaCapturas, $"{opcoes.Largura}x{opcoes.Altura}_{nome}.png"));
            enc.Save(fs);
        }
        catch (Exception erro) { Log.Aviso($"Falha ao capturar a janela {nome}.", erro); }
    }

    /// <summary>
    /// Põe a janela do teste fora da tela e da barra de tarefas; com opções, no tamanho pedido (reduzido
    /// para caber no monitor, nunca ampliado), como no autoteste do editor das telas.
    /// </summary>
    private static T JanelaForaDaTela<T>(T janela, OpcoesAutoTeste? opcoes = null) where T : Window
    {
        janela.ShowInTaskbar = false;
        janela.WindowStartupLocation = WindowStartupLocation.Manual;
        janela.WindowState = WindowState.Normal;
        janela.Left = -30000;
        janela.Top = -30000;
        if (opcoes is not null)
        {
            var escala = Math.Min(1, 0.98 * Math.Min(
                SystemParameters.PrimaryScreenWidth / Math.Max(1, opcoes.Largura),
                SystemParameters.PrimaryScreenHeight / Math.Max(1, opcoes.Altura)));
            janela.Width = Math.Max(400, Math.Floor(opcoes.Largura * escala));
            janela.Height = Math.Max(300, Math.Floor(opcoes.Altura * escala));
        }
        return janela;
    }
}
