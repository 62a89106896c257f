/*
 * Holds the main window's display constants and the helpers the self-test uses to work the
 * registration screen by raising Click events on its buttons. DigitarNoTeclado turns each
 * character into key presses through _teclasCadastro: an accent key first, then shift if needed,
 * then the base letter. GravacaoAutoTeste starts its timer in the constructor and renders the Raiz
 * grid to numbered PNG files until Parar is called. Reprint-test lines go into a StringBuilder the
 * caller keeps, and the whole report is rewritten to disk on each call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Path = System.IO.Path;

namespace Cabine.App;

#pragma warning disable CA2000
public partial class MainWindow : Window {
    private static readonly Color TextoSecundarioPadrao = Color.FromRgb(0xBF, 0xC5, 0xF7);

    private static readonly ImageSource LogoIxtaLia =
        new BitmapImage(new Uri("pack://application:,,,/Recursos/logo.png"));

    /// <summary>
    /// The four accent key labels, the same ones DigitarNoTeclado presses before a decomposed
    /// letter.
    /// </summary>
    private static readonly string[] Acentos = ["´", "`", "^", "~"];

    private static readonly TimeSpan GaleriaFechaSozinha = TimeSpan.FromMinutes(2);
    private static readonly Brush VerdeGaleria = Congelar(
        new SolidColorBrush(Color.FromRgb(0x29, 0xb2, 0xa0)));
    private static readonly Brush FundoMiniatura = Congelar(
        new SolidColorBrush(Color.FromRgb(0x16, 0x1b, 0x26)));
    private static readonly TimeSpan SegurarContador =
        TimeSpan.FromSeconds(1.2);
    /// <summary>
    /// Width and height match a 1080x1920 portrait frame and a 1920x1080 landscape frame.
    /// </summary>
    private static readonly (double W, double H, double BaseDoLogo) VideoLogoEmPe = (1080, 1920, 1009);
    private static readonly (double W, double H, double BaseDoLogo) VideoLogoDeitado = (1920, 1080, 535);
    private static readonly TimeSpan IntervaloLeituraDnp = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan GraçaDepoisDaTroca = TimeSpan.FromSeconds(45);
    private static readonly string[] ExtensoesVideo = [".mp4", ".wmv", ".mov", ".avi", ".m4v"];

    private static readonly TimeSpan TempoMinimoTrocaRolo = TimeSpan.FromSeconds(15);

    private static void RegistrarTesteReimpressao(
        string linha,
        StringBuilder relatorio,
        string pastaCapturas
    ) {
        // The report file is overwritten with the full accumulated text each time, so it always
        // holds every line logged so far.
        relatorio.AppendLine($"{DateTime.Now:HH:mm:ss} {linha}");
        Cabine.Core.Infra.Log.Info("Teste de reimpressão: " + linha);
        File.WriteAllText(
            Path.Combine(pastaCapturas, "teste_reimpressao.txt"),
            relatorio.ToString()
        );
    }

    private void ApertarTecla(string tecla) {
        if (_teclasCadastro.TryGetValue(tecla, out Button? botao)) {
            // Raising ClickEvent runs the button's Click handlers as a real tap would; a key not
            // in the dictionary is silently ignored.
            botao.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }

    private void DigitarNoTeclado(string texto) {
        foreach (char letra in texto) {
            char minuscula = char.ToLowerInvariant(letra);
            // A space maps to TeclaEspaco; any other character is used lowercased only if the
            // keyboard has that key.
            string? tecla = letra == ' '
                ? TeclaEspaco
                : _teclasCadastro.ContainsKey(minuscula.ToString()) ? minuscula.ToString() : null;
            string? acento = null;
            if (tecla == null) {
                // For example, 'é' decomposes under FormD into 'e' plus U+0301, so the length is
                // 2, the accent is "´" and the key is "e". An unlisted combining mark leaves
                // acento null and only the base letter is typed.
                string decomposta = minuscula.ToString().Normalize(NormalizationForm.FormD);
                if (decomposta.Length == 2) {
                    acento = decomposta[1] switch {
                        '\u0301' => "´",
                        '\u0300' => "`",
                        '\u0302' => "^",
                        '\u0303' => "~",
                        _ => null,
                    };
                    tecla = decomposta[0].ToString();
                }
            }
            // Characters that still have no key are logged and skipped, so the rest of the text is
            // still typed.
            if (tecla == null || !_teclasCadastro.ContainsKey(tecla)) {
                Log.Aviso($"Autoteste: o teclado do cadastro não tem a tecla \"{letra}\".", null);
            } else {
                if (acento != null) {
                    ApertarTecla(acento);
                }
                // Shift is pressed after the accent and before the letter, and only when
                // ProximaMaiuscula returns false.
                if (char.IsUpper(letra) && !ProximaMaiuscula()) {
                    ApertarTecla(TeclaMaiuscula);
                }
                ApertarTecla(tecla);
            }
        }
    }

    private void EscolherOpcaoCadastro(int indice) {
        // An index out of range or a child that is not a Button does nothing.
        if (OpcoesCadastro.Children.Count > indice
            && OpcoesCadastro.Children[indice] is Button botao) {
            botao.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }

    /// <summary>
    /// Every space-separated label gets weight 1.0, so "a b c" gives ("a",1.0), ("b",1.0),
    /// ("c",1.0); doubled spaces produce empty labels.
    /// </summary>
    internal static (string, double)[] LinhaDeTeclas(string teclas) =>
        teclas.Split(' ').Select(t => (t, 1.0)).ToArray();

    private void AoTocarAceiteCadastro(object sender, RoutedEventArgs e) {
        _ultimoToqueCadastro = Environment.TickCount64;
        // The flag is flipped and the options rebuilt right away so the screen shows the new
        // state.
        _aceiteCadastro = !_aceiteCadastro;
        MontarOpcoesCadastro();
    }

    internal static string TextoOuPadrao(string valor, string campo) {
        // Whitespace-only values count as empty and fall back to the event default for the field.
        if (!string.IsNullOrWhiteSpace(valor)) {
            return valor;
        }
        return TextosEvento.Padrao(campo);
    }

    private void AoVigiarFoco(object? sender, EventArgs e) {
        // The highlight is cleared and the watch stops once the focused button is gone, hidden or
        // no longer among the current screen's buttons.
        if (_botaoFoco == null || !_botaoFoco.IsVisible || !BotoesDaTela().Contains(_botaoFoco)) {
            _vigiaFoco.Stop();
            MarcarBotao(null);
        }
    }

    private void DesenharGuia(double x1, double y1, double x2, double y2, Brush cor, double grossura) {
        GuiasEnquadrar.Children.Add(new Line {
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Stroke = cor,
            StrokeThickness = grossura,
        });
    }

    private sealed class GravacaoAutoTeste {
        private readonly MainWindow _janela;
        private readonly string _pasta;
        private readonly DispatcherTimer _timer;
        private int _quadro;
        private readonly Stopwatch _relogio = Stopwatch.StartNew();

        public GravacaoAutoTeste(MainWindow janela, string pasta) {
            _janela = janela;
            _pasta = pasta;
            Directory.CreateDirectory(pasta);
            // 1000/12 ≈ 83.3 ms gives about twelve frames a second, run on the window's dispatcher
            // so rendering happens on the UI thread.
            _timer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(1000.0 / 12),
                DispatcherPriority.Render,
                (_, _) => Gravar(),
                janela.Dispatcher);
            _timer.Start();
        }

        private void Gravar() {
            try {
                Grid raiz = _janela.Raiz;
                // Max(1) keeps the bitmap size valid before layout has given the grid a size.
                int largura = Math.Max(1, (int)Math.Round(raiz.ActualWidth));
                int altura = Math.Max(1, (int)Math.Round(raiz.ActualHeight));
                // Output is always 540 pixels wide: a 1080x1920 root gives a 540x960 bitmap at 48
                // DPI, so content is drawn at half size.
                double escala = 540.0 / largura;
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Round(largura * escala),
                    (int)Math.Round(altura * escala),
                    96.0 * escala,
                    96.0 * escala,
                    PixelFormats.Pbgra32);
                bitmap.Render(raiz);
                // File names pair a five-digit frame counter with six-digit elapsed milliseconds,
                // e.g. 00012_001000.png, so they sort in capture order.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using FileStream arquivo = File.Create(Path.Combine(
                    _pasta, $"{_quadro++:00000}_{_relogio.ElapsedMilliseconds:000000}.png"));
                encoder.Save(arquivo);
            } catch (Exception ex) {
                // A failed frame is logged and skipped; the timer keeps running.
                Log.Aviso("Autoteste: falha ao gravar um quadro da tela.", ex);
            }
        }

        public void Parar() {
            // Stops further frames; files already written stay in the folder.
            _timer.Stop();
        }
    }

    private sealed partial record ResultadoCadastro(bool Seguir, RespostaCadastro Resposta, ConfigCadastro Config);
}
#pragma warning restore CA2000
