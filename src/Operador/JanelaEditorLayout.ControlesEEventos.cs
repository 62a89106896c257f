/*
 * Builds the layout editor's property controls in code and handles its window events. Sliders
 * group each press-and-drag through `_marcaPasso`. They write values straight away, redraw the
 * overlay and leave the preview to the delay timer. Checkboxes, number boxes, colours and fonts
 * instead route each edit through `Alterar`. Font choices come from `OpcoesFonte`, which merges
 * three sources in a fixed order: files in the event's resource folder, the bundled list from
 * `fontes.json`, and the installed system families. That list is cached until an import clears it.
 * Closing asks before discarding unsaved changes, and the closed handler stops the timer and
 * disposes the open art.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using static Cabine.App.Operador.AjudaPainel;

namespace Cabine.App.Operador;

/// <summary>Editor do modelo da arte: pôr os elementos onde convém, mexer e ver como fica.</summary>
public sealed partial class JanelaEditorLayout : Window
{
    /// <summary>
    /// Static brushes shared by every control the editor builds, so each slider, hint and header
    /// reuses the same instances.
    /// </summary>
    private static readonly Brush Indigo = new SolidColorBrush(Color.FromRgb(0x1B, 0x23, 0x50));
    private static readonly Brush Turquesa = new SolidColorBrush(Color.FromRgb(0x29, 0xB2, 0xA0));
    private static readonly Brush Fraco = new SolidColorBrush(Color.FromRgb(0x55, 0x5C, 0x74));
    private static readonly Brush Laranja = new SolidColorBrush(Color.FromRgb(0xC2, 0x5E, 0x0A));
    private static readonly Brush TurquesaClaro = new SolidColorBrush(Color.FromRgb(0xE2, 0xF6, 0xF2));
    private static readonly Brush BordaClara = new SolidColorBrush(Color.FromRgb(0xE2, 0xE6, 0xF2));
    private static readonly Brush Vermelho = new SolidColorBrush(Color.FromRgb(0xC9, 0x3C, 0x3C));

    /// <summary>
    /// Each tick of the delay timer rebuilds the preview; `AoFechada` stops this timer so no tick
    /// runs after the window has closed.
    /// </summary>
    private void AoTickAtraso(object a, EventArgs b) => AtualizarPrevia();
    /// <summary>
    /// Only a press whose original source is `_camada` itself ends with `Encerrar(false)`; presses
    /// on elements inside it report a different source and are ignored.
    /// </summary>
    private void AoClicarCamada(object a, MouseEventArgs e) { if (e.OriginalSource == _camada) Encerrar(false); }
    /// <summary>
    /// Losing activation ends the same way as a press on the bare layer.
    /// </summary>
    private void AoDesativar(object a, EventArgs b) => Encerrar(false);
    /// <summary>
    /// The overlay is redrawn on every size change, and measuring is rescheduled only while
    /// `PreviaPequenaDemais` still reports too small a preview.
    /// </summary>
    private void AoMudarTamanhoPrevia(object a, SizeChangedEventArgs b)
    {
        DesenharCamada();
        // Enquanto a pré-visualização estiver pequena demais, volta a medir.
        if (PreviaPequenaDemais()) Agendar();
    }
    private void AoMudarDpi(object a, DpiChangedEventArgs b) => Agendar();
    private void AoMudarTamanhoJanela(object a, SizeChangedEventArgs b) => Adaptar();
    private void AoMudarEstadoJanela(object a, EventArgs b)
    {
        // Any exception from reading the work area or setting the size is swallowed, so a state
        // change never throws out of this handler.
        try
        {
            // Maximizada, o rodapé fica escondido atrás da barra de tarefas. Limita-se a largura
            // e a altura à parte utilizável da área de trabalho.
            if (WindowState == WindowState.Maximized &&
                AjusteJanela.AreaUtil(this) is { } area)
            {
                // With a usable area of 1920 by 1040, the window is capped at 1824 by 988;
                // `Math.Min` only ever shrinks it, never enlarges it.
                Width = Math.Min(Width, area.Width * 0.95);
                Height = Math.Min(Height, area.Height * 0.95);
            }
        }
        catch { }
    }
    private void AoFecharJanela(object a, System.ComponentModel.CancelEventArgs e)
    {
        // Closing passes without a question when `DialogResult` is true or nothing was changed;
        // otherwise any answer but Yes cancels the close.
        if (DialogResult != true && _alterado &&
            MessageBox.Show(this, "Sair sem salvar as mudanças do layout?", "Editor de layout",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            e.Cancel = true;
    }
    private void AoCarregar(object a, RoutedEventArgs b) => AtualizarPrevia();
    private void AoFechada(object a, EventArgs b)
    {
        // `_arteAberta` is disposed and cleared here, and the null-conditional keeps a repeated
        // call from touching a disposed object.
        _fechada = true;
        _atraso.Stop();
        _arteAberta?.Item2.Dispose();
        _arteAberta = null;
    }

    private void ParaCadaTexto(Action<ElementoLayout> mudar)
    {
        // Applies the given change to every text element of the project, in the order the project
        // lists them.
        foreach (var e in _projeto.Elementos.Where(x => x.Tipo == TipoElemento.Texto))
            mudar(e);
    }

    /// <summary>Botão da caixa de ações (desfazer, refazer, restaurar, padrão).</summary>
    private static Button BotaoAcao(string texto, Action acao)
    {
        var caixa = new Button { Content = texto,
            Margin = new Thickness(0, 3, 6, 3), Padding = new Thickness(6, 8, 6, 8) };
        // The click runs the action directly, with no `Registrar` or `Mudou` around it.
        caixa.Click += (_, _) => acao();
        return caixa;
    }

    /// <summary>Mexer em um elemento: registra antes, mexe e avisa que mudou.</summary>
    private void Alterar(Action mudar, bool propriedades = false)
    {
        // `Registrar` runs before the change and `Mudou` after it, with `propriedades` handed on
        // to `Mudou`; checkboxes, number boxes, colours and fonts all edit through this sequence.
        Registrar();
        mudar();
        Mudou(propriedades);
    }
    /// <summary>
    /// `Formatar(12.6, true, " px")` gives "13 px"; `Formatar(0.456, false)` gives "46%", because
    /// the suffix is used only for integer values.
    /// </summary>
    private static string Formatar(double v, bool inteiro, string sufixo = "") =>
        inteiro ? Math.Round(v).ToString("0") + sufixo : $"{Math.Round(v * 100):0}%";

    /// <summary>Deslizante com o valor escrito ao lado (muda na hora, enquanto arrasta), para os
    /// tamanhos, inclinação, opacidade e cantos.</summary>
    private System.Windows.FrameworkElement Deslizante(string titulo, double minimo, double maximo,
        double valor, Action<double> definir, bool inteiro = true, string sufixo = "", string? dica = null)
    {
        // `meio` stacks the title row, the optional hint and the slider, in that order.
        var meio = new StackPanel { Margin = new Thickness(0, 10, 0, 2) };
        var topo = new DockPanel { LastChildFill = true };
        var numero = new TextBlock { Text = Formatar(valor, inteiro, sufixo), FontWeight = System.Windows.FontWeights.Bold,
            Foreground = Turquesa, TextAlignment = TextAlignment.Center };
        var caixa = new Border { Child = numero, Background = TurquesaClaro, CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2, 8, 2), MinWidth = 52, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0) };
        // The value box is docked right before the title is added, so with `LastChildFill` the
        // title takes the remaining width and wraps if needed.
        DockPanel.SetDock(caixa, Dock.Right);
        topo.Children.Add(caixa);
        topo.Children.Add(new TextBlock { Text = titulo, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Indigo, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var barra = new Slider
        {
            Minimum = minimo,
            Maximum = maximo,
            Value = Math.Clamp(valor, minimo, maximo),
            IsMoveToPointEnabled = true,
            SmallChange = inteiro ? 1 : 0.01,
            LargeChange = inteiro ? 10 : 0.1,
            Margin = new Thickness(0, 4, 0, 0),
        };
        // Comparing rounded values drops sub-step movement: dragging from 12.3 to 12.4 on an
        // integer slider rounds both to 12, and the handler returns early.
        double ultimo = inteiro ? Math.Round(valor) : Math.Round(valor, 2);
        // Reset to -1 on each press, so the first real change of a new press differs from
        // `_marcaPasso` unless that is -1, calls `Confirmar` and adopts the current mark.
        int passoDeslizante = -1;
        barra.PreviewMouseDown += (_, _) => { Preparar(); passoDeslizante = -1; }; // pega o arrasto no ponto onde
        barra.PreviewMouseUp += (_, _) => _pendente = null;                        // a clicada também faz parte dele
        // Unlike the other controls, slider changes do not go through `Alterar`. Grouping per
        // press comes from `passoDeslizante`, and `_alterado` is set here directly.
        barra.ValueChanged += (_, a) =>
        {
            double novo = inteiro ? Math.Round(a.NewValue) : Math.Round(a.NewValue, 2);
            if (novo == ultimo) return;
            // Later changes in the same press skip `Confirmar` while `_marcaPasso` is unchanged,
            // so a whole drag is grouped as one step.
            if (passoDeslizante != _marcaPasso) { Confirmar(); passoDeslizante = _marcaPasso; }
            ultimo = novo;
            definir(novo);
            numero.Text = Formatar(novo, inteiro, sufixo);
            _alterado = true;
            // Repinta os marcadores já; a pré-visualização fica agendada.
            DesenharCamada();
            Agendar();
        };
        meio.Children.Add(topo);
        if (dica != null)
            meio.Children.Add(new TextBlock { Text = dica, TextWrapping = TextWrapping.Wrap, FontSize = 13,
                Foreground = Fraco, Margin = new Thickness(0, 2, 0, 0) });
        meio.Children.Add(barra);
        return meio;
    }

    private CheckBox Marcar(string texto, bool valor, Action<bool> definir)
    {
        var caixa = new CheckBox
        {
            Content = texto,
            IsChecked = valor,
            Margin = new Thickness(0, 8, 18, 0),
        };
        // `IsChecked` is read when the click handler runs; a null state counts as false.
        caixa.Click += (_, _) => Alterar(() => definir(caixa.IsChecked == true));
        return caixa;
    }

    /// <summary>Número escrito diretamente.</summary>
    private FrameworkElement Numero(string titulo, double valor, Action<double> definir)
    {
        var pilha = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        pilha.Children.Add(new TextBlock { Text = titulo, FontSize = 13, Foreground = Fraco });
        // The box always shows the value rounded to a whole number, for example 12.6 as "13".
        var caixa = new TextBox { Text = Math.Round(valor).ToString("0") };
        caixa.LostFocus += (_, _) => Fechar();
        // Enter and Tab both commit and are marked handled.
        caixa.KeyDown += (_, a) => { if (a.Key == Key.Return || a.Key == Key.Tab) { Fechar(); a.Handled = true; } };
        // Registers a setter under the title so other code can refresh the box's text. A second
        // box with the same title replaces the first one's entry.
        _medidas[titulo] = v => { caixa.Text = Math.Round(v).ToString("0"); };
        pilha.Children.Add(caixa);
        return pilha;

        void Fechar()
        {
            // Text that does not parse as an integer, such as "12.5", is replaced by the value the
            // box was built with, and nothing is edited.
            if (!int.TryParse(caixa.Text, out int n)) { caixa.Text = Math.Round(valor).ToString("0"); return; }
            Alterar(() => definir(n));
        }
    }

    /// <summary>Escolha de uma cor pela paleta.</summary>
    private FrameworkElement EscolhaCor(string atual, Action<string> definir, string? chave = null, Action<string>? depois = null)
    {
        var painel = new StackPanel();
        System.Windows.Controls.Primitives.Popup? livre = null;
        // The palette gets the choice callback, a getter for the current colour and the opener of
        // the free picker.
        painel.Children.Add(Paletas(nova =>
        {
            // A null choice does nothing. When `depois` is given, the edit is followed by
            // `Confirmar` and then `depois` with the new colour.
            if (nova == null) return;
            Alterar(() => definir(nova));
            if (depois != null) { Confirmar(); depois(nova); }
        }, () => atual, () => Abrir()));
        // Reabre o quadrado da cor aberta (que some sozinho quando o layout é refeito) no lugar certo.
        if (chave != null && _paletaAberta == chave) Abrir();
        return painel;

        // `AbrirCor` is handed the properties panel's scroll viewer, beside which the picker
        // opens.
        void Abrir() => AbrirCor(_painelDireito, painel, chave, atual, definir, depois, livre);
    }

    /// <summary>Escolha da letra de um texto: a lista das letras, em grupos, e a importação de um arquivo.</summary>
    private FrameworkElement EscolhaFonte(ElementoLayout e)
    {
        var lado = new StackPanel();
        var opcoes = OpcoesFonte();

        // Cada nome da lista vem com uma amostra escrita na própria letra.
        var modelo = new FrameworkElementFactory(typeof(StackPanel));
        modelo.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var nomeFonte = new FrameworkElementFactory(typeof(TextBlock));
        nomeFonte.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(OpcaoFonte.Nome)));
        var amostra = new FrameworkElementFactory(typeof(TextBlock));
        amostra.SetValue(TextBlock.TextProperty, "Abc 123");
        amostra.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
        amostra.SetValue(TextBlock.ForegroundProperty, Fraco);
        amostra.SetBinding(TextBlock.FontFamilyProperty, new System.Windows.Data.Binding(nameof(OpcaoFonte.Familia)));
        modelo.AppendChild(nomeFonte);
        modelo.AppendChild(amostra);

        // Items are grouped by `Grupo` in the order the groups first appear, which `OpcoesFonte`
        // fixes as imported, bundled by group, then system.
        var lista = new ComboBox
        {
            ItemsSource = new System.Windows.Data.ListCollectionView(opcoes)
                { GroupDescriptions = { new System.Windows.Data.PropertyGroupDescription(nameof(OpcaoFonte.Grupo)) } },
            ItemTemplate = new DataTemplate { VisualTree = modelo },
            IsTextSearchEnabled = true, MaxDropDownHeight = 420,
        };
        // Typing while the list has focus jumps to the first option whose `Nome` matches.
        TextSearch.SetTextPath(lista, nameof(OpcaoFonte.Nome));
        // O grupo aparece como uma faixa com o nome.
        var cabecalho = new FrameworkElementFactory(typeof(TextBlock));
        cabecalho.SetBinding(TextBlock.TextProperty,
            new System.Windows.Data.Binding(nameof(System.Windows.Data.CollectionViewGroup.Name)));
        cabecalho.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
        cabecalho.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 10, 0, 4));
        lista.GroupStyle.Add(new System.Windows.Controls.GroupStyle
        {
            HeaderTemplate = new DataTemplate { VisualTree = cabecalho },
        });
        // Lista virtual, mesmo com grupos.
        VirtualizingPanel.SetIsVirtualizingWhenGrouping(lista, true);
        lista.SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
        lista.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));

        // A font set from a file matches by file name, ignoring case; otherwise the match is a
        // system option with the same name. With no match, nothing is selected.
        var atual = opcoes.Find(o => e.ArquivoFonte != null
            ? string.Equals(o.Arquivo, e.ArquivoFonte, StringComparison.OrdinalIgnoreCase)
            : o.Arquivo == null && o.Nome == e.Fonte);
        // The selection is set before the handler is attached, so showing the current font records
        // no edit.
        lista.SelectedItem = atual;
        lista.SelectionChanged += (_, _) =>
        {
            if (lista.SelectedItem is not OpcaoFonte escolha) return;
            string? arquivo = escolha.Arquivo;
            // A bundled font is first copied through `_repositorio.ImportarRecurso`, and the
            // returned name is what the element stores. On an I/O or access error, a warning is
            // logged and the element is left unchanged.
            if (escolha.Incluida != null)
            {
                // Uma letra incluída é copiada para o evento antes de ser usada.
                try { arquivo = _repositorio.ImportarRecurso(_evento, escolha.Incluida); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Aviso("Não foi possível copiar a letra para o evento.", ex); return;
                }
            }
            Alterar(() =>
            {
                // For a system font `arquivo` stays null, so `ArquivoFonte` is cleared and `Fonte`
                // takes the option name; otherwise the name is read from the file in
                // `_pastaRecursos`.
                e.ArquivoFonte = arquivo;
                // Para o que desenha e para a pré-visualização, o nome da letra é o da tabela dela dentro.
                e.Fonte = arquivo == null ? escolha.Nome : NomeDaFonte(System.IO.Path.Combine(_pastaRecursos, arquivo));
            });
        };
        lado.Children.Add(lista);
        // A cancelled dialog or a failed import leaves everything unchanged. On success
        // `_opcoesFonte` is cleared so the next list includes the new file, and `propriedades:
        // true` is passed on.
        lado.Children.Add(BotaoLargo("Importar fonte…", () =>
        {
            string? origem = EscolherArquivo("Escolha o arquivo da fonte", "Fontes (*.ttf;*.otf)|*.ttf;*.otf");
            if (origem == null) return;
            string? nome = ImportarComAviso(origem);
            if (nome == null) return;
            _opcoesFonte = null;
            Alterar(() =>
            {
                e.ArquivoFonte = nome;
                e.Fonte = NomeDaFonte(System.IO.Path.Combine(_pastaRecursos, nome));
            }, propriedades: true);
        }));
        lado.Children.Add(Dica("Primeiro as letras do IxtaLia, em grupos (as mesmas do app do iPad); depois as do Windows. Também dá para importar um arquivo TTF ou OTF. A letra escolhida fica guardada no evento: funciona em qualquer computador."));
        return lado;
    }

    /// <summary>Letras que acompanham o programa, lidas uma vez da lista na pasta de recursos.</summary>
    private static List<(LetraIncluida Letra, string Caminho)> LetrasIncluidas()
    {
        // The list is kept in a static field: after the first call, even an empty result after an
        // error, the index is never read again while the process runs.
        if (_letrasIncluidas != null) return _letrasIncluidas;
        var achadas = new List<(LetraIncluida Letra, string Caminho)>();
        try
        {
            string pasta = System.IO.Path.Combine(AppContext.BaseDirectory, "Recursos", "Fontes");
            string indice = System.IO.Path.Combine(pasta, "fontes.json");
            if (File.Exists(indice))
            {
                var leitura = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A JSON `null` is treated as an empty list, and entries whose file is not in the
                // folder are skipped.
                foreach (var letra in System.Text.Json.JsonSerializer.Deserialize<List<LetraIncluida>>(File.ReadAllText(indice), leitura) ?? [])
                {
                    string caminho = System.IO.Path.Combine(pasta, letra.Arquivo);
                    if (File.Exists(caminho)) achadas.Add((letra, caminho));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível ler as letras do IxtaLia.", ex);
        }
        _letrasIncluidas = achadas;
        return achadas;
    }

    /// <summary>Letras para escolher: as importadas neste evento, as incluídas e as do Windows.</summary>
    private List<OpcaoFonte> OpcoesFonte()
    {
        // Cached per window until an import clears `_opcoesFonte`.
        if (_opcoesFonte != null) return _opcoesFonte;
        var opcoes = new List<OpcaoFonte>();
        var incluidas = LetrasIncluidas();
        // The bundled file names, compared ignoring case, keep a file with the same name in the
        // resource folder out of the imported group.
        var arquivosIncluidos = new HashSet<string>(incluidas.Select(l => l.Letra.Arquivo), StringComparer.OrdinalIgnoreCase);
        try
        {
            if (Directory.Exists(_pastaRecursos))
            {
                // The base URI must end in a separator so that `./#Name` resolves against the
                // folder itself and not its parent.
                var pasta = new Uri(System.IO.Path.GetFullPath(_pastaRecursos).TrimEnd('\\', '/') + "\\");
                foreach (string arquivo in Directory.EnumerateFiles(_pastaRecursos)
                    .Where(f => f.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".otf", StringComparison.OrdinalIgnoreCase))
                    .Where(f => !arquivosIncluidos.Contains(System.IO.Path.GetFileName(f))))
                {
                    string nome = NomeDaFonte(arquivo);
                    System.Windows.Media.FontFamily familia;
                    try { familia = new System.Windows.Media.FontFamily(pasta, "./#" + nome); }
                    catch { familia = FontFamily; }
                    opcoes.Add(new OpcaoFonte(System.IO.Path.GetFileName(arquivo), nome, familia, "Importadas neste evento"));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível listar as fontes importadas do evento.", ex);
        }
        // Bundled fonts are sorted by group and then by name, so each group header appears once
        // with its entries in order.
        foreach (var (letra, caminho) in incluidas.OrderBy(l => l.Letra.Grupo).ThenBy(l => l.Letra.Nome))
        {
            System.Windows.Media.FontFamily familia;
            try
            {
                familia = new System.Windows.Media.FontFamily(
                    new Uri(System.IO.Path.GetDirectoryName(caminho)!.TrimEnd('\\') + "\\"), "./#" + NomeDaFonte(caminho));
            }
            catch { familia = FontFamily; }
            opcoes.Add(new OpcaoFonte(letra.Arquivo, letra.Nome, familia, "IxtaLia · " + letra.Grupo, caminho));
        }
        // The installed family names are computed once with `??=`, with duplicates removed and
        // sorted by name.
        _fontesSistema ??= Fonts.SystemFontFamilies.Select(f => f.Source).Distinct().OrderBy(n => n).ToList();
        opcoes.AddRange(_fontesSistema.Select(n =>
            new OpcaoFonte(null, n, new System.Windows.Media.FontFamily(n), "Letras do Windows")));
        _opcoesFonte = opcoes;
        return opcoes;
    }

    /// <summary>Nome da família dentro do arquivo da fonte.</summary>
    internal static string NomeDaFonte(string arquivo)
    {
        try
        {
            // When Skia cannot read the file, or the typeface is null, the name falls back to the
            // file name: "Titulo.ttf" gives "Titulo".
            using var achada = SkiaSharp.SKTypeface.FromFile(arquivo);
            return achada?.FamilyName ?? System.IO.Path.GetFileNameWithoutExtension(arquivo);
        }
        catch
        {
            return System.IO.Path.GetFileNameWithoutExtension(arquivo);
        }
    }


    internal sealed partial record OpcaoFonte(string? Arquivo, string Nome, System.Windows.Media.FontFamily Familia, string Grupo = "Letras do Windows", string? Incluida = null);

    /// <summary>
    /// Swatch values are written in the same eight-digit uppercase form that `NormalizarCor`
    /// produces.
    /// </summary>
    private static readonly string[] Paleta =
    [
        "#FFFFFFFF", "#FF000000", "#FF1B2350", "#FFF6E7D7", "#FFD4AF37",
        "#FFB76E79", "#FFF3B3BC", "#FF29B2A0", "#FF7C5CD6", "#FF1565C0",
        "#FFC62828", "#FFFF2E9A",
    ];

    /// <summary>Cor em 8 dígitos (com o alpha), sempre maiúscula.</summary>
    private static string? NormalizarCor(string? texto)
    {
        // "#abc" becomes "aabbcc", then "FFaabbcc", and is returned as "#FFAABBCC". A null input,
        // any other length, or a non-hex digit returns null.
        string t = (texto ?? "").Trim().TrimStart('#');
        if (t.Length == 3) t = string.Concat(t.Select(c => $"{c}{c}"));
        if (t.Length == 6) t = "FF" + t;
        if (t.Length != 8 || !t.All(Uri.IsHexDigit)) return null;
        return "#" + t.ToUpperInvariant();
    }

    /// <summary>Cor para a tela: sem o alpha quando ela é opaca.</summary>
    private static string CorParaTela(string? cor) =>
        cor is { Length: 9 } c && c[0] == '#' && string.Equals(c[1..3], "FF", StringComparison.OrdinalIgnoreCase)
            ? "#" + c[3..]
            : cor ?? "";

}
