/*
 * Shows a modal touch keypad that returns true only when the typed digits equal the operator PIN.
 * Confirmar opens the dialog, and every key, whether touched or pressed on a keyboard, goes
 * through Teclar. Teclar extends the entry, checks it once it reaches the PIN length, and calls
 * Errou on a mismatch. Errou counts failures in static fields that every dialog in the process
 * shares, so closing and reopening the dialog does not clear a lockout. A 250 ms timer keeps
 * calling AtualizarAviso, which shows the countdown or the error message and enables or disables
 * the digit keys.
 */
using Cabine.Core.Infra;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace Cabine.App.Operador;

/// <summary>Pede o PIN do operador num teclado de toque grande (1–9, 0, apagar).
/// Depois de muitos erros, mostra quanto falta para a espera acabar.</summary>
public sealed class JanelaPin : Window
{
    /// <summary>
    /// Every fifth counted wrong entry starts a lockout instead of the short pause.
    /// </summary>
    private const int ErrosAteEsperar = 5;
    /// <summary>
    /// These fields are static, so they carry over between JanelaPin instances. They are cleared
    /// only by a correct PIN or by a gap of more than 10 minutes between errors (see Errou).
    /// _esperas counts the lockouts so far and chooses the length of the next one.
    /// </summary>
    private static int _erros;
    private static int _esperas;
    /// <summary>
    /// MinValue makes the first error appear more than 10 minutes after the previous one, so
    /// counting starts from fresh counters.
    /// </summary>
    private static DateTime _ultimoErro = DateTime.MinValue;
    private static DateTime _travadoAte = DateTime.MinValue;
    private static readonly Brush Laranja = new SolidColorBrush(
        Color.FromRgb(0xEC, 0x89, 0x2E)
    );
    private readonly string _pin;
    /// <summary>
    /// Per-instance state. _pausaAte blocks input for 1 s after a wrong entry, and _avisoErroAte
    /// keeps "PIN errado" visible for 1.5 s. MinValue means inactive.
    /// </summary>
    private DateTime _pausaAte = DateTime.MinValue;
    private DateTime _avisoErroAte = DateTime.MinValue;
    private string _texto = "";
    private readonly TextBlock _digitado;
    private readonly TextBlock _aviso;
    /// <summary>
    /// Holds only the digit and backspace keys. Sair is left out, so it stays enabled during a
    /// lockout and the operator can always leave.
    /// </summary>
    private readonly List<Button> _teclas = [];
    private readonly DispatcherTimer _relogio;

