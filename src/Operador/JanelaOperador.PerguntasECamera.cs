/*
 * Builds and runs part of the operator window: editable cards for the sign-up questions, the
 * sign-up spreadsheet actions for the open event, and the camera tab with its live image and
 * checklist. Every spreadsheet action starts from PastaDoEventoAtual and does nothing when there
 * is no open event or no file, then reports in TxtStatusGeral or a message box. The camera tab
 * subscribes to the camera's live frames only while its tab is selected. Frames pass through the
 * displayer into MostrarQuadroPainel, which keeps only the newest one for the UI thread.
 * AtualizarAssistente reads the camera's concrete type, its state, the loaded settings lists and
 * the time of the last frame to rebuild the checklist, and starts a settings load when those lists
 * are still empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cabine.App.Camera;
using Cabine.App.Infra;
using Cabine.Core.Camera;
using Cabine.Core.Eventos;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Operador;

/// <summary>
/// A parte da <see cref="JanelaOperador"/> que cuida do que está na janela aberta: a aba
/// Câmera (imagem ao vivo e ajustes) e as planilhas de cadastro do evento.
/// </summary>
public partial class JanelaOperador
{
    /// <summary>
    /// Monta o cartão de uma pergunta editável.
    /// </summary>
    private FrameworkElement CartaoPergunta(Evento evento, PerguntaCadastro pergunta, int numero)
    {
        Brush fraco = (Brush)FindResource("TextoFraco");

        // Each control starts from the question's current values. The combo index is the numeric
        // value of pergunta.Tipo, and the options row compares it with TipoPergunta.UmaDaLista, so
        // TiposPergunta must list the types in enum order.
        var texto = new TextBox { Text = pergunta.Texto, MaxLength = 120 };
        var tipo = new ComboBox { ItemsSource = TiposPergunta, SelectedIndex = (int)pergunta.Tipo, Width = 220, Margin = new Thickness(0, 3, 14, 3) };
        var obrigatoria = new CheckBox { Content = "Obrigatória", IsChecked = pergunta.Obrigatoria, VerticalAlignment = VerticalAlignment.Center };
        var opcoes = new TextBox { Text = pergunta.Opcoes, MaxLength = 400 };
        // An orange hint line placed at the bottom of the card; nothing in this method sets its
        // text.
        var aviso = new TextBlock
        {
            Style = (Style)FindResource("DicaFuncao"),
            Margin = new Thickness(0, 2, 0, 0),
            Foreground = new SolidColorBrush(Color.FromRgb(194, 106, 0))
        };
        var tirar = new Button
        {
            Content = "Tirar",
            Margin = new Thickness(10, 3, 0, 3),
            ToolTip = "Tirar esta pergunta"
        };

        // Inside the DockPanel the label is docked left and the options box, as the last child,
        // fills the rest of the width.
        DockPanel linhaOpcoes = new() { Margin = new Thickness(0, 2, 0, 0) };
        TextBlock rotuloOpcoes = new() { Style = (Style)FindResource("Rotulo"), Text = "Opções (separadas por vírgula):" };
        DockPanel.SetDock(rotuloOpcoes, Dock.Left);
        linhaOpcoes.Children.Add(rotuloOpcoes);
        linhaOpcoes.Children.Add(opcoes);

        // Shared handler for every edit on the card. It looks the question up by Id in
        // evento.Config.Cadastro.Perguntas and writes only to that entry, so nothing is applied once the question
        // is gone from the list. It then shows the options row only for UmaDaLista and refreshes
        // the warning for the whole event.
        void AoMudar()
        {
            PerguntaCadastro? existente = evento.Config.Cadastro.Perguntas.FirstOrDefault(p => p.Id == pergunta.Id);
            if (existente is not null)
            {
                existente.Texto = texto.Text;
                existente.Tipo = (TipoPergunta)tipo.SelectedIndex;
                // IsChecked is a nullable bool; comparing it with true turns null into false.
                existente.Obrigatoria = obrigatoria.IsChecked == true;
                existente.Opcoes = opcoes.Text;
            }
            linhaOpcoes.Visibility = tipo.SelectedIndex == (int)TipoPergunta.UmaDaLista ? Visibility.Visible : Visibility.Collapsed;
            AtualizarAvisoPergunta(evento);
        }
        // Checked and Unchecked are separate CheckBox events, so both are hooked. TextChanged
        // fires on every keystroke, so AoMudar runs once per character typed.
        texto.TextChanged += (_, _) => AoMudar();
        tipo.SelectionChanged += (_, _) => AoMudar();
        obrigatoria.Checked += (_, _) => AoMudar();
        obrigatoria.Unchecked += (_, _) => AoMudar();
        opcoes.TextChanged += (_, _) => AoMudar();
        // Removes every question with this Id, saves the event right away, then rebuilds the
        // question list from the updated event through MontarPerguntasCadastro.
        tirar.Click += (_, _) =>
        {
            evento.Config.Cadastro.Perguntas.RemoveAll(p => p.Id == pergunta.Id);
            _contexto.Repositorio.Salvar(evento);
            MontarPerguntasCadastro(evento);
        };

        // DockPanel order matters: the number docks left and Tirar docks right. The text box is
        // added last, so it fills the space between them.
        DockPanel cabecalho = new();
        TextBlock rotuloNumero = new() { Style = (Style)FindResource("Rotulo"), Text = $"Pergunta {numero}:", FontWeight = FontWeights.SemiBold };
        DockPanel.SetDock(rotuloNumero, Dock.Left);
        DockPanel.SetDock(tirar, Dock.Right);
        cabecalho.Children.Add(rotuloNumero);
        cabecalho.Children.Add(tirar);
        cabecalho.Children.Add(texto);

        WrapPanel meio = new() { Margin = new Thickness(0, 2, 0, 0) };
        meio.Children.Add(new TextBlock { Style = (Style)FindResource("Rotulo"), Text = "Tipo:" });
        meio.Children.Add(tipo);
        meio.Children.Add(obrigatoria);

        StackPanel conteudo = new();
        conteudo.Children.Add(cabecalho);
        conteudo.Children.Add(meio);
        conteudo.Children.Add(linhaOpcoes);
        conteudo.Children.Add(aviso);
        // Runs once after the controls exist, so the options row and the warning match the
        // starting type before the card is shown. It also writes the unchanged values back onto
        // the stored question.
        AoMudar();

        return new Border
        {
            Child = conteudo,
            Background = Brushes.White,
            BorderBrush = (Brush)FindResource("Borda"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };
    }

    /// <summary>
    /// Refaz o aviso de cada cartão de pergunta do evento: o convidado só vê a pergunta com texto e,
    /// se for de lista, com pelo menos duas opções. Os cartões estão na ordem das perguntas.
    /// </summary>
    private void AtualizarAvisoPergunta(Evento evento)
    {
        var perguntas = evento.Config.Cadastro.Perguntas;
        var cartoes = ListaPerguntasCadastro.Children.OfType<Border>().ToList();
        for (var i = 0; i < cartoes.Count && i < perguntas.Count; i++)
        {
            if (cartoes[i].Child is not StackPanel { Children: [.., TextBlock aviso] }) continue;
            var pergunta = perguntas[i];
            aviso.Text = string.IsNullOrWhiteSpace(pergunta.Texto)
                ? "Sem o texto, esta pergunta não aparece para o convidado."
                : pergunta.Tipo == TipoPergunta.UmaDaLista && pergunta.ListaOpcoes().Count < 2
                    ? "Escreva pelo menos duas opções, separadas por vírgula: até lá, a pergunta não aparece para o convidado."
                    : "";
            aviso.Visibility = aviso.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // ---------------------------------------------------------------- planilhas de cadastro

    /// <summary>A pasta do evento aberto, ou null quando não há evento aberto.</summary>
    private string? PastaDoEventoAtual()
    {
        Evento? evento = _contexto.Evento;
        return evento is null ? null : _contexto.Repositorio.Pasta(evento);
    }

    /// <summary>
    /// Refreshes the count line and enables the open, copy and delete buttons only when at least
    /// one file exists. Example: 12 rows spread over 2 files gives "12 cadastros neste evento" plus
    /// the note that the questions changed. With no open event the text is cleared and the buttons
    /// keep their previous state.
    /// </summary>
    private void AtualizarTotalCadastros()
    {
        string? pastaEvento = PastaDoEventoAtual();
        if (pastaEvento is null)
        {
            TxtTotalCadastros.Text = "";
            return;
        }
        try
        {
            // Contar and Arquivos read the folder separately. If either throws, the buttons stay
            // as they were and a read error replaces the count.
            int cadastros = PlanilhaCadastros.Contar(pastaEvento);
            int arquivos = PlanilhaCadastros.Arquivos(pastaEvento).Count;
            TxtTotalCadastros.Text = (cadastros == 1 ? "1 cadastro neste evento" : $"{cadastros} cadastros neste evento")
                + (arquivos > 1 ? $" (em {arquivos} planilhas: as perguntas mudaram no meio do evento)" : "");
            BtnAbrirCadastros.IsEnabled = BtnCopiarCadastros.IsEnabled = BtnApagarCadastros.IsEnabled = arquivos > 0;
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível contar os cadastros do evento.", ex);
            TxtTotalCadastros.Text = "Não foi possível ler a planilha dos cadastros.";
        }
    }

    private void AbrirCadastros()
    {
        string? pastaEvento = PastaDoEventoAtual();
        // The list is treated as ordered from oldest to newest, so only its last path is opened.
        List<string> arquivos = pastaEvento is null ? new List<string>() : PlanilhaCadastros.Arquivos(pastaEvento);
        if (arquivos.Count == 0)
        {
            TxtStatusGeral.Text = "Ainda não há cadastros neste evento.";
            return;
        }
        // UseShellExecute hands the path to the operating system, which opens it with the program
        // associated with .csv. Without it, Process.Start would try to run the file itself.
        try
        {
            // A mais nova por último: é a que segue gravando.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(arquivos[^1]) { UseShellExecute = true });
            TxtStatusGeral.Text = arquivos.Count > 1
                ? "Abri a planilha mais nova (" + Path.GetFileName(arquivos[^1]) + "). As outras estão na pasta do evento."
                : "Planilha aberta. Enquanto ela estiver aberta no Excel, os próximos cadastros vão para uma planilha nova (nada se perde).";
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível abrir a planilha dos cadastros.", ex);
            MessageBox.Show(this, "Não foi possível abrir a planilha. Confira se há um programa de planilhas (Excel) instalado.",
                "Cadastros");
        }
    }

    private void CopiarCadastros()
    {
        Evento? evento = _contexto.Evento;
        string? pastaEvento = PastaDoEventoAtual();
        // Both an open event, needed for its name, and at least one file are required; otherwise
        // only the status text changes.
        List<string> arquivos = pastaEvento is null ? new List<string>() : PlanilhaCadastros.Arquivos(pastaEvento);
        if (evento is null || arquivos.Count == 0)
        {
            TxtStatusGeral.Text = "Ainda não há cadastros neste evento.";
            return;
        }
        // Makes the event name usable in a file name: every character the platform forbids in file
        // names becomes '_', and spaces at both ends are trimmed. Example: "Festa/Jardim" becomes
        // "Festa_Jardim".
        string nomeSeguro = new(evento.Nome.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        nomeSeguro = nomeSeguro.Trim();
        try
        {
            if (arquivos.Count == 1)
            {
                // Um arquivo só: uma cópia com o nome do evento.
                Microsoft.Win32.SaveFileDialog dialogo = new()
                {
                    Title = "Salvar uma cópia dos cadastros",
                    FileName = "cadastros - " + nomeSeguro + ".csv",
                    Filter = "Planilha (*.csv)|*.csv"
                };
                // ShowDialog returns bool?, so a result other than true counts as a cancel, and
                // the method returns without any status message.
                if (dialogo.ShowDialog(this) != true)
                {
                    return;
                }
                // overwrite: true replaces a file that already exists at the chosen path instead
                // of throwing.
                File.Copy(arquivos[0], dialogo.FileName, overwrite: true);
                TxtStatusGeral.Text = "Cópia salva em " + dialogo.FileName + ".";
            }
            else
            {
                // Mais de um (as perguntas mudaram): copia cada um para uma pasta escolhida.
                Microsoft.Win32.OpenFolderDialog pasta = new() { Title = "Pasta para salvar as planilhas dos cadastros" };
                if (pasta.ShowDialog(this) != true)
                {
                    return;
                }
                foreach (string arquivo in arquivos)
                {
                    // Each copy keeps its own file name behind the event name, so the copies never
                    // collide with each other; files with the same name already in the target
                    // folder are replaced. If one copy fails, the earlier copies stay and the
                    // catch reports the error.
                    File.Copy(arquivo, System.IO.Path.Combine(pasta.FolderName, nomeSeguro + " - " + Path.GetFileName(arquivo)), overwrite: true);
                }
                TxtStatusGeral.Text = $"{arquivos.Count} planilhas copiadas para {pasta.FolderName}.";
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível salvar a cópia dos cadastros.", ex);
            MessageBox.Show(this, "Não foi possível salvar a cópia. Confira se o pendrive (ou a pasta) está disponível e tente de novo.",
                "Cadastros");
        }
    }

    /// <summary>
    /// Deletes every sign-up file of the open event, but only after a Yes/No confirmation.
    /// </summary>
    private void ApagarCadastros()
    {
        string? pastaEvento = PastaDoEventoAtual();
        if (pastaEvento is null)
        {
            return;
        }
        // The count is read before deleting, so the question and the log line can say how many
        // sign-ups will be lost.
        int total = PlanilhaCadastros.Contar(pastaEvento);
        if (PlanilhaCadastros.Arquivos(pastaEvento).Count == 0)
        {
            TxtStatusGeral.Text = "Não há cadastros para apagar neste evento.";
            return;
        }
        string pergunta = "Apagar " + (total == 1 ? "o cadastro" : $"os {total} cadastros") + " deste evento?\n\n"
            + "Isso não tem volta: a planilha some deste computador. Se ainda precisar dos dados, toque em Não e use antes \"Salvar uma cópia…\".";
        // The last argument makes No the default result. Only an explicit Yes goes on to delete.
        if (MessageBox.Show(this, pergunta, "Apagar os cadastros", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            // ApagarTodos returns the number of files removed; the log line records it next to the
            // number of sign-ups.
            int apagados = PlanilhaCadastros.ApagarTodos(pastaEvento);
            Log.Info($"Cadastros do evento apagados pelo operador ({total} cadastro(s), {apagados} planilha(s)).");
            TxtStatusGeral.Text = "Cadastros apagados.";
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível apagar os cadastros do evento.", ex);
            MessageBox.Show(this, "Não foi possível apagar. Se a planilha estiver aberta no Excel, feche-a e tente de novo.",
                "Apagar os cadastros");
        }
        // Runs after both success and failure, so the count and the button states follow whatever
        // files remain.
        AtualizarTotalCadastros();
    }

    // ---------------------------------------------------------------- aba Câmera

    private void IniciarAbaCamera()
    {
        // Wires the tab once. The displayer is given MostrarQuadroPainel and hands it BitmapSource
        // frames. Tab changes turn the live view on or off, and the reload button re-reads the
        // settings.
        _exibidorPainel = new ExibidorLiveView(MostrarQuadroPainel);
        // Selection events from controls inside the tabs also reach this handler; the Source check
        // keeps only the changes made on Abas itself.
        Abas.SelectionChanged += (_, e) =>
        {
            // O SelectionChanged das abas é borbulhado: só reage às da própria TabControl.
            if (e.Source == Abas)
            {
                AtualizarLiveViewDoPainel();
            }
        };
        BtnRecarregarAjustes.Click += async (_, _) => await CarregarAjustesAsync();
        // Closing the window releases the frame subscription and turns off the live view, if this
        // tab had turned it on.
        Closed += (_, _) => PararLiveViewDoPainel();
    }

    private void AtualizarLiveViewDoPainel()
    {
        // Starts the live view when the camera tab becomes selected and stops it for any other
        // tab. The _liveViewDoPainel flag keeps repeated selection events from subscribing twice
        // or calling LigarLiveView again.
        bool deveLigar = ReferenceEquals(Abas.SelectedItem, AbaCamera);
        if (deveLigar && !_liveViewDoPainel)
        {
            // The handler is attached before LigarLiveView, so frames raised right after the call
            // already reach AoQuadroPainel.
            _contexto.Camera.QuadroLiveView += AoQuadroPainel;
            _contexto.Camera.LigarLiveView();
            _liveViewDoPainel = true;
            // The load runs without being awaited, so switching tabs does not wait for the camera;
            // its exceptions are not observed here.
            _ = CarregarAjustesAsync();
        }
        else if (!deveLigar)
        {
            PararLiveViewDoPainel();
        }
    }

    /// <summary>A imagem ao vivo foi ligada por esta aba (o diagnóstico não a desliga então).</summary>
    internal bool LiveViewDoPainelLigado => _liveViewDoPainel;

    private void PararLiveViewDoPainel()
    {
        // Does nothing unless this tab turned the live view on. Switching tabs and then closing
        // the window therefore calls DesligarLiveView only once.
        if (!_liveViewDoPainel)
        {
            return;
        }
        _contexto.Camera.QuadroLiveView -= AoQuadroPainel;
        _contexto.Camera.DesligarLiveView();
        _liveViewDoPainel = false;
    }

    private void AoQuadroPainel(byte[] jpeg)
    {
        // Forwards the JPEG bytes only; the null check covers frames that arrive before
        // IniciarAbaCamera has created the displayer.
        _exibidorPainel?.Receber(jpeg);
    }

    /// <summary>
    /// Merges frames into one UI update. Each call overwrites the pending frame under the lock, and
    /// only a call that finds no update queued calls BeginInvoke. Example: three frames that arrive
    /// before the UI thread runs produce a single dispatch, which shows only the third.
    /// </summary>
    private void MostrarQuadroPainel(BitmapSource quadro)
    {
        // Leva só o quadro mais novo até o programa: o resto passou da hora de aparecer.
        lock (this)
        {
            _quadroPainelPendente = quadro;
            if (_quadroPainelAgendado)
            {
                return;
            }
            _quadroPainelAgendado = true;
        }
        Dispatcher.BeginInvoke(() =>
        {
            BitmapSource? atual;
            // The pending frame and the flag are cleared together under the lock. A frame arriving
            // just after this queues a new dispatch instead of being lost.
            lock (this)
            {
                atual = _quadroPainelPendente;
                _quadroPainelPendente = null;
                _quadroPainelAgendado = false;
            }
            if (atual is null)
            {
                return;
            }
            ImgAoVivo.Source = atual;
            // Rotation is applied again on every frame, so a change to Config.RotacaoCamera shows
            // on the next frame. LayoutTransform makes layout use the rotated size.
            ImgAoVivo.LayoutTransform = new RotateTransform(Config.RotacaoCamera);
            TxtSemImagem.Visibility = Visibility.Collapsed;
            // This UTC timestamp drives the live-image row and the "no image" overlay in
            // AtualizarAssistente.
            _ultimoQuadroPainel = DateTime.UtcNow;
        });
    }

    private async Task PreencherWebcamsAsync()
    {
        try
        {
            List<WebcamDisponivel> lista = await CameraWebcam.ListarDispositivosAsync();
            // Index 0 is always the automatic entry with no Id and no name; the detected devices
            // follow it.
            List<ItemWebcam> itens = new()
            {
                new ItemWebcam("Automática (Logitech primeiro)", null, null)
            };
            itens.AddRange(lista.Select(w => new ItemWebcam(w.Rotulo, w.Id, w.Nome)));
            // Preferência: o id da câmera (detalhe estável); se não houver, o nome (configs antigos).
            int selecionado = -1;
            if (!string.IsNullOrWhiteSpace(Config.WebcamId))
            {
                selecionado = itens.FindIndex(i => i.Id == Config.WebcamId);
            }
            if (selecionado < 0 && !string.IsNullOrWhiteSpace(Config.WebcamNome))
            {
                selecionado = itens.FindIndex(i => i.Nome == Config.WebcamNome);
            }
            if (selecionado < 0 && (!string.IsNullOrWhiteSpace(Config.WebcamId) || !string.IsNullOrWhiteSpace(Config.WebcamNome)))
            {
                itens.Add(new ItemWebcam((Config.WebcamNome ?? "Webcam escolhida antes") + " (desconectada)",
                    Config.WebcamId, Config.WebcamNome));
                selecionado = itens.Count - 1;
            }
            // _webcams keeps the same order as the combo's labels, which lets
            // SalvarWebcamEscolhida map the selected index back to an Id and a name.
            _webcams = itens;
            CmbWebcam.ItemsSource = itens.Select(i => i.Rotulo).ToList();
            // Math.Max turns "nothing saved" (-1) into index 0, the automatic entry.
            CmbWebcam.SelectedIndex = Math.Max(0, selecionado);
        }
        catch (Exception ex)
        {
            // On failure both the combo items and _webcams keep their previous values.
            Log.Aviso("Não foi possível listar as webcams.", ex);
        }
    }

    private void SalvarWebcamEscolhida()
    {
        // Does nothing when the list was never filled or the index falls outside it.
        if (_webcams is null || CmbWebcam.SelectedIndex < 0 || CmbWebcam.SelectedIndex >= _webcams.Count)
        {
            return;
        }
        // The chosen entry's Id and name go into Config; choosing the automatic entry leaves both
        // null.
        ItemWebcam escolhida = _webcams[CmbWebcam.SelectedIndex];
        if (escolhida.Id is null && escolhida.Nome is null)
        {
            Config.WebcamId = null;
            Config.WebcamNome = null;
        }
        else
        {
            Config.WebcamId = escolhida.Id;
            Config.WebcamNome = escolhida.Nome;
        }
    }

    private void AtualizarAssistente()
    {
        ICamera camera = _contexto.Camera;
        // The checklist is rebuilt from scratch on every call, and the switch picks rows by the
        // camera's concrete type.
        List<ItemAssistente> itens = new();

        switch (camera)
        {
            case CameraSimulada:
                // The test camera gets a single attention row and no setting checks.
                itens.Add(Atencao("Câmera de teste em uso", "Para usar a Canon, escolha 'Câmera Canon (pelo cabo USB)' em Conexão, logo abaixo, e toque em 'Iniciar evento' para trocar a câmera."));
                break;
            case CameraPtp ptp:
                itens.Add(camera.Estado == EstadoCamera.Pronta
                    ? Ok("Câmera conectada", camera.Nome)
                    : Erro("Câmera conectada", camera.Aviso ?? "Ligue a câmera e conecte o cabo USB no computador."));
                // The mode row reads the _ajustesPtp entry with code 0x500E. It stays neutral
                // until the camera is ready and that setting is loaded. Value 1 gives the
                // manual-mode row; any other value is described through ValoresPtp.Descrever.
                DescricaoAjuste? modoPtp = _ajustesPtp.FirstOrDefault(a => a.Codigo == 0x500E);
                if (camera.Estado != EstadoCamera.Pronta || modoPtp is null)
                {
                    itens.Add(Neutro("Seletor de modos em M", "Conecte a câmera para conferir."));
                }
                else if (modoPtp.Atual == 1)
                {
                    itens.Add(Ok("Seletor de modos em M", "Modo manual: ISO, abertura e velocidade podem ser ajustados aqui."));
                }
                else
                {
                    itens.Add(Atencao("Seletor de modos em M", "A câmera está em " + ValoresPtp.Descrever(modoPtp.Codigo, modoPtp.Atual, ptp.EhSony)
                        + ". Para a cabine, use M (luz sempre igual)."));
                }
                // The JPEG row appears only once the quality setting is loaded. It is an error
                // when the described value contains "Só RAW", matched exactly and with case.
                DescricaoAjuste? qualidadePtp = _ajustesPtp.FirstOrDefault(a => a.Codigo == 0x5004);
                if (qualidadePtp is not null)
                {
                    string gravacaoPtp = ValoresPtp.Descrever(qualidadePtp.Codigo, qualidadePtp.Atual, ptp.EhSony);
                    itens.Add(gravacaoPtp.Contains("Só RAW", StringComparison.Ordinal)
                        ? Erro("Foto em JPEG", "A câmera está gravando só RAW: o programa precisa do JPEG. Troque a qualidade da imagem logo abaixo.")
                        : Ok("Foto em JPEG", gravacaoPtp));
                }
                // Added for every camera of this type, whatever its state.
                itens.Add(Atencao("Em teste", "O controle da " + (ptp.EhSony ? "Sony" : "Nikon") + " pelo cabo é novo: confira a câmera e tire fotos de teste antes de cada evento."));
                break;
            case CameraWebcam:
                // A webcam gets a connection row plus a fixed neutral note about image settings.
                itens.Add(camera.Estado == EstadoCamera.Pronta
                    ? Ok("Webcam conectada", camera.Nome)
                    : Erro("Webcam conectada", camera.Aviso ?? "Conecte a webcam na porta USB e feche outros programas que usam a câmera."));
                itens.Add(Neutro("Ajustes de imagem", "Na webcam, brilho e foco são automáticos. Para controle total (ISO, abertura, velocidade, balanço e flash), use uma Canon, Nikon ou Sony pelo cabo."));
                break;
            default:
                // Every other camera type starts by checking the Edsdk files. DllEncontrada
                // reports the found path through its out parameter, and GetDirectoryName keeps
                // only the folder for the message.
                bool achou = Edsdk.DllEncontrada(out string? caminhoDll);
                itens.Add(achou
                    ? Ok("Arquivos da Canon (EDSDK)", "Encontrados em " + Path.GetDirectoryName(caminhoDll) + ".")
                    : Erro("Arquivos da Canon (EDSDK)", "Não encontrados. Copie EDSDK.dll e EdsImage.dll (64 bits) para a pasta do programa, ou escolha a pasta em Conexão."));
                itens.Add(camera.Estado == EstadoCamera.Pronta
                    ? Ok("Câmera conectada", camera.Nome)
                    : Erro("Câmera conectada", camera.Aviso ?? "Ligue a câmera e conecte o cabo USB. Feche outros programas da câmera (inclusive o da própria Canon)."));
                // The mode row reads the _ajustes entry with property Edsdk.PropAeMode. 3u gives the
                // manual-mode row, Edsdk.ModoVideo an error, and any other value an attention row described by
                // ValoresCanon.ModoCamera.
                AjusteCamera? modo = _ajustes.FirstOrDefault(a => a.Propriedade == Edsdk.PropAeMode);
                if (camera.Estado != EstadoCamera.Pronta || modo is null)
                {
                    itens.Add(Neutro("Seletor de modos em M", "Conecte a câmera para conferir."));
                }
                else if (modo.Atual == 3u)
                {
                    itens.Add(Ok("Seletor de modos em M", "Modo manual: ISO, abertura e velocidade podem ser ajustados aqui."));
                }
                else if (modo.Atual == Edsdk.ModoVideo)
                {
                    itens.Add(Erro("Seletor de modos em M", "A câmera está no modo VÍDEO e não tira fotos. Gire o seletor para M."));
                }
                else
                {
                    itens.Add(Atencao("Seletor de modos em M", "A câmera está em " + ValoresCanon.ModoCamera(modo.Atual) + ". Para a cabine, use M (luz sempre igual)."));
                }
                // Ok when the camera is ready with no warning; attention carrying the warning when
                // it is ready with one; neutral when it is not ready.
                itens.Add(camera.Estado == EstadoCamera.Pronta && camera.Aviso is null
                    ? Ok("Bateria e lente", "Tudo certo.")
                    : camera.Estado == EstadoCamera.Pronta
                        ? Atencao("Bateria e lente", camera.Aviso)
                        : Neutro("Bateria e lente", "Conecte a câmera para conferir."));
                break;
        }

        // Shown only while this tab holds the live view. It is Ok when the last frame arrived less
        // than 2 seconds ago.
        if (_liveViewDoPainel)
        {
            bool chegando = DateTime.UtcNow - _ultimoQuadroPainel < TimeSpan.FromSeconds(2);
            itens.Add(chegando
                ? Ok("Imagem ao vivo", "Chegando normalmente.")
                : Atencao("Imagem ao vivo", "Ainda sem imagem. Confira a conexão da câmera."));
        }

        ListaAssistente.ItemsSource = itens;

        // The overlay appears after 3 seconds without frames, a longer wait than the row's 2
        // seconds. MostrarQuadroPainel hides it again with the next frame.
        if (DateTime.UtcNow - _ultimoQuadroPainel > TimeSpan.FromSeconds(3))
        {
            TxtSemImagem.Visibility = Visibility.Visible;
        }

        // Prefers the path already loaded, with AvisoPastaEdsdk's note added. Otherwise it shows
        // where DllEncontrada finds the file, or says none was found.
        TxtEdsdk.Text = Edsdk.CaminhoCarregado is not null
            ? "Em uso: " + Edsdk.CaminhoCarregado + AvisoPastaEdsdk()
            : Edsdk.DllEncontrada(out string? caminho) ? "Em uso: " + caminho : "Arquivos da Canon não encontrados.";

        // Asks for the settings again only when this tab has the live view, the camera is ready,
        // both lists are still empty and no load is running. This way a checklist refresh never
        // starts a second load while one is running.
        if (_liveViewDoPainel && (camera is CameraCanon or CameraPtp) && camera.Estado == EstadoCamera.Pronta
            && _ajustes.Count == 0 && _ajustesPtp.Count == 0 && !_carregandoAjustes)
        {
            _ = CarregarAjustesAsync();
        }
    }

    /// <summary>
    /// Quando a pasta gravada na configuração não tem os arquivos da ponte, o programa está
    /// usando outra cópia (a do lado do programa, ou a geral do computador): costuma ser a
    /// razão de a configuração "não surtir efeito" depois do reinício.
    /// </summary>
    private string AvisoPastaEdsdk()
    {
        try
        {
            string gravada = Config.PastaEdsdk;
            // No note when PrecisaReiniciar reports that the saved folder needs no restart.
            if (!Edsdk.PrecisaReiniciar(gravada))
            {
                return "";
            }
            // If the saved folder holds EDSDK.dll, the note says it applies after a restart; if
            // not, it says the loaded file stays in use.
            return File.Exists(Path.Combine(gravada, "EDSDK.dll"))
                ? "\nA pasta nova vale depois de fechar e abrir o programa."
                : "\nA pasta escolhida não tem os arquivos da Canon: continua valendo o arquivo acima.";
        }
        catch
        {
            // Any error during the check gives no note, so the path line is still shown.
            return "";
        }
    }

    /// <summary>
    /// Each checklist helper pairs the title and detail with a fixed glyph, a shared status colour
    /// and a pale background; every row gets a new background brush.
    /// </summary>
    private static ItemAssistente Ok(string titulo, string detalhe) =>
        new(titulo, detalhe, "\uE73E", CorOk, new SolidColorBrush(Color.FromRgb(234, 247, 240)));

    private static ItemAssistente Atencao(string titulo, string detalhe) =>
        new(titulo, detalhe, "\uE7BA", CorAtencao, new SolidColorBrush(Color.FromRgb(254, 242, 229)));

    private static ItemAssistente Erro(string titulo, string detalhe) =>
        new(titulo, detalhe, "\uE711", CorErro, new SolidColorBrush(Color.FromRgb(252, 238, 237)));

    private static ItemAssistente Neutro(string titulo, string detalhe) =>
        new(titulo, detalhe, "\uE946", CorNeutra, new SolidColorBrush(Color.FromRgb(243, 244, 248)));
}
