/*
 * Builds the operator screens' recurring widgets in code from one fixed palette of frozen brushes.
 * BotaoAjuda pairs a round "?" button with a popup that its click toggles. TituloComAjuda and
 * TituloPasso place that button beside a title, and TituloPasso adds a numbered bubble from
 * NumeroPasso. The other helpers cover window styling, labels, hints, placeholder fields, status
 * text, buttons and white cards. All of them return new elements that the caller must still add to
 * a tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;

namespace Cabine.App.Operador;

/// <summary>Ajudantes comuns aos painéis do operador: título com interrogação que explica a etapa sozinho,
/// nome em cima do campo e exemplo ESCURO dentro do próprio campo.</summary>
internal static class AjudaPainel
{
    /// <summary>
    /// Each palette brush is created once and frozen, so the same instance can be reused by every
    /// window and element that references it.
    /// </summary>
    public static readonly SolidColorBrush Indigo = Congelar(27, 35, 80);
    public static readonly SolidColorBrush TurquesaForte = Congelar(19, 127, 111);
    public static readonly SolidColorBrush Turquesa = Congelar(41, 178, 160);
    public static readonly SolidColorBrush TurquesaClara = Congelar(227, 245, 242);
    public static readonly SolidColorBrush Fraco = Congelar(85, 92, 116);
    public static readonly SolidColorBrush Borda = Congelar(211, 216, 234);
    public static readonly SolidColorBrush BordaSuave = Congelar(227, 230, 241);
    public static readonly SolidColorBrush FundoPasso = Congelar(246, 247, 252);
    public static readonly SolidColorBrush FundoJanela = Congelar(242, 244, 250);
    public static readonly SolidColorBrush Violeta = Congelar(106, 69, 201);
    public static readonly SolidColorBrush VioletaClaro = Congelar(239, 234, 251);
    /// <summary>Verde de confirmação (status OK).</summary>
    public static readonly SolidColorBrush Ok = Congelar(21, 122, 76);
    /// <summary>Aviso genérico (alerta antes de apagar, remover, zerar): laranja, distinto do OK verde.</summary>
    public static readonly SolidColorBrush Atencao = Congelar(166, 88, 0);
    /// <summary>Fundo pastel do status de aviso.</summary>
    public static readonly SolidColorBrush AtencaoFundo = Congelar(255, 244, 229);
    /// <summary>Vermelho de erro real (operação falhou de fato).</summary>
    public static readonly SolidColorBrush Erro = Congelar(180, 35, 24);
    /// <summary>Fundo pastel do status de erro, no mesmo registro do <see cref="AtencaoFundo"/>.</summary>
    public static readonly SolidColorBrush ErroFundo = Congelar(253, 238, 236);

    /// <summary>Pincel congelado (imutável, partilhável entre janelas).</summary>
    private static SolidColorBrush Congelar(byte r, byte g, byte b)
    {
        var p = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Once frozen, the brush cannot be changed; setting its Color afterwards throws, so
        // callers that need another shade must create a new brush.
        p.Freeze();
        return p;
    }

    /// <summary>Veste uma janela avulsa: recursos da <see cref="JanelaOperador"/> (quando for ela a dona), fonte,
    /// tamanho e cores do resto do cliente.</summary>
    public static void VestirJanela(Window janela, Window? painel)
    {
        // Resources are merged only when the owner is a JanelaOperador, so keys defined there
        // resolve in the new window. A null owner or any other owner gets only the font and
        // colours below.
        if (painel is JanelaOperador jo)
        {
            janela.Resources.MergedDictionaries.Add(jo.Resources);
        }
        janela.Background = FundoJanela;
        // WPF tries the families in order and falls back to the second one if the first is not
        // installed.
        janela.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        janela.FontSize = 15;
        janela.Foreground = Indigo;
    }

    /// <summary>Bolinha com "?" que abre um balão explicativo, para que cada etapa se explique sozinha.</summary>
    public static WpfButton BotaoAjuda(string titulo, string explicacao)
    {
        // Focusable is false, so clicking the help bubble does not take keyboard focus away from
        // the field being filled in.
        var botao = new WpfButton
        {
            Content = new TextBlock
            {
                Text = "?",
                FontWeight = FontWeights.Bold,
                FontSize = 16,
                Foreground = Violeta,
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Width = 32,
            Height = 32,
            MinHeight = 32,
            Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = VioletaClaro,
            BorderBrush = Violeta,
            BorderThickness = new Thickness(1.5),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "O que é isto? (" + titulo + ")",
            Focusable = false
        };
        // Botão totalmente ARREDONDADO: o template-padrão do WPF é quadrado
        botao.Template = BotaoRedondo();

        // StaysOpen false closes the popup on any click outside it. AllowsTransparency is required
        // for the Fade animation and lets the rounded corners show over the screen. The right and
        // bottom margins leave clear space around the border.
        var balao = new Popup
        {
            PlacementTarget = botao,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            Child = new Border
            {
                MaxWidth = 420,
                Margin = new Thickness(0, 6, 12, 12),
                Padding = new Thickness(16, 12, 16, 14),
                CornerRadius = new CornerRadius(12),
                Background = Brushes.White,
                BorderBrush = Violeta,
                BorderThickness = new Thickness(2),
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = titulo, FontWeight = FontWeights.Bold, FontSize = 16, Foreground = Indigo, TextWrapping = TextWrapping.Wrap
                        },
                        new TextBlock
                        {
                            Text = explicacao, FontSize = 14, Foreground = Indigo, TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 6, 0, 0), LineHeight = 20
                        }
                    }
                }
            }
        };
        // The handler is the only thing holding the popup; the popup is never added to a visual
        // tree, and PlacementTarget is what positions it under the button.
        botao.Click += (_, _) => balao.IsOpen = !balao.IsOpen;
        return botao;
    }

    /// <summary>Template de botão redondo: borda/fundo do controle com cantos arredondados + conteúdo centralizado.</summary>
    private static ControlTemplate BotaoRedondo()
    {
        // A corner radius of 16 is half of the 32-pixel button, which makes the border a circle.
        // The three TemplatedParent bindings carry the button's Background, BorderBrush and
        // BorderThickness into the border; without them, those values set in BotaoAjuda would not
        // be drawn.
        var template = new ControlTemplate(typeof(WpfButton));
        var borda = new FrameworkElementFactory(typeof(Border));
        borda.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
        borda.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borda.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        borda.SetBinding(Border.BorderThicknessProperty, new System.Windows.Data.Binding("BorderThickness") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var conteudo = new FrameworkElementFactory(typeof(ContentPresenter));
        conteudo.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        conteudo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borda.AppendChild(conteudo);
        template.VisualTree = borda;
        return template;
    }

    public static DockPanel TituloComAjuda(string titulo, string ajudaTitulo, string ajuda, double tamanho = 17)
    {
        // With LastChildFill false, both children dock to the left, so the help button sits right
        // after the title instead of stretching to the far edge. MaxWidth makes long titles wrap
        // before they push the button away.
        var linha = new DockPanel { LastChildFill = false };
        linha.Children.Add(new TextBlock
        {
            Text = titulo, FontSize = tamanho, FontWeight = FontWeights.Bold, Foreground = AjudaPainel.Indigo,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 760
        });
        linha.Children.Add(BotaoAjuda(ajudaTitulo, ajuda));
        return linha;
    }

    /// <summary>Cabeçalho de passo no padrão guiado do cliente: bolinha-número à esquerda, título, ajuda e frase
    /// curta explicando a finalidade da etapa.</summary>
    public static StackPanel TituloPasso(int numero, string titulo, string frase, string ajuda)
    {
        // The columns hold the 48-pixel number bubble, the title in the remaining width, and the
        // help button at its own size. The phrase below uses the same 48-pixel left margin, so it
        // lines up with the title.
        var grade = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        grade.ColumnDefinitions.Add(new ColumnDefinition());
        grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The default atual = true draws the bubble filled, which marks this as the current step.
        grade.Children.Add(NumeroPasso(numero, 36));
        var txt = new TextBlock
        {
            Text = titulo, FontSize = 21, FontWeight = FontWeights.Bold, Foreground = Indigo,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(txt, 1);
        grade.Children.Add(txt);
        var botaoAjuda = BotaoAjuda(titulo, ajuda);
        Grid.SetColumn(botaoAjuda, 2);
        grade.Children.Add(botaoAjuda);
        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 12),
            Children =
            {
                grade,
                new TextBlock
                {
                    Text = frase, FontSize = 15, Foreground = Fraco, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(48, 0, 0, 0)
                }
            }
        };
    }

    /// <summary>
    /// A step that is current or done is filled with TurquesaForte and shows white text. Any other
    /// step is white with a Borda outline and Fraco text. The check mark replaces the number only
    /// when the step is done and not current. With size 36, the radius is 18 and the font is 16.2.
    /// </summary>
    public static Border NumeroPasso(int numero, double tamanho, bool feito = false, bool atual = true) =>
        new()
        {
            Width = tamanho,
            Height = tamanho,
            CornerRadius = new CornerRadius(tamanho / 2),
            Background = atual || feito ? TurquesaForte : Brushes.White,
            BorderBrush = atual || feito ? TurquesaForte : Borda,
            BorderThickness = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = feito && !atual ? "✓" : numero.ToString(),
                Foreground = atual || feito ? Brushes.White : Fraco,
                FontWeight = FontWeights.Bold,
                FontSize = tamanho * 0.45,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

    /// <summary>
    /// Required fields get " *" appended; the text is otherwise used as given.
    /// </summary>
    public static TextBlock Rotulo(string texto, bool obrigatorio = false) =>
        new()
        {
            Text = obrigatorio ? texto + " *" : texto,
            FontWeight = FontWeights.SemiBold,
            Foreground = Indigo,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 2)
        };

    public static TextBlock Dica(string texto, double margemCima = 2) =>
        new()
        {
            Text = texto,
            FontSize = 13,
            Foreground = Fraco,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, margemCima, 0, 6)
        };

    /// <summary>Campo com o exemplo ESCURO sobreposto como texto mesmo (some ao digitar, volta quando o campo
    /// fica vazio).</summary>
    public static Grid CampoComExemplo(TextBox caixa, string exemplo)
    {
        // The example is added to the grid after the text box, so it is drawn on top.
        // IsHitTestVisible false lets clicks pass through to the box. Multiline boxes get the
        // example at the top, 10 pixels down; single-line boxes get it vertically centred.
        var fundo = new TextBlock
        {
            Text = exemplo,
            Foreground = Congelar(138, 144, 166),
            FontStyle = FontStyles.Italic,
            Margin = new Thickness(14, caixa.AcceptsReturn ? 10 : 0, 14, 0),
            VerticalAlignment = caixa.AcceptsReturn ? VerticalAlignment.Top : VerticalAlignment.Center,
            IsHitTestVisible = false,
            TextWrapping = TextWrapping.Wrap
        };

        // The example is visible only while the text is null or empty. Calling Atualizar once
        // straight away hides it for a box that already holds text.
        void Atualizar() => fundo.Visibility = string.IsNullOrEmpty(caixa.Text) ? Visibility.Visible : Visibility.Collapsed;
        caixa.TextChanged += (_, _) => Atualizar();
        Atualizar();

        var grade = new Grid();
        // The box must not already have a parent, because a panel refuses a child that belongs to
        // another element.
        grade.Children.Add(caixa);
        grade.Children.Add(fundo);
        return grade;
    }

    public static void Situacao(TextBlock alvo, string texto, bool? ok)
    {
        alvo.Text = texto;
        // A null ok shows neutral Indigo, true shows the green Ok brush, and false shows red Erro.
        alvo.Foreground = ok == null ? Indigo : ok == true ? Ok : Erro;
    }

    public static WpfButton Botao(string texto, bool principal = false, FrameworkElement? recursos = null)
    {
        var botao = new WpfButton { Content = texto };
        // Prioriza os recursos do elemento hospedeiro antes do resource da Application.
        if (principal && (recursos?.TryFindResource("BotaoPrincipal") ?? Application.Current?.TryFindResource("BotaoPrincipal")) is Style estiloPrincipal)
        {
            botao.Style = estiloPrincipal;
        }
        else if (principal)
        {
            botao.Background = TurquesaForte;
            botao.Foreground = Brushes.White;
            botao.FontWeight = FontWeights.Bold;
        }
        return botao;
    }

    /// <summary>
    /// The bottom edge is three times thicker than the other sides, so the white card looks raised.
    /// </summary>
    public static Border Bloco(UIElement conteudo, double margemBaixo = 12) =>
        new()
        {
            Background = Brushes.White,
            BorderBrush = Congelar(221, 225, 238),
            BorderThickness = new Thickness(1, 1, 1, 3),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(20, 16, 20, 18),
            Margin = new Thickness(0, 0, 0, margemBaixo),
            Child = conteudo
        };
}
