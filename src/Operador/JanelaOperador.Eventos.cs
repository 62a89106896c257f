/*
 * Sets up and maintains events from the operator window, with all members sharing `_contexto` for
 * the event in use and its folders. A new event's config is filled from dropdown choices or cloned
 * from another event, with the clone's image files copied into the new event's folder. Artwork is
 * imported and sent to space marking, and events can be activated, opened or deleted. Deletion
 * runs two slow checks on background tasks with a time limit, warns about queued uploads, asks
 * through a custom dialog, then deletes permanently, sends to the Recycle Bin, or only renames the
 * json files. Background changes go through `AlterarFundos`, which saves the list (deduplicated,
 * at most five) and redraws the cards.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cabine.App.Infra;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Cabine.Core.Compartilhar;
using Cabine.Core.Efeitos;
using Microsoft.Win32;

namespace Cabine.App.Operador;

public partial class JanelaOperador : Window
{
    /// <summary>
    /// Dropdowns de Tempos, Impressão e Redes do cadastro: o operador escolhe sem conhecer o
    /// nome dos campos do evento.json.
    /// </summary>
    private void AplicarEscolhasNovo(ConfigEvento c)
    {
        // Clearing `SegundosPorPose` drops any per-pose timings already in the config, so only the
        // three values set here remain from this choice.
        void Tempos(int primeira, int demais, int revisao)
        {
            c.SegundosAntesPrimeiraFoto = primeira;
            c.SegundosAntesDemaisFotos = demais;
            c.SegundosRevisao = revisao;
            c.SegundosPorPose.Clear();
        }
        // Index 0, or any index above 3, matches no case and leaves the timings as they are. For
        // example, index 2 sets 10 s before the first photo, 5 s before the others and 6 s of
        // review.
        switch (CmbTemposNovo.SelectedIndex)
        {
            case 1: Tempos(5, 3, 3); break;
            case 2: Tempos(10, 5, 6); break;
            case 3: Tempos(15, 8, 8); break;
        }
        // Index 0 leaves both print flags untouched. Index 1 shows a print button, 2 prints
        // automatically with no button, and 3 turns both off.
        switch (CmbImpressaoNovo.SelectedIndex)
        {
            case 1:
                c.MostrarBotaoImprimir = true;
                c.ImprimirAutomaticamente = false;
                break;
            case 2:
                c.MostrarBotaoImprimir = false;
                c.ImprimirAutomaticamente = true;
                break;
            case 3:
                c.MostrarBotaoImprimir = false;
                c.ImprimirAutomaticamente = false;
                break;
        }
        // These three fields are always overwritten, whatever the dropdowns say. An unchecked box
        // or a null `IsChecked` counts as false.
        c.MostrarQrCode = ChkQrNovo.IsChecked == true;
        c.GaleriaOnline = ChkGaleriaNovo.IsChecked == true;
        c.TipoEntrega = EntregaNovo();
    }

    /// <summary>Tipo de entrega marcado no bloco "Novo evento".</summary>
    private TipoEntrega EntregaNovo() =>
        RbNovoEntregaDigital.IsChecked == true ? TipoEntrega.SoDigital
        : RbNovoEntregaImpressa.IsChecked == true ? TipoEntrega.SoImpressa : TipoEntrega.Completa;

    /// <summary>
    /// Marca a entrega do evento novo: a do evento copiado ou, sem ele, digital e impressa. O rádio
    /// marcado mostra só os passos (impressão, entrega no celular) que essa entrega usa.
    /// </summary>
    private void PreencherEntregaNovo(Evento? origem)
    {
        var tipo = origem?.Config.TipoEntrega ?? TipoEntrega.Completa;
        (tipo == TipoEntrega.SoDigital ? RbNovoEntregaDigital
         : tipo == TipoEntrega.SoImpressa ? RbNovoEntregaImpressa : RbNovoEntregaAmbas).IsChecked = true;
    }

    /// <summary>
    /// Evento novo = cópia do evento de origem: copia as configurações e as imagens que elas
    /// referenciam (o tipo de exemplo vem do novo; senha da galeria e link da marca ficam vazios).
    /// Devolve um aviso curto para a tela ao criar. Falhar aqui nunca derruba a criação.
    /// </summary>
    private string? CopiarConfiguracao(Evento novo, Evento origem)
    {
        try
        {
            // The round trip through JSON with the same options gives new objects, so the edits
            // below never reach `origem.Config`.
            var copia = JsonSerializer.Deserialize<ConfigEvento>(JsonSerializer.Serialize(origem.Config, ArquivoJson.Opcoes), ArquivoJson.Opcoes);
            // When deserialization yields null, `novo.Config` is left unchanged and the caller
            // gets the fallback message.
            if (copia is null) return "Não deu para copiar as configurações: o evento começou com o padrão.";
            copia.TipoExemplo = novo.Config.TipoExemplo;
            copia.SenhaGaleria = null;
            copia.LinkMarca = null;
            // Each referenced file is copied into the new event's folder, and the field takes the
            // name actually used there. It becomes null when the name is empty, the file is
            // missing or the copy fails, so no reference points back into the origin folder.
            copia.ImagemFundo = CopiarArquivoDoEvento(origem, novo, copia.ImagemFundo);
            copia.ImagemSorria = CopiarArquivoDoEvento(origem, novo, copia.ImagemSorria);
            copia.ImagemFundoFoto = CopiarArquivoDoEvento(origem, novo, copia.ImagemFundoFoto);
            // Os fundos prontos do app (BibliotecaFundos) não pertencem ao evento: ficam como estão.
            copia.FundosFoto = (copia.FundosFoto ?? new List<string>()).Select(f => BibliotecaFundos.EhPronto(f) ? f : CopiarArquivoDoEvento(origem, novo, f)).Where(f => f is not null).Select(f => f!).ToList();
            copia.ImagemFundoTelas = CopiarArquivoDoEvento(origem, novo, copia.ImagemFundoTelas);
            copia.ImagemFundoEmPe = CopiarArquivoDoEvento(origem, novo, copia.ImagemFundoEmPe);
            copia.ImagemFundoTelasEmPe = CopiarArquivoDoEvento(origem, novo, copia.ImagemFundoTelasEmPe);
            copia.LogoEvento = CopiarArquivoDoEvento(origem, novo, copia.LogoEvento);
            copia.ArquivoFonteTitulos = CopiarArquivoDoEvento(origem, novo, copia.ArquivoFonteTitulos);
            // The config is assigned only after every copy has run. An exception before this point
            // leaves `novo.Config` as it was and returns the fallback text.
            novo.Config = copia;
            return "Configurações copiadas de \"" + origem.Nome + "\".";
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao copiar as configurações de outro evento.", ex);
            return "Não deu para copiar as configurações: o evento começou com o padrão.";
        }
    }

    /// <summary>Copia uma imagem da pasta do evento de origem para a pasta do evento novo (sem sobrescrever outra).</summary>
    private string? CopiarArquivoDoEvento(Evento origem, Evento novo, string? nome)
    {
        // An empty or whitespace name means the field had no image, so null is returned without
        // touching the disk.
        if (string.IsNullOrWhiteSpace(nome)) return null;
        try
        {
            // Stored names are relative to the event folder, so the source is resolved against the
            // origin's folder.
            var arquivo = Path.Combine(_contexto.Repositorio.Pasta(origem), nome);
            if (!File.Exists(arquivo)) return null;
            // Only the file name part of `nome` is kept, so the copy lands directly in the new
            // folder. `CaminhoLivre` picks the destination path, and a `File.Copy` failure is
            // caught below as a null result.
            var destino = NomesArquivo.CaminhoLivre(Path.Combine(_contexto.Repositorio.Pasta(novo), Path.GetFileName(nome)));
            File.Copy(arquivo, destino);
            // Returns the bare file name, matching the folder-relative form the config fields
            // hold.
            return Path.GetFileName(destino);
        }
        catch (Exception ex) { Log.Aviso("Não foi possível copiar a imagem " + nome + " do evento de origem.", ex); return null; }
    }

    /// <summary>Usa o evento selecionado na lista: salva o que estava na tela, ativa o novo e atualiza a lista.</summary>
    private void AtivarSelecionado()
    {
        // Without a selection, only the status text changes and the active event stays as is.
        if (ListaEventos.SelectedItem is not ItemEvento item) { TxtStatusGeral.Text = "Selecione um evento na lista."; return; }
        // Saving before activating makes pending on-screen edits go to the previously active event
        // rather than the newly selected one.
        _contexto.SalvarEvento();
        _contexto.AtivarEvento(item.Evento.Id);
        TxtStatusGeral.Text = "Evento em uso: " + item.Evento.Nome + ".";
        AtualizarEventos();
    }

    /// <summary>
    /// Does nothing when no event is active.
    /// </summary>
    private void AbrirPastaEvento() { if (_contexto.Evento is not null) Sistema.AbrirPasta(_contexto.Repositorio.Pasta(_contexto.Evento)); }

    private void AdicionarArte()
    {
        var evento = _contexto.Evento;
        if (evento is null) return;
        var caixa = new OpenFileDialog
        {
            Title = "Escolha a arte (PNG)",
            Filter = "Artes PNG (*.png)|*.png",
            Multiselect = true,
        };
        // A cancelled dialog leaves the event and the message area untouched.
        if (caixa.ShowDialog(this) != true) return;
        var avisos = new List<string>();
        var sobAnalise = new List<ArteEvento>();
        foreach (var arquivo in caixa.FileNames)
        {
            // Each chosen file is handled on its own: a failed one adds a "não adicionada" line
            // and the loop goes on, and each pending item is prefixed with that file's name.
            var (arte, pendencias) = _contexto.Repositorio.AdicionarArte(evento, arquivo);
            var nome = Path.GetFileName(arquivo);
            avisos.Add(arte is not null
                ? nome + ": adicionada (" + Formatos.Nome(arte.Formato) + "). Agora marque os espaços das fotos no editor."
                : nome + ": não adicionada.");
            avisos.AddRange(pendencias.Select(p => nome + ": " + p));
            if (arte is not null) sobAnalise.Add(arte);
        }
        // Messages are shown together after the loop, and the list is refreshed before any art
        // enters space marking.
        TxtMensagensEvento.Text = string.Join(Environment.NewLine, avisos);
        AtualizarEventos();
        // Cada arte recém copiada passa pelo reconhecimento de espaços.
        foreach (var arte in sobAnalise) MarcarEspacosDaArte(evento, arte);
    }

    /// <summary>
    /// Duplicar = evento novo copiando as configurações do selecionado: abre o bloco "Novo evento"
    /// com ele em "Copiar de" e o nome sugerido; as artes o operador escolhe ali.
    /// </summary>
    private void IniciarDuplicarEvento()
    {
        BtnDuplicarEvento.Click += (_, _) =>
        {
            if (ListaEventos.SelectedItem is not ItemEvento item)
            {
                TxtStatusGeral.Text = "Selecione na lista o evento que quer duplicar.";
                return;
            }
            AbrirNovoEvento();
            TxtNomeNovoEvento.Text = item.Evento.Nome + " (cópia)";
            if (CmbCopiarDe.Tag is List<Evento?> lista)
                CmbCopiarDe.SelectedIndex = Math.Max(0, lista.FindIndex(e => e?.Id == item.Evento.Id));
            TxtMensagensEvento.Text = $"As configurações vêm de \"{item.Evento.Nome}\". Confira o nome, escolha as artes e toque em Criar agora.";
        };
    }

    private void IniciarExcluirEvento()
    {
        // The lambda is `async void`, so the try/catch keeps an unexpected exception logged
        // instead of escaping the click handler. Calling this method twice would attach two
        // handlers and run the deletion twice per click.
        BtnExcluirEvento.Click += async (_, _) =>
        {
            try
            {
                await ExcluirSelecionadoAsync();
            }
            catch (Exception ex)
            {
                Log.Erro("Excluir evento: falha inesperada.", ex);
            }
        };
    }

    private async Task ExcluirSelecionadoAsync()
    {
        // Without a selection, only the status text changes.
        if (ListaEventos.SelectedItem is not ItemEvento item)
        {
            TxtStatusGeral.Text = "Selecione na lista o evento que quer excluir.";
            return;
        }
        var evento = item.Evento;
        var pasta = _contexto.Repositorio.Pasta(evento);
        // Duas conferências lentas (nunca no UI thread): a Lixeira e as fotos ainda na fila.
        (int nosEnvios, int nosEmails) esperando = (0, 0);
        // Disabling the button blocks a second run while the checks are awaited. The `finally`
        // re-enables it even if a task throws.
        BtnExcluirEvento.IsEnabled = false;
        TxtStatusGeral.Text = "Conferindo a pasta do evento…";
        string? semLixeira;
        try
        {
            // Both checks start at once on the thread pool. Each is raced against its own
            // `LimiteConferirLixeira` delay, and the second race starts only after the first, so
            // the total wait can reach about twice the limit.
            var conferirLixeira = Task.Run(() => MotivoSemLixeira(pasta));
            var contar = Task.Run(() => ContarEsperandoInternet(pasta));
            // On timeout, the check task is left running and its result ignored; the reason set
            // below makes any photo deletion take the permanent path.
            if (await Task.WhenAny(conferirLixeira, Task.Delay(LimiteConferirLixeira)) == conferirLixeira)
                semLixeira = await conferirLixeira;
            else
            {
                Log.Aviso($"Excluir evento: a conferência da pasta passou de {LimiteConferirLixeira.TotalSeconds:0} s; a exclusão será tratada como definitiva.", null);
                semLixeira = "a pasta deste evento demorou demais para ser conferida (disco lento ou muitas fotos), então não dá para garantir a Lixeira.";
            }
            // A timed-out count leaves `esperando` at (0, 0).
            if (await Task.WhenAny(contar, Task.Delay(LimiteConferirLixeira)) == contar)
                esperando = await contar;
        }
        finally
        {
            BtnExcluirEvento.IsEnabled = true;
            TxtStatusGeral.Text = "";
        }
        // For example, 3 queued photos and 0 emails gives only the photo phrase; when both are
        // above zero they are joined with " e ".
        if (esperando.nosEnvios + esperando.nosEmails > 0)
        {
            var partes = esperando.nosEnvios > 0 && esperando.nosEmails > 0
                ? Plural.Fotos(esperando.nosEnvios) + " e " + Plural.Emails(esperando.nosEmails)
                : esperando.nosEnvios > 0 ? Plural.Fotos(esperando.nosEnvios) : Plural.Emails(esperando.nosEmails);
            // No is the default button, and any answer other than Yes cancels the deletion.
            if (MessageBox.Show(this,
                    $"O evento \"{evento.Nome}\" ainda tem {partes} esperando a internet para subir.\n\n" +
                    "Se excluir agora, isso não sobe mais: os convidados não recebem essas fotos e a galeria fica incompleta.\n\n" +
                    "O melhor é esperar a fila zerar (aba Compartilhar) e excluir depois.\n\nExcluir mesmo assim?",
                    "Excluir evento: fotos esperando internet", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
        }
        // `apagarFotos` is used only when the operator confirmed.
        var (confirmou, apagarFotos) = PerguntarExclusao(evento, semLixeira);
        if (!confirmou) return;
        // This second warning appears only when photos are to be deleted and the Recycle Bin is
        // not assured.
        if (apagarFotos && semLixeira is not null)
        {
            // Segundo aviso, direto e sem meio-termo: aqui o único caminho é a exclusão PERMANENTE.
            if (MessageBox.Show(this,
                    $"ATENÇÃO: {semLixeira}\n\n" +
                    $"As fotos do evento \"{evento.Nome}\" serão apagadas PARA SEMPRE, sem passar pela Lixeira do Windows. Não dá para recuperar depois.\n\n" +
                    "Apagar mesmo assim?",
                    "Excluir evento: exclusão definitiva", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
        }

        try
        {
            // Deactivating first keeps the context from pointing at the event whose folder is
            // about to be removed or renamed.
            if (_contexto.Evento?.Id == evento.Id) _contexto.AtivarEvento(null);
            // One of three paths runs: permanent delete, delete to the Recycle Bin, or keep the
            // files and only rename the event json files.
            if (apagarFotos && semLixeira is not null)
            {
                // Exclusão permanente: não há Lixeira garantida para esta pasta.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(pasta,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.DeletePermanently);
                Log.Info($"Evento '{evento.Nome}' excluído com as fotos, sem Lixeira ({semLixeira}): {pasta}");
                TxtStatusGeral.Text = "Evento \"" + evento.Nome + "\" excluído. As fotos foram apagadas definitivamente.";
            }
            else if (apagarFotos)
            {
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(pasta,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
                Log.Info("Evento '" + evento.Nome + "' excluído com as fotos (pasta enviada para a Lixeira): " + pasta);
                TxtStatusGeral.Text = "Evento \"" + evento.Nome + "\" excluído. As fotos foram para a Lixeira do Windows.";
            }
            else
            {
                // Só tira das listas: renomeia os evento.json para ele não reaparecer como "recuperado".
                // Sempre os dois arquivos — se sobra o .bak, a Listar traz o evento de volta ao perder o json.
                foreach (var nome in new[] { "evento.json", "evento.json.bak" })
                {
                    // `Replace` maps "evento.json.bak" to "evento.excluido.json.bak", and
                    // `overwrite` lets an earlier excluded copy in the same folder be replaced.
                    var arquivo = Path.Combine(pasta, nome);
                    if (File.Exists(arquivo)) File.Move(arquivo, Path.Combine(pasta, nome.Replace("evento.json", "evento.excluido.json")), overwrite: true);
                }
                Log.Info("Evento '" + evento.Nome + "' excluído da lista; fotos mantidas em " + pasta);
                TxtStatusGeral.Text = $"Evento \"{evento.Nome}\" excluído da lista. As fotos continuam em {pasta}.";
            }
        }
        catch (Exception ex)
        {
            // A failure in any branch is logged and shown. The list is still refreshed below,
            // since the event may already be deactivated.
            Log.Erro("Falha ao excluir o evento '" + evento.Nome + "'.", ex);
            MessageBox.Show(this, "Não foi possível excluir o evento: " + ex.Message, "Excluir evento", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Runs after every confirmed attempt, whether it succeeded or failed.
        AtualizarEventos();
    }

    /// <summary>
    /// A exclusão com Lixeira é a rede de segurança do operador (foto é documento do cliente): ela
    /// só acontece de verdade quando o disco/pasta aceita (disco fixo) — em rede, removível ou
    /// pasta muito grande o Windows apaga PARA SEMPRE. Devolve o motivo para o aviso; null quando
    /// a Lixeira funciona. Roda em background: pasta grande faz um cálculo de tamanho demorado.
    /// </summary>
    private static string? MotivoSemLixeira(string pasta)
    {
        try
        {
            // A full path starting with two backslashes is a UNC network path and is rejected
            // before any drive lookup.
            var raiz = Path.GetFullPath(pasta);
            if (raiz.StartsWith(@"\\", StringComparison.Ordinal)) return "a pasta deste evento está na rede, e a rede não tem Lixeira.";
            // The root of the full path, such as "D:\", identifies the drive whose type and size
            // are checked.
            var disco = new DriveInfo(Path.GetPathRoot(raiz)!);
            if (disco.DriveType is DriveType.Removable or DriveType.Network or DriveType.CDRom or DriveType.Ram)
                return "a pasta deste evento está num disco removível ou de rede (" + disco.Name + "), que não tem Lixeira.";
            // A missing folder has nothing to measure and returns null, meaning the Recycle Bin
            // applies.
            if (!Directory.Exists(raiz)) return null;
            long bytes = 0;
            // This recursive sum of file sizes is the slow step that makes the caller run this
            // method off the UI thread.
            foreach (var f in new DirectoryInfo(raiz).EnumerateFiles("*", SearchOption.AllDirectories)) bytes += f.Length;
            // Pasta acima de 5% do disco é tratada como grande demais para a Lixeira.
            return disco.TotalSize > 0 && bytes > disco.TotalSize / 20
                ? $"a pasta deste evento ({bytes / 1_073_741_824.0:0.0} GB) é grande demais para a Lixeira do Windows."
                : null;
        }
        catch (Exception ex)
        {
            // Any failure returns a reason rather than null, so the caller treats the deletion as
            // permanent.
            Log.Aviso("Excluir evento: não foi possível conferir o disco da pasta; a exclusão será tratada como definitiva.", ex);
            return "não foi possível confirmar que este disco tem Lixeira.";
        }
    }

    /// <summary>Quantas fotos e quantos e-mails deste evento ainda esperam a internet (fila local).</summary>
    private static (int nosEnvios, int nosEmails) ContarEsperandoInternet(string pasta)
    {
        try
        {
            // Queued uploads are counted as the .json files in Envios\Pendentes, and a missing
            // folder counts as zero. Queued emails come from `FilaEmails.Contar` on the same event
            // folder.
            var pendentes = Path.Combine(pasta, "Envios", "Pendentes");
            var nosEnvios = Directory.Exists(pendentes) ? Directory.EnumerateFiles(pendentes, "*.json").Count() : 0;
            return (nosEnvios, FilaEmails.Contar(pasta));
        }
        catch (Exception ex)
        {
            // A failure reports (0, 0), which means the caller shows no queued-upload warning.
            Log.Aviso("Excluir evento: não foi possível contar as fotos esperando a internet.", ex);
            return (0, 0);
        }
    }

    /// <summary>
    /// Confirmação própria do excluir evento: mensagem e botão em fonte grande. A opção de apagar
    /// as fotos diz com clareza se elas vão para a Lixeira ou se são apagadas para sempre.
    /// </summary>
    private (bool confirmou, bool apagarFotos) PerguntarExclusao(Evento evento, string? semLixeira)
    {
        // The dialog is built in code. `confirmou` becomes true only through the Excluir button;
        // closing the window or pressing Cancel leaves it false.
        var janela = new Window
        {
            Title = "Excluir evento",
            Owner = this,
            Width = 560,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
        };
        // The checkbox text follows `semLixeira`, so it matches the delete path the caller will
        // take for the same value.
        var apagarFotos = new CheckBox
        {
            Content = new TextBlock
            {
                Text = semLixeira is null
                    ? "Apagar também as fotos deste evento (originais, impressões e fotos digitais). Elas vão para a Lixeira do Windows."
                    : "Apagar também as fotos deste evento (originais, impressões e fotos digitais). " +
                      "ATENÇÃO: aqui elas NÃO passam pela Lixeira e são apagadas para sempre.",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460,
            },
            FontSize = 15,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var confirmou = false;
        var sim = new Button
        {
            Content = "Excluir",
            Padding = new Thickness(24, 9, 24, 9),
            Margin = new Thickness(10, 0, 0, 0),
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)), // vermelho = ação destrutiva
            BorderThickness = new Thickness(0),
        };
        // `IsCancel` lets the Esc key close the dialog as a cancel.
        var nao = new Button { Content = "Cancelar", Padding = new Thickness(24, 9, 24, 9), IsCancel = true };
        sim.Click += (_, _) => { confirmou = true; janela.Close(); };
        var linhaBotoes = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 22, 0, 0),
        };
        // Cancel is added first, so it sits to the left of Excluir in the right-aligned row.
        linhaBotoes.Children.Add(nao);
        linhaBotoes.Children.Add(sim);
        var miolo = new StackPanel { Margin = new Thickness(26) };
        miolo.Children.Add(new TextBlock { Text = "Excluir o evento \"" + evento.Nome + "\"?", FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        miolo.Children.Add(new TextBlock
        {
            Text = "Sem marcar a opção abaixo, o evento sai da lista e as fotos continuam guardadas na pasta do evento.",
            FontSize = 15, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
        });
        miolo.Children.Add(apagarFotos);
        miolo.Children.Add(linhaBotoes);
        janela.Content = miolo;
        // `ShowDialog` blocks until the window closes. The checkbox value is returned even on
        // cancel, and the caller ignores it then.
        janela.ShowDialog();
        return (confirmou, apagarFotos.IsChecked == true);
    }

    // ===================== FUNDO DA FOTO DO EVENTO =====================

    /// <summary>Redesenha os cartões dos fundos do evento (até 5, visíveis todos juntos).</summary>
    private void PreencherFundosEvento()
    {
        // The panel is always cleared first, so with no active event it stays empty.
        ListaFundosEvento.Children.Clear();
        var evento = _contexto.Evento;
        if (evento is null) return;
        var pasta = _contexto.Repositorio.Pasta(evento);
        var lista = BibliotecaFundos.DoEvento(evento.Config, pasta);
        // The cap of five shown here is the same one `AlterarFundos` enforces. The add button is
        // turned off once the list reaches it.
        TxtFundosEvento.Text = $"Fundos do evento ({lista.Count} de {5})";
        // The ready-backgrounds button is enabled only when the library has ready backgrounds, and
        // the catalog button only when a catalog exists.
        BtnFundosProntos.IsEnabled = BibliotecaFundos.Prontos().Count > 0;
        BtnCatalogoFundos.IsEnabled = BibliotecaFundos.Catalogo() is not null;
        BtnImagemFundoFoto.IsEnabled = lista.Count < 5;
        // Lista vazia: um aviso no lugar dos cartões.
        if (lista.Count == 0)
        {
            ListaFundosEvento.Children.Add(new TextBlock
            {
                Text = "Nenhum fundo escolhido ainda.",
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 4, 0, 4),
            });
            return;
        }
        foreach (var nome in lista)
        {
            // When `Caminho` returns null, the card still shows, but with no image.
            var caminho = BibliotecaFundos.Caminho(nome, pasta);
            var tirar = new Button { Content = "Tirar", Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(10, 3, 10, 3), HorizontalAlignment = HorizontalAlignment.Center };
            // Each Tirar button removes its own name through `AlterarFundos`, which saves the list
            // and rebuilds these cards.
            tirar.Click += (_, _) => AlterarFundos(l => l.Remove(nome));
            ListaFundosEvento.Children.Add(new StackPanel
            {
                Margin = new Thickness(0, 0, 12, 8),
                Width = 168,
                Children =
                {
                    new Border
                    {
                        Width = 168,
                        Height = 94,
                        CornerRadius = new CornerRadius(8),
                        ClipToBounds = true,
                        BorderThickness = new Thickness(2),
                        BorderBrush = new SolidColorBrush(Color.FromRgb(41, 178, 160)), // brand teal (paleta)
                        Child = new Image { Source = caminho is null ? null : Decodificador.AbrirArquivo(caminho, 340), Stretch = Stretch.UniformToFill },
                    },
                    new TextBlock { Text = BibliotecaFundos.Nome(nome), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) },
                    tirar,
                },
            });
        }
    }

    /// <summary>Aplica uma alteração na lista de fundos (até 5, sem repetir) e redesenha os cartões.</summary>
    private void AlterarFundos(Action<List<string>> alteracao)
    {
        var evento = _contexto.Evento;
        if (evento is null) return;
        // The list is read fresh from the stored config and folder, so every change starts from
        // the saved state.
        var lista = BibliotecaFundos.DoEvento(evento.Config, _contexto.Repositorio.Pasta(evento));
        alteracao(lista);
        AlterarEvento(c =>
        {
            // Duplicates are removed before the cap, so [a, b, a, c, d, e, f] becomes [a, b, c, d,
            // e].
            c.FundosFoto = lista.Distinct().Take(5).ToList();
            c.ImagemFundoFoto = null; // a lista é a fonte; o legado único não reaparece depois
            // Com fundo no evento e um modo que não usa os fundos do evento,
            // o modo passa a ser "fundo do evento".
            if (c.FundosFoto.Count > 0 && c.Fundo is not (ModoFundo.Imagem or ModoFundo.TelaVerde))
                c.Fundo = ModoFundo.Imagem;
        });
        // When the save switched the mode to `Imagem`, the combo is moved to match so the
        // screen shows the stored mode.
        if (evento.Config.Fundo == ModoFundo.Imagem && FundoDoIndice(CmbFundoFoto.SelectedIndex) != ModoFundo.Imagem)
            CmbFundoFoto.SelectedIndex = IndiceFundo(ModoFundo.Imagem);
        // Redraws the cards only after the change has been saved, so they show the stored list.
        PreencherFundosEvento();
        AtualizarBlocoTelaVerde();
    }

    private void ImportarFundo()
    {
        var evento = _contexto.Evento;
        if (evento is null) return;
        var caixa = new OpenFileDialog
        {
            Title = "Escolha a imagem do fundo",
            Filter = "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
        };
        if (caixa.ShowDialog(this) != true) return;
        try
        {
            // Cada imagem entra como arquivo novo na pasta do evento, sem sobrescrever outra.
            var destino = NomesArquivo.CaminhoLivre(Path.Combine(_contexto.Repositorio.Pasta(evento),
                "fundo_foto" + Path.GetExtension(caixa.FileName).ToLowerInvariant()));
            File.Copy(caixa.FileName, destino);
            // The limit is checked against the list read inside `AlterarFundos` at this moment.
            AlterarFundos(l => { if (l.Count < 5) l.Add(Path.GetFileName(destino)); });
        }
        catch (Exception ex)
        {
            // A failed copy is logged and shown in the status text, and the background list is
            // left as it was.
            Log.Erro("Falha ao copiar o fundo para o evento.", ex);
            TxtStatusGeral.Text = "Não foi possível copiar a imagem do fundo.";
        }
    }
}