    private JanelaPin(string pin)
    {
        // Null becomes empty and surrounding blanks are dropped, because the keypad can only
        // produce digits.
        _pin = (pin ?? "").Trim();
        Title = "PIN do operador";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x23, 0x50));
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        // Keeps the borderless dialog above windows that are not topmost.
        Topmost = true;

        _digitado = new TextBlock
        {
            FontSize = 48,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4),
        };
        _aviso = new TextBlock
        {
            FontSize = 22,
            Height = 34,
            Foreground = Laranja,
            FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
        };

        var grade = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
        // Either style may be null when the XAML fails to build; the checks below then leave the
        // default Button look.
        var estiloTecla = EstiloTecla(false);
        var estiloSair = EstiloTecla(true);
        // This order fills the three-column grid row by row: 1–3, 4–6, 7–9, then Sair, 0 and
        // backspace on the last row.
        string[] nomes =
        [
            "1",
            "2",
            "3",
            "4",
            "5",
            "6",
            "7",
            "8",
            "9",
            "Sair",
            "0",
            "←",
        ];
        foreach (var tecla in nomes)
        {
            // The buttons are not focusable, so keyboard input never triggers a focused button;
            // keys reach the dialog only through PreviewKeyDown.
            var b = new Button
            {
                Content = tecla,
                FontSize = tecla == "Sair" ? 28 : 36,
                Width = 130,
                Height = 100,
                Margin = new Thickness(6),
                Focusable = false,
                IsTabStop = false,
            };
            if (tecla == "Sair")
            {
                if (estiloSair != null)
                    b.Style = estiloSair;
            }
            else if (estiloTecla != null)
            {
                b.Style = estiloTecla;
            }
            // In a C# foreach each pass gets its own loop variable, so every button sends its own
            // label.
            b.Click += (_, _) => Teclar(tecla);
            grade.Children.Add(b);
            if (tecla != "Sair")
                _teclas.Add(b);
        }

        var conteudo = new StackPanel { Margin = new Thickness(30) };
        conteudo.Children.Add(
            new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(16), Background = new SolidColorBrush(Color.FromRgb(0x13, 0x7F, 0x6F)), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0,0,0,12),
                Child = new TextBlock { Text = "\uE72E", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 26, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }
        );
        conteudo.Children.Add(
            new TextBlock
            {
                Text = "Digite o PIN",
                FontSize = 34,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
            }
        );
        conteudo.Children.Add(_digitado);
        conteudo.Children.Add(_aviso);
        conteudo.Children.Add(grade);

        // With DownOnly, the content keeps its natural size and only shrinks uniformly when the
        // window is capped below it, for example by the limits set on SourceInitialized.
        var conteudoVb = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Child = conteudo,
        };
        Content = conteudoVb;
        // Runs once the window has a native handle. The 95% caps, together with SizeToContent,
        // keep the keypad inside the area that AjusteJanela.AreaUtil returns; any failure leaves
        // the window uncapped.
        SourceInitialized += (_, _) =>
        {
            try
            {
                if (AjusteJanela.AreaUtil(this) is { } area)
                {
                    MaxWidth = area.Width * 0.95;
                    MaxHeight = area.Height * 0.95;
                }
            }
            catch { /* teto seguro sempre */ }
        };

        // Ticks every 250 ms on this window's Dispatcher, so the countdown moves and the keys
        // re-enable without any input. It is stopped on Closed, on Sair and on success.
        _relogio = new DispatcherTimer(
            TimeSpan.FromMilliseconds(250),
            DispatcherPriority.Normal,
            (_, _) => AtualizarAviso(),
            Dispatcher
        );
        _relogio.Start();
        Closed += (_, _) => _relogio.Stop();
        // Initial draw shows a dash for the empty entry. If a lockout from an earlier dialog is
        // still running, the keys start disabled and the countdown shows.
        Atualizar();
        AtualizarAviso();

        PreviewKeyDown += (_, e) =>
        {
            // Key.D0–D9 and NumPad0–NumPad9 are consecutive enum values, so subtracting the first
            // gives the digit; for example, Key.NumPad7 - Key.NumPad0 is 7.
            if (e.Key >= Key.D0 && e.Key <= Key.D9)
                Teclar((e.Key - Key.D0).ToString());
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                Teclar((e.Key - Key.NumPad0).ToString());
            else if (e.Key == Key.Back)
                Teclar("←");
            else if (e.Key == Key.Escape)
                Teclar("Sair");
            else if (e.Key is not (Key.Enter or Key.Space))
                return;
            e.Handled = true;
        };
    }

    /// <summary>true quando o PIN digitado é o certo.</summary>
    public static bool Confirmar(Window dono, string pin)
    {
        // Only a DialogResult of true counts. Closing the dialog any other way gives false or
        // null, and both mean not confirmed.
        var janela = new JanelaPin(pin) { Owner = dono };
        return janela.ShowDialog() == true;
    }

    private void Teclar(string tecla)
    {
        // Sair is checked before the lock tests, so leaving works even during a lockout or a
        // pause.
        if (tecla == "Sair")
        {
            _relogio.Stop();
            DialogResult = false;
            return;
        }
        var agora = DateTime.Now;
        // During a lockout or the 1 s pause, presses from touch or keyboard are dropped and only
        // the message is refreshed.
        if (agora < _travadoAte || agora < _pausaAte)
        {
            AtualizarAviso();
            return;
        }
        if (tecla == "←")
            _texto = _texto.Length > 0 ? _texto[..^1] : "";
        else
            _texto += tecla;
        Atualizar();
        // On success all shared counters are reset, so the next dialog starts clean.
        if (_texto == _pin)
        {
            _erros = 0;
            _esperas = 0;
            _travadoAte = DateTime.MinValue;
            _relogio.Stop();
            DialogResult = true;
            return;
        }
        // An entry is judged only once it is as long as the PIN, and never before at least one
        // digit. With PIN 1234, typing 1235 fails on the fourth digit, while 123 waits for more.
        if (_texto.Length >= Math.Max(_pin.Length, 1))
            Errou(agora);
    }

    private void Errou(DateTime agora)
    {
        // A gap of more than 10 minutes since the last error starts a fresh count: 4 errors, a
        // 12-minute gap, then another error leaves _erros at 1, not 5.
        if (agora - _ultimoErro > TimeSpan.FromMinutes(10))
        {
            _erros = 0;
            _esperas = 0;
        }
        _erros++;
        _ultimoErro = agora;
        _texto = "";
        Atualizar();
        // Lockout lengths: the 5th error locks for 30 s, the 10th for 60 s, and the 15th and every
        // fifth after it for 120 s, as long as no success and no gap over 10 minutes comes in
        // between. _erros returns to 0, so each lockout needs five new errors.
        if (_erros >= ErrosAteEsperar)
        {
            _erros = 0;
            _esperas++;
            var segundos = _esperas switch
            {
                1 => 30,
                2 => 60,
                _ => 120,
            };
            _travadoAte = agora.AddSeconds(segundos);
        }
        else
        {
            // Errors below the limit block input for 1 s and show "PIN errado" for 1.5 s, but the
            // keys stay enabled.
            _pausaAte = agora.AddSeconds(1);
            _avisoErroAte = agora.AddSeconds(1.5);
        }
        AtualizarAviso();
    }

    /// <summary>Atualiza o aviso (e liga/desliga as teclas): na espera mostra
    /// quantos segundos faltam; o timer de 0,25 s faz a contagem andar sozinha.</summary>
    private void AtualizarAviso()
    {
        var agora = DateTime.Now;
        // Only the long lockout disables the keys; during the 1 s pause they still look active.
        bool bloqueado = agora < _travadoAte;
        foreach (var tecla in _teclas)
            tecla.IsEnabled = !bloqueado;
        if (bloqueado)
        {
            // Ceiling rounds partial seconds up, and the floor of 1 avoids showing 0 while still
            // locked: 29.2 s left shows 30, and 0.1 s shows 1.
            var segundosFaltam = Math.Max(
                1,
                (int)Math.Ceiling((_travadoAte - agora).TotalSeconds)
            );
            _aviso.Text =
                segundosFaltam == 1
                    ? "Muitas tentativas. Espere 1 segundo."
                    : $"Muitas tentativas. Espere {segundosFaltam} segundos.";
        }
        else if (agora < _avisoErroAte)
        {
            _aviso.Text = "PIN errado";
        }
        else
        {
            _aviso.Text = "";
        }
    }

    /// <summary>O visual das teclas: borda azulada, cantos arredondados e
    /// realce ao tocar. Sem ele o Button apanha o visual padrão (claro).
    /// null quando o XAML não monta.</summary>
    private static Style? EstiloTecla(bool saida)
    {
        try
        {
            // Sair gets a transparent background and a different border. The values are
            // interpolated into the text before parsing, so {fundo} and {borda} never reach
            // XamlReader as markup extensions.
            var fundo = saida ? "Transparent" : "#FF2B3570";
            var borda = saida ? "#FF5A6399" : "#FF39437F";
            // Parsed again on every call. The IsEnabled trigger dims a disabled key to 40%
            // opacity, which is how a lockout shows on the keypad.
            return (Style)
                XamlReader.Parse(
                    $"""
                    <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
                        <Setter Property="Foreground" Value="White" />
                        <Setter Property="FontWeight" Value="SemiBold" />
                        <Setter Property="Cursor" Value="Hand" />
                        <Setter Property="Template">
                            <Setter.Value>
                                <ControlTemplate TargetType="Button">
                                    <Border Name="Fundo" Background="{fundo}" BorderBrush="{borda}"
                                            BorderThickness="1.5" CornerRadius="18">
                                        <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" />
                                    </Border>
                                    <ControlTemplate.Triggers>
                                        <Trigger Property="IsMouseOver" Value="True">
                                            <Setter TargetName="Fundo" Property="Background" Value="#FF36418A" />
                                        </Trigger>
                                        <Trigger Property="IsPressed" Value="True">
                                            <Setter TargetName="Fundo" Property="Background" Value="#FF137F6F" />
                                            <Setter TargetName="Fundo" Property="BorderBrush" Value="#FF29B2A0" />
                                        </Trigger>
                                        <Trigger Property="IsEnabled" Value="False">
                                            <Setter TargetName="Fundo" Property="Opacity" Value="0.4" />
                                        </Trigger>
                                    </ControlTemplate.Triggers>
                                </ControlTemplate>
                            </Setter.Value>
                        </Setter>
                    </Style>
                    """
                );
        }
        catch (Exception ex)
        {
            // Any parse failure is logged and null is returned, which the constructor treats as
            // keeping the default look.
            Log.Aviso("Teclado do PIN: visual padrão (falha ao montar o visual novo).", ex);
            return null;
        }
    }

    private void Atualizar()
    {
        // Shows one dot per typed digit and never the digits themselves; a dash stands for an
        // empty entry.
        _digitado.Text = _texto.Length == 0 ? "—" : new string('●', _texto.Length);
    }
}
