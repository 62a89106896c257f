/*
 * Implements the Events tab of the operator window. It wires the tab's buttons and the event list,
 * rebuilds the grouped event list, and fills every panel from the active event held in _contexto.
 * AtualizarEventos is the central refresh: it rebuilds the event and template items, starts one
 * background sheet preview per template card, and resets the combos while _preenchendoCombos
 * blocks saving. Template actions (adjust, replace, edit layout, new layout) save through
 * _contexto, then refresh either one preview or the whole tab. Test prints go through
 * EnviarFolhaDeTeste, which first opens a quick printer picker when the configured printer cannot
 * be resolved, saves that choice and only then queues the job.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using Microsoft.Win32;
using Cabine.App.Infra;
using Cabine.App.Camera;
using Cabine.App.Editor;
using Cabine.App.Impressao;
using Cabine.Core.Camera;
using Cabine.Core.Eventos;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.App.Operador;

public partial class JanelaOperador
{
    /// <summary>
    /// Attaches every handler of the tab and fills the new-event panel once. Each call adds another
    /// set of handlers, so calling it twice would run every action twice.
    /// </summary>
    private void IniciarAbaEventos()
    {
        BtnCriarEvento.Click += (_, _) => CriarEvento();
        BtnMostrarNovoEvento.Click += (_, _) => AbrirNovoEvento();
        BtnFecharNovoEvento.Click += (_, _) =>
            PainelNovoEvento.Visibility = Visibility.Collapsed;
        BtnAtivarEvento.Click += (_, _) => AtivarSelecionado();
        BtnAbrirPastaEvento.Click += (_, _) => AbrirPastaEvento();
        BtnAdicionarArte.Click += (_, _) => AdicionarArte();
        BtnCriarLayout.Click += (_, _) => CriarLayout();
        BtnEscolherArtesNovo.Click += async (_, _) => await EscolherArtesNovasAsync();
        // Clearing the chosen artwork also redraws the list, otherwise the panel would keep
        // showing the old files.
        BtnLimparArtesNovo.Click += (_, _) => { _artesNovas.Clear(); AtualizarArtesNovas(); };
        ListaEventos.MouseDoubleClick += (_, e) =>
        {
            // Duplo clique só vale dentro de um item da lista, não na barra de rolar.
            if (DentroDeItemDaLista(e.OriginalSource as DependencyObject))
                AtivarSelecionado();
        };
        ChkMontarNoEditor.Click += (_, _) => AtualizarArtesNovas();
        CmbCopiarDe.SelectionChanged += (_, _) => PreencherOpcoesNovo();
        // Any of the three equipment choices refreshes the timing notice, so the notice always
        // matches the checked option.
        foreach (var rb in new[] { RbNovoCabine, RbNovoTotem, RbNovoEspelho })
            rb.Checked += (_, _) => AtualizarAvisoTemposNovo();
        PreencherOpcoesNovo();
        AtualizarArtesNovas();
    }

    // É um "item da lista" (ListBoxItem) ou parte de dentro dele (texto, cor)? A barrinha de rolar
    // não entra — clique nela não pode virar evento.
    private static bool DentroDeItemDaLista(DependencyObject? elemento)
    {
        // Walks up from the clicked element until it meets an item, the list itself or a
        // scrollbar; reaching the top without a match counts as outside.
        while (elemento != null)
        {
            if (elemento is ListBoxItem) return true;
            // A click on the scrollbar or on the list background reaches one of these before any
            // ListBoxItem, so it is rejected here.
            if (elemento is System.Windows.Controls.Primitives.ScrollBar || elemento is ListBox) return false;
            // VisualTreeHelper.GetParent accepts only visual elements, so text elements such as a
            // Run inside a TextBlock climb through the logical tree instead.
            elemento = elemento is Visual
                ? VisualTreeHelper.GetParent(elemento)
                : LogicalTreeHelper.GetParent(elemento);
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the whole tab from _contexto and runs after any change to the events or to the
    /// active event; every panel below reads the same evento captured at the start.
    /// </summary>
    private void AtualizarEventos()
    {
        var evento = _contexto.Evento;
        var lista = _contexto.Repositorio.Listar();
        // Each event is wrapped with EmUso set by Id comparison with the active one, sorted by
        // Ordem, then grouped by its Grupo property.
        var eventos = new ListCollectionView(lista
            .Select(e => new ItemEvento { Evento = e, EmUso = e.Id == evento?.Id })
            .OrderBy(i => i.Ordem).ToList())
        { GroupDescriptions = { new PropertyGroupDescription("Grupo") } };
        // The group header style stays on the ListBox across refreshes, while ItemsSource is
        // replaced every time. The header binds Name, which is the group's Grupo value.
        if (ListaEventos.GroupStyle.Count == 0)                  // uma vez só
        {
            var titulo = new FrameworkElementFactory(typeof(TextBlock));
            titulo.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            titulo.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            titulo.SetValue(TextBlock.FontSizeProperty, 14d);
            titulo.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(19, 127, 111)));
            titulo.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 10, 0, 2));
            ListaEventos.GroupStyle.Add(new GroupStyle
            {
                HeaderTemplate = new DataTemplate { VisualTree = titulo }
            });
        }
        ListaEventos.ItemsSource = eventos;

        // Sem nenhum evento, a caixa de evento novo já fica à vista.
        if (lista.Count == 0) PainelNovoEvento.Visibility = Visibility.Visible;

        if (evento == null)
        {
            TxtEventoAtivo.Text = "Nenhum evento em uso";
            TxtEventoAtivoDetalhe.Text = "Escolha um evento na lista abaixo ou toque em \"+ Preparar um evento novo\".";
            BolaEventoAtivo.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 154, 34));
            IconeEventoAtivo.Text = "\uE7BA";
        }
        else
        {
            TxtEventoAtivo.Text = evento.Nome;
            // An event without its own equipment setting shows the default type from the global
            // config.
            MostrarEquipamentoAtivo(evento.Config.Equipamento ?? Config.TipoPadrao);
            TxtEventoAtivoDetalhe.Text =
                $"{evento.CriadoEm:dd/MM/yyyy}  ·  {Plural.Modelos(evento.Artes.Count)}  ·  {Plural.Sessoes(_contexto.Estado.TotalSessoes)}, {Plural.Impressoes(_contexto.Estado.TotalImpressoes)}";
            BolaEventoAtivo.Fill = (Brush)FindResource("Turquesa");
            IconeEventoAtivo.Text = "\uE73E";
        }
        VisualPainel.SetGrupoTitulo(AbaConfigEvento, evento?.Nome ?? "Nenhum evento em uso");
        VisualPainel.SetGrupoDetalhe(AbaConfigEvento, evento == null ? "Escolha um na aba Eventos." : evento.CriadoEm.ToString("dd/MM/yyyy"));
        EscolhaEquipamentoAtivo.Visibility = evento != null ? Visibility.Visible : Visibility.Collapsed;
        // Folder, add-artwork and new-layout actions all need an active event, so they are
        // disabled together.
        BtnAbrirPastaEvento.IsEnabled = BtnAdicionarArte.IsEnabled = BtnCriarLayout.IsEnabled = evento != null;
        // PodeDesmarcar runs when the checkbox is clicked, not when the list is built. With two
        // photo-taking templates active, the count is 2 and the first uncheck is allowed; the last
        // one then sees 1 and AoRecusar shows the notice. AoMudar saves at once.
        var itensArte = evento == null
            ? new List<ItemArte>()
            : evento.Artes.Select(a => new ItemArte
            {
                Arte = a, AoMudar = SalvarEventoAgora,
                // o último modelo que tira foto não se desmarca (sem nenhum, as próximas sessões não
                // teriam para onde ir); modelo que não tira foto não conta para isso.
                PodeDesmarcar = () => a.FotosPorSessao == 0 || evento.ArtesAtivas.Count() > 1,
                AoRecusar = () => TxtStatusGeral.Text = "Deixe pelo menos um modelo visível para o convidado."
            }).ToList();
        ListaArtes.ItemsSource = itensArte;
        // Previews are fire-and-forget: each one sets its own card's Previa when its rendering
        // finishes. A failed rendering leaves that card without a preview and does not affect the
        // others.
        foreach (var item in itensArte) _ = GerarPreviaCartaoAsync(item);
        LigarPaineisDoEvento(evento);
        PreencherPoses();
        PreencherAnimacoesEvento(evento);
        AtualizarAvisosEspelho();
        // Editable texts come from reflection, so any writable string property added to
        // TextosEvento appears here unless it is listed in TextosSemUso. Each row writes into this
        // event's Config.Textos.
        ListaTextos.ItemsSource = evento == null ? null : typeof(TextosEvento).GetProperties()
            .Where(p => p.PropertyType == typeof(string) && p.CanWrite && !TextosSemUso.Contains(p.Name))
            .Select(p => new ItemTexto { Rotulo = RotuloDoTexto(p), Propriedade = p, Textos = evento.Config.Textos }).ToList();
        // Enquanto se preenchem os combos, a troca de seleção não deve gravar o evento.
        _preenchendoCombos = true;
        try
        {
            // The combos are indexed by the enum's integer value, so the item order in each combo
            // must follow the enum order. An index of -1 clears the selection when there is no
            // event.
            CmbTipoExemplo.SelectedIndex = evento == null ? -1 : (int)evento.Config.TipoExemplo;
            CmbFiltro.SelectedIndex = evento == null ? -1 : (int)evento.Config.Filtro;
            CmbFundoFoto.SelectedIndex = evento == null ? -1 : IndiceFundo(evento.Config.Fundo);
        }
        finally { _preenchendoCombos = false; }
        AtualizarLinhaImagemFundo();
        PreencherCopiarDe(lista, evento);
        TxtContadores.Text = evento == null ? ""
            : $"Neste evento: {Plural.Sessoes(_contexto.Estado.TotalSessoes)}, {Plural.Impressoes(_contexto.Estado.TotalImpressoes)}.";
        _assinaturaConferencia = null;                            // recalcula na próxima vez que se abrir a aba
        AtualizarConferencia();
    }

    /// <summary>
    /// Looks up a fixed label first. Otherwise it reads the default value from a fresh
    /// TextosEvento: a non-empty default becomes the label, while an empty or null default, or a
    /// getter that throws, falls back to the property name.
    /// </summary>
    private static string RotuloDoTexto(PropertyInfo propriedade)
    {
        if (RotulosTextos.TryGetValue(propriedade.Name, out var rotulo)) return rotulo;
        // Texto sem rótulo: o valor-padrão já diz o que é.
        try
        {
            return (propriedade.GetValue(new TextosEvento()) as string) is { Length: > 0 } padrao ? padrao : propriedade.Name;
        }
        catch { return propriedade.Name; }
    }

    /// <summary>
    /// Saves right away on every template checkbox change; the status text tells the operator the
    /// change applies from the next session.
    /// </summary>
    private void SalvarEventoAgora()
    {
        _contexto.SalvarEvento();
        TxtStatusGeral.Text = "Salvo. Vale a partir da próxima sessão.";
    }

    // Prévia do cartão da lista de modelos: a FOLHA INTEIRA reduzida, montada fora da tela pela
    // mesma renderização final.
    private async Task GerarPreviaCartaoAsync(ItemArte item)
    {
        var evento = _contexto.Evento;
        // With no active event the card simply keeps no preview.
        if (evento == null) return;
        // Rendering runs on the thread pool so a long list of templates does not freeze the
        // window. Previa is set after the await, back on the calling UI thread.
        var folha = await Task.Run(() => GerarPreviaFolha(evento, item.Arte, null));
        item.Previa = folha;
    }

    // Prévia ESTÁTICA da folha do modelo — a MESMA renderização final da impressão, com o ajuste
    // do modelo e o filtro do evento. "foto": uma foto que entra no lugar dos exemplos. "ajuste":
    // usado em vez do gravado no modelo. Usada na lista de modelos e na conferência.
    internal BitmapSource? GerarPreviaFolha(Evento evento, ArteEvento arte, byte[]? foto, AjusteFoto? ajuste = null)
    {
        try
        {
            using var art = Imagens.AbrirArquivo(_contexto.Repositorio.CaminhoArte(evento, arte));
            if (art == null) return null;
            var fotos = foto != null ? new List<byte[]> { foto } : null;
            using var folha = PreviaModelo.Gerar(art, arte.CalcularLayout(), evento.Config.TipoExemplo, fotos, ajuste ?? arte.Ajuste, evento.Config.Filtro, true, null);
            // The rendered sheet is encoded to JPEG and decoded back into a WPF bitmap for
            // display.
            return Decodificador.Abrir(Imagens.ParaJpeg(folha, 88, 300), 0);
        }
        catch (Exception e) { Log.Aviso($"Prévia do modelo {arte.Nome} falhou.", e); return null; }
    }

    // Envia uma folha de teste para a impressora escolhida, com um aviso claro.
    private void EnviarFolhaDeTeste(byte[] jpeg, FormatoArte formato, string nome, Evento evento, Window? dono)
    {
        // Without an owner, the operator window itself owns the dialogs and messages.
        dono ??= this;
        // If no printer resolves and the operator cancels the picker, nothing is queued and no
        // paper is counted.
        if (Impressao.ServicoImpressao.Resolver(Config.Impressora) == null && !EscolherImpressoraRapido(dono)) return;
        _contexto.Impressao.Enfileirar(new TrabalhoImpressao(jpeg, formato, 1, "Teste " + nome));
        // Each test sheet counts as one sheet of paper, just like a single-copy job.
        _principal.ContarPapel(1);
        var comCorte = Formatos.UsaCorteDuasPolegadas(formato);   // → pergunta o corte mais abaixo
        TxtStatusGeral.Text = $"Folha de teste de \"{nome}\" ({Formatos.Nome(formato)}) enviada para a impressora{(comCorte ? ", com o corte da tirinha" : "")}.";
        Log.Info($"Impressão de teste do modelo {nome} ({Formatos.Nome(formato)}).");
        // The confirmation box appears only when the test came from another window such as the
        // editor; inside this window the status line already says it.
        if (comCorte) PerguntarCorteTirinha(dono);
        else if (dono != this) MessageBox.Show(dono, $"A folha de teste ({Formatos.Nome(formato)}) foi para a impressora.", "Imprimir teste", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // Sem impressora escolhida, abre um seletor rápido (as mesmas escolhas da aba Impressora):
    // escolhe, grava e segue com o teste.
    private bool EscolherImpressoraRapido(Window dono)
    {
        // Hides virtual printers by name, case-insensitive: any name containing PDF, OneNote, XPS
        // or Fax.
        var impressoras = Impressao.ServicoImpressao.ListarImpressoras()
            .Where(n => !n.Contains("PDF", StringComparison.OrdinalIgnoreCase) && !n.Contains("OneNote", StringComparison.OrdinalIgnoreCase)
                        && !n.Contains("XPS", StringComparison.OrdinalIgnoreCase) && !n.Contains("Fax", StringComparison.OrdinalIgnoreCase)).ToList();
        if (impressoras.Count == 0)
        {
            MessageBox.Show(dono, "Nenhuma impressora foi encontrada no Windows. Ligue a impressora no USB, instale o driver da fabricante e tente de novo.",
                "Imprimir teste", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // The first real printer is preselected, so Enter confirms it at once.
        var combo = new ComboBox { ItemsSource = impressoras, SelectedIndex = 0, MinWidth = 360, Margin = new Thickness(0, 12, 0, 16) };
        var ok = new Button { Content = "Usar esta impressora", IsDefault = true, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(0, 0, 10, 0) };
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, Padding = new Thickness(16, 8, 16, 8) };
        var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancelar } };
        var painel = new StackPanel { Margin = new Thickness(24), Children =
        {
            new TextBlock { Text = "Ainda não há impressora escolhida. Em qual impressora sai o teste?", TextWrapping = TextWrapping.Wrap, FontSize = 15 },
            combo,
            new TextBlock { Text = "A escolha fica gravada (aba Impressora, onde também dá para calibrar e configurar o corte da tirinha).", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 16) },
            botoes
        } };
        var janela = new Window { Title = "Imprimir teste", Content = painel, Owner = dono, SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false };
        // Only OK sets DialogResult; Cancel closes the dialog through IsCancel, so ShowDialog
        // returns false.
        ok.Click += (_, _) => { janela.DialogResult = true; };
        if (janela.ShowDialog() != true || combo.SelectedItem is not string escolhida) return false;
        // The choice is written to the global config and saved before returning true, so the next
        // test finds it without asking again.
        Config.Impressora = escolhida;
        _contexto.SalvarConfig();
        _contexto.Impressao.VerificarAgora();                     // a bandejinha já mostra a escolha
        Log.Info($"Impressora escolhida pelo teste do editor: {escolhida}.");
        return true;
    }

    // Fotos originais nomeadas <sessão>_<pose>.jpg: devolve, em ordem, as poses da sessão completa
    // de maior nome; sem nenhuma completa, lista vazia.
    private static List<string> FotosDaUltimaSessao(string pastaOriginais, int poses)
    {
        if (poses <= 0 || !Directory.Exists(pastaOriginais)) return new List<string>();
        var sessoes = new Dictionary<string, Dictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var arquivo in Directory.EnumerateFiles(pastaOriginais, "*.jpg"))
        {
            var nome = Path.GetFileNameWithoutExtension(arquivo);
            var posicao = nome.LastIndexOf('_');
            if (posicao <= 0 || !int.TryParse(nome[(posicao + 1)..], out var pose) || pose < 1 || pose > poses) continue;
            if (!sessoes.TryGetValue(nome[..posicao], out var arquivosPorPose)) sessoes[nome[..posicao]] = arquivosPorPose = new Dictionary<int, string>();
            arquivosPorPose.TryAdd(pose, arquivo);
        }
        // Só sessões com todas as poses; fica a de maior nome.
        var completa = sessoes.Where(s => s.Value.Count == poses).OrderByDescending(s => s.Key, StringComparer.Ordinal)
            .Select(s => s.Value).FirstOrDefault();
        return completa == null ? new List<string>() : Enumerable.Range(1, poses).Select(p => completa[p]).ToList();
    }

    /// <summary>
    /// The clicked button's Tag carries the card's ItemArte. The adjust dialog gets the event's
    /// latest photo and the camera rotation; only a confirmed result is stored, saved, and
    /// re-rendered for that single card.
    /// </summary>
    private void AoAjustarArte(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ItemArte { } item || _contexto.Evento is not { } evento) return;
        var janela = new JanelaAjusteArte(this, evento, item.Arte, UltimaFotoDoEvento(evento), Config.RotacaoCamera) { Owner = this };
        if (janela.ShowDialog() != true) return;
        item.Arte.Ajuste = janela.Resultado;
        _contexto.SalvarEvento();
        _ = GerarPreviaCartaoAsync(item);
        TxtStatusGeral.Text = $"Ajuste de \"{item.Arte.Nome}\" salvo. Vale a partir da próxima foto.";
    }

    /// <summary>
    /// Only PNG files are offered. The repository reports success along with its messages, and the
    /// whole tab is refreshed whether or not it worked.
    /// </summary>
    private void AoTrocarArte(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ItemArte { } item || _contexto.Evento is not { } evento) return;
        var dialogo = new OpenFileDialog { Title = $"Nova arte para \"{item.Arte.Nome}\"", Filter = "Artes PNG (*.png)|*.png" };
        if (dialogo.ShowDialog(this) != true) return;
        var (sucesso, mensagens) = _contexto.Repositorio.TrocarArte(evento, item.Arte, dialogo.FileName);
        TxtMensagensEvento.Text = sucesso
            ? $"Arte trocada: {item.Arte.Nome}. Marque os espaços das fotos na arte nova." +
              (mensagens.Count > 0 ? "\n" + string.Join("\n", mensagens) : "")
            : "A arte não foi trocada: " + string.Join(" ", mensagens);
        TxtStatusGeral.Text = sucesso ? "Arte trocada. Marque os espaços das fotos no editor." : "A arte não foi trocada.";
        AtualizarEventos();
        // Entra direto no marcador dos espaços da arte nova.
        if (sucesso) MarcarEspacosDaArte(evento, item.Arte);
    }

    /// <summary>
    /// A failure while loading the layout or opening the editor is logged and shown in the status
    /// line instead of propagating out of the click handler.
    /// </summary>
    private void AoEditarLayout(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ItemArte { } item || _contexto.Evento is not { } evento) return;
        try
        {
            var layout = _contexto.Repositorio.AbrirLayout(evento, item.Arte);
            AbrirEditor(evento, item.Arte, layout, item.Arte.Nome, false);
        }
        catch (Exception ex)
        {
            Log.Erro("Não foi possível abrir o editor de layout.", ex);
            TxtStatusGeral.Text = "Não foi possível abrir o editor: " + ex.Message;
        }
    }

    // Modelo novo: abre o editor a partir do primeiro modelo de layout; nada é gravado aqui.
    private void CriarLayout()
    {
        // Builds from the first entry of ModelosLayout.Lista, using the event name, its creation
        // date in the "dd · MM · yyyy" format and the event's resource folder. A null template
        // tells the editor there is no existing template to overwrite.
        if (_contexto.Evento is not { } evento) return;
        var layout = ModelosLayout.Criar(ModelosLayout.Lista[0].nome, evento.Nome,
            evento.CriadoEm.ToString("dd · MM · yyyy"), _contexto.Repositorio.PastaRecursosLayout(evento));
        AbrirEditor(evento, null, layout, "Layout novo", false);
    }
}
