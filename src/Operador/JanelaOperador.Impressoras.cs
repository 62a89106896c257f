/*
 * Lets the operator export the background catalogue and the measurement templates to a file they
 * choose, pick ready-made backgrounds for the current event, and record and check the two
 * photo-printer profiles keyed "tirinha" and "padrao". Every printer action first resolves the
 * configured printer with ServicoImpressao.Resolver. It then opens that PrintQueue on a
 * LocalPrintServer for this call only and disposes it at the end. Profiles are kept in
 * Config.PerfisDnp as Base64 driver bytes and persisted with _contexto.SalvarConfig, and
 * AtualizarPerfisDnp redraws their descriptions after each change. IniciarPerfisDnp and
 * IniciarGabaritos should run once, because each call adds another set of click handlers.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Cabine.App.Impressao;
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Microsoft.Win32;

namespace Cabine.App.Operador;

public partial class JanelaOperador
{
    private void SalvarCatalogoFundos()
    {
        // A null path means the catalogue is not on this machine, so the operator gets a status
        // message instead of a save dialog.
        string? origem = BibliotecaFundos.Catalogo();
        if (origem is null)
        {
            TxtStatusGeral.Text = "O catálogo de fundos não está neste computador. Atualize o programa para receber.";
            return;
        }
        var dialogo = new SaveFileDialog
        {
            Title = "Salvar o catálogo de fundos (PDF)",
            FileName = "IxtaLia - Catálogo de fundos.pdf",
            Filter = "PDF (*.pdf)|*.pdf",
            InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
        };
        // Any result other than true (cancelled or closed) stops here, and nothing is written.
        if (dialogo.ShowDialog(this) != true) return;
        try
        {
            // overwrite: true lets the copy replace a file the operator picked in the dialog.
            System.IO.File.Copy(origem, dialogo.FileName, overwrite: true);
            TxtStatusGeral.Text = "Catálogo salvo em " + dialogo.FileName + ".";
            // Opens Explorer with the saved file selected. If Explorer fails to start, the
            // Win32Exception goes to the filter below even though the copy has already succeeded.
            Process.Start("explorer.exe", $"/select,\"{dialogo.FileName}\"");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Cabine.Core.Infra.Log.Aviso("Não foi possível salvar o catálogo de fundos.", ex);
            TxtStatusGeral.Text = "Não deu para salvar o catálogo: " + ex.Message;
        }
    }

    private void EscolherFundosProntos()
    {
        Evento? evento = _contexto.Evento;
        if (evento is null) return;
        var disponiveis = BibliotecaFundos.DoEvento(evento.Config, _contexto.Repositorio.Pasta(evento)).ToList();
        // Imported backgrounds are always kept. Only the ready-made ones are offered for
        // replacement.
        List<string> importados = disponiveis.Where(f => !BibliotecaFundos.EhPronto(f)).ToList();
        List<string> prontos = disponiveis.Where(BibliotecaFundos.EhPronto).ToList();
        // The free slots are 5 minus the imported count. With 2 imported the chooser gets 3; with
        // 5 or more it gets zero or a negative number.
        List<string>? escolhidos = JanelaFundosProntos.Escolher(this, prontos, 5 - importados.Count, evento.Config.TipoExemplo);
        // A null result means the chooser was cancelled and the list stays untouched. Otherwise
        // the list is rebuilt as imported first, then the chosen ones, which drops any earlier
        // ready-made picks.
        if (escolhidos is not null)
            AlterarFundos(lista => { lista.Clear(); lista.AddRange(importados); lista.AddRange(escolhidos); });
    }
}

public partial class JanelaOperador
{
    private void IniciarPerfisDnp()
    {
        BtnPerfilTirinha.Click += (_, _) => ConfigurarPerfil("tirinha");
        BtnPerfilPadrao.Click += (_, _) => ConfigurarPerfil("padrao");
        BtnLimparPerfis.Click += (_, _) =>
        {
            // After clearing, GetValueOrDefault gives null for both keys, and that null is what
            // Descrever and Inicial receive from then on.
            Config.PerfisDnp.Clear();
            _contexto.SalvarConfig();
            Cabine.Core.Infra.Log.Info("Configurações da DNP apagadas: volta à configuração montada pelo programa.");
            AtualizarPerfisDnp();
        };
        AtualizarPerfisDnp();
    }

    private void IniciarGabaritos()
    {
        BtnGabaritosPdf.Click += (_, _) => SalvarGabaritos(zip: false);
        BtnGabaritosPdfNovo.Click += (_, _) => SalvarGabaritos(zip: false);
        BtnGabaritosZip.Click += (_, _) => SalvarGabaritos(zip: true);
        BtnGabaritosZipNovo.Click += (_, _) => SalvarGabaritos(zip: true);
    }

    /// <summary>
    /// formato only affects the ZIP name and contents, and the PDF branch ignores it. None of the
    /// button handlers pass it, so they all use the null default.
    /// </summary>
    private void SalvarGabaritos(bool zip, FormatoArte? formato = null)
    {
        var dialogo = new SaveFileDialog
        {
            Title = zip
                ? "Salvar os gabaritos dos modelos (ZIP)"
                : "Salvar o gabarito com as medidas (PDF)",
            FileName = zip
                ? GabaritosPdf.NomeZip(formato)
                : "IxtaLia - gabarito com as medidas.pdf",
            Filter = zip ? "Arquivo ZIP (*.zip)|*.zip" : "PDF (*.pdf)|*.pdf",
            InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop),
        };
        if (dialogo.ShowDialog(this) != true) return;
        try
        {
            // The stream is closed before the status and Explorer steps, so the file is complete
            // by the time Explorer selects it.
            using (var stream = File.Create(dialogo.FileName))
            {
                if (zip) GabaritosPdf.GerarZip(stream, formato);
                else GabaritosPdf.Gerar(stream);
            }
            TxtStatusGeral.Text = "Gabaritos salvos em " + dialogo.FileName + ".";
            Process.Start("explorer.exe", $"/select,\"{dialogo.FileName}\"");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Cabine.Core.Infra.Log.Aviso("Não foi possível salvar os gabaritos.", ex);
            TxtStatusGeral.Text = "Não deu para salvar os gabaritos: " + ex.Message;
        }
    }

    private void AtualizarPerfisDnp()
    {
        try
        {
            (string Fila, string Porta)? alvo = ServicoImpressao.Resolver(Config.Impressora);
            // With no printer resolved, both profile buttons are disabled, so ConfigurarPerfil
            // cannot be reached from them.
            if (alvo is null)
            {
                TxtPerfilTirinha.Text = TxtPerfilPadrao.Text = "Nenhuma impressora de foto encontrada.";
                BtnPerfilTirinha.IsEnabled = BtnPerfilPadrao.IsEnabled = false;
                return;
            }
            BtnPerfilTirinha.IsEnabled = BtnPerfilPadrao.IsEnabled = true;
            using var servidor = new LocalPrintServer();
            using PrintQueue fila = new(servidor, alvo.Value.Fila);
            // Each description is built from the open queue and the stored Base64 string for its
            // key, or null when that key was never saved.
            TxtPerfilTirinha.Text = Cabine.App.Impressao.PerfisDnp.Descrever(
                fila, Config.PerfisDnp.GetValueOrDefault("tirinha"));
            TxtPerfilPadrao.Text = Cabine.App.Impressao.PerfisDnp.Descrever(
                fila, Config.PerfisDnp.GetValueOrDefault("padrao"));
        }
        catch (Exception ex)
        {
            // Any failure, including opening the queue, is only logged. Labels and buttons keep
            // whatever state they had reached.
            Cabine.Core.Infra.Log.Aviso("Falha ao mostrar as configurações da DNP.", ex);
        }
    }

    private void ConfigurarPerfil(string chave)
    {
        try
        {
            (string Fila, string Porta)? alvo = ServicoImpressao.Resolver(Config.Impressora);
            if (alvo is null)
            {
                System.Windows.MessageBox.Show(this, "Nenhuma DNP encontrada no Windows.",
                    "Impressora", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only the exact key "tirinha" counts as the strip profile. Any other key is treated
            // as the standard one.
            bool tirinha = chave == "tirinha";
            using var servidor = new LocalPrintServer();
            using PrintQueue fila = new(servidor, alvo.Value.Fila);
            // Inicial gets the saved string (null if none) and the strip flag, and returns the
            // driver bytes the dialog opens with.
            byte[] inicial = Cabine.App.Impressao.PerfisDnp.Inicial(
                fila, Config.PerfisDnp.GetValueOrDefault(chave), tirinha);
            IntPtr janela = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            byte[]? escolhida = Cabine.App.Impressao.PerfisDnp.PassarPeloDriver(janela, fila.Name, inicial, exibir: true);
            // A null result is treated as a cancel and nothing is saved. Because this returns from
            // inside try, the closing refresh is skipped.
            if (escolhida is null) return;
            // Stored as Base64 so the raw driver bytes fit in the text config. Saving the same key
            // again overwrites the earlier value.
            Config.PerfisDnp[chave] = Convert.ToBase64String(escolhida);
            _contexto.SalvarConfig();
            // Registra divergências em relação ao que o programa montaria sozinho.
            using (var conversor = new PrintTicketConverter(fila.Name, PrintTicketConverter.MaxPrintSchemaVersion))
            {
                // The program's own ticket is converted to driver bytes and sent through the same
                // driver without a window, so both arrays are in the driver's form before they are
                // compared.
                byte[]? montada = Cabine.App.Impressao.PerfisDnp.PassarPeloDriver(
                    IntPtr.Zero, fila.Name,
                    conversor.ConvertPrintTicketToDevMode(ServicoImpressao.CriarTicket(fila, tirinha), BaseDevModeType.UserDefault),
                    exibir: false);
                if (montada is not null)
                {
                    // Compares positions only up to the shorter length and lists the offsets that
                    // differ. For example, arrays of 10 and 12 bytes that differ at 3 and 7 give a
                    // count of 2 and "3, 7". The log keeps at most 80 offsets.
                    var divergencias = Enumerable.Range(0, Math.Min(montada.Length, escolhida.Length))
                        .Where(i => montada[i] != escolhida[i]).ToList();
                    Cabine.Core.Infra.Log.Info(
                        $"Configuração da DNP \"{chave}\" guardada pela janela ({escolhida.Length} bytes). " +
                        $"Diferente da montada pelo programa em {divergencias.Count} byte(s): {string.Join(", ", divergencias.Take(80))}.");
                }
            }
            // When EhDnp is false, the cut setting is not inspected. Saving the strip profile then
            // marks the cut as unconfirmed until the operator confirms it after a test print. This
            // branch refreshes by itself because its return skips the final refresh.
            if (!ServicoImpressao.EhDnp(fila))
            {
                if (tirinha)
                {
                    _contexto.Impressao.ConfirmarCorteTirinha(Config, fila, confirmado: false);
                    _contexto.SalvarConfig();
                    System.Windows.MessageBox.Show(this, "Configuração da tirinha guardada. Agora imprima a 'Página de teste: tirinha' e confirme se ela saiu cortada.",
                        "Impressora", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                AtualizarPerfisDnp();
                return;
            }
            // Rebuilds a PrintTicket from the string just saved and reads its cut value. A null
            // ticket gives a null cut, which counts as missing for the strip.
            PrintTicket? ticket = Cabine.App.Impressao.PerfisDnp.Ticket(fila, Config.PerfisDnp[chave]);
            string? corte = ticket is null ? null : Cabine.App.Impressao.PerfisDnp.Corte(ticket);
            // The strip must have "CUT_2INCH" and the standard profile must not. The profile is
            // kept either way; the operator is only warned to reopen the dialog.
            if (tirinha && corte != "CUT_2INCH")
                System.Windows.MessageBox.Show(this, "Na tirinha, o '2inch cut' ficou desativado. Abra de novo e ative o '2inch cut'.", "Impressora",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            else if (!tirinha && corte == "CUT_2INCH")
                System.Windows.MessageBox.Show(this, "Na polaroid e 10x15, o '2inch cut' deve ficar desativado. Abra de novo e desative.", "Impressora",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            Cabine.Core.Infra.Log.Erro("Falha ao configurar a DNP pela janela do driver.", ex);
            System.Windows.MessageBox.Show(this, "Não foi possível abrir a janela da DNP: " + ex.Message,
                "Impressora", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Runs after normal completion and after any caught failure.
        AtualizarPerfisDnp();
    }

    /// <summary>
    /// dono lets a caller attach the question to another window. Without it, the operator window
    /// owns the boxes.
    /// </summary>
    private void PerguntarCorteTirinha(Window? dono = null)
    {
        try
        {
            (string Fila, string Porta)? alvo = ServicoImpressao.Resolver(Config.Impressora);
            if (alvo is null) return;
            using var servidor = new LocalPrintServer();
            using PrintQueue fila = new(servidor, alvo.Value.Fila);
            // No question is asked when both EhDnp and CorteAutomaticoDnp hold for the queue, and
            // the stored confirmation is left as it is.
            if (ServicoImpressao.EhDnp(fila) && ServicoImpressao.CorteAutomaticoDnp(Config, fila)) return;
            const string pergunta =
                "Espere a folha de teste sair da impressora.\n\n" +
                "A tirinha saiu CORTADA no meio, em duas tiras de 5x15?";
            // No is the default button, so pressing Enter records the cut as not confirmed.
            bool cortou = System.Windows.MessageBox.Show(dono ?? this, pergunta, "Corte da tirinha", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;
            // The answer is passed with the queue to ConfirmarCorteTirinha and persisted at once,
            // before EsquecerCorteTirinha runs.
            _contexto.Impressao.ConfirmarCorteTirinha(Config, fila, cortou);
            _contexto.SalvarConfig();
            EsquecerCorteTirinha();
            if (cortou)
                TxtStatusGeral.Text = "Corte da tirinha confirmado nesta impressora: os modelos de tirinha estão liberados.";
            else
                System.Windows.MessageBox.Show(dono ?? this,
                    "Sem o corte confirmado, as tirinhas ficam guardadas na fila (nunca saem inteiras) e " +
                    "saem cortadas assim que você confirmar.\n\n" +
                    "Para ligar o corte: toque em 'Configurar a tirinha na janela da impressora', ative o " +
                    "corte de 2 polegadas (no driver pode aparecer como 2inch cut, 2x6, 6x2 split ou " +
                    "5x15x2) e imprima a página de teste da tirinha de novo.",
                    "Corte da tirinha", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Cabine.Core.Infra.Log.Aviso("Falha ao confirmar o corte da tirinha.", ex);
        }
        AtualizarPerfisDnp();
    }
}
