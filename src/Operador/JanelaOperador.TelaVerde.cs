/*
 * Sets up the green-screen controls of the operator window: control handlers write changes into
 * the current event's config, and a restartable timer debounces those changes into one save and
 * one preview. The preview photo is shrunk once and cached in `_antesTelaVerde`, reused across
 * runs and by the colour picker, and rebuilt only when the event or test photo changes. Each
 * preview run takes a number from `_versaoPreviaTelaVerde`, and any result that finishes after a
 * newer run started (or after the window closed) is thrown away. The `_preenchendoTelaVerde` flag
 * stops the controls' own events from writing back while the code fills them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Cabine.App.Infra;
using Cabine.Core.Config;
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Microsoft.Win32;
using SkiaSharp;

namespace Cabine.App.Operador;

public partial class JanelaOperador : Window
{
    /// <summary>
    /// Quando a coluna fica estreita, empilha as etapas abaixo do título; quando volta a alargar,
    /// põe as etapas de novo ao lado.
    /// </summary>
    private void AjustarEtapas(double largura)
    {
        // Before the first layout the width is 0, so the placement from the XAML stays as it is.
        if (largura <= 0) return; // primeiro layout: usa o XAML
        // Hysteresis: once stacked, the panel unstacks only at 740 or wider; once side by side, it
        // stacks only below 700. At 720 it keeps its current layout, so dragging near one edge
        // does not make it flip back and forth.
        bool empilhar = _etapasEmpilhadas ? largura < 740 : largura < 700;
        if (empilhar == _etapasEmpilhadas) return;
        _etapasEmpilhadas = empilhar;

        // Stacked puts the steps in row 1, column 0, with a top gap and centred; side by side puts
        // them in row 0, column 1, with a left gap and stretched.
        Grid.SetRow(PreviaEtapas, empilhar ? 1 : 0);
        Grid.SetColumn(PreviaEtapas, empilhar ? 0 : 1);
        PreviaEtapas.Margin = empilhar
            ? new Thickness(0, 12, 0, 0)
            : new Thickness(18, 0, 0, 0);
        PreviaEtapas.HorizontalAlignment = empilhar ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
    }

    // ----- Fundo da foto ------------------------------------------------------

    /// <summary>Modo de fundo → índice da combo "Escolha o fundo".</summary>
    private static int IndiceFundo(ModoFundo modo) => Math.Max(0, Array.IndexOf(OrdemFundos, modo));

    /// <summary>Índice da combo "Escolha o fundo" → modo de fundo.</summary>
    private static ModoFundo FundoDoIndice(int indice)
    {
        // An out-of-range index, such as -1 when nothing is selected, falls back to no background.
        if (indice < 0 || indice >= OrdemFundos.Length) return ModoFundo.Nenhum;
        return OrdemFundos[indice];
    }

    private void IniciarTelaVerde()
    {
        // The selected index is cast straight to `CorTelaVerde`, so the order of these items must
        // follow that enum's numbering.
        CmbCorTelaVerde.ItemsSource = new[] { "Verde (padrão)", "Azul", "Cor pegada na foto de teste" };
        CmbCorTelaVerde.SelectionChanged += (_, _) =>
        {
            // The index is -1 while the selection is cleared, and that case is skipped so no
            // invalid enum value is written.
            if (CmbCorTelaVerde.SelectedIndex >= 0)
                AlterarTelaVerde(c => c.CorTelaVerde = (CorTelaVerde)CmbCorTelaVerde.SelectedIndex);
        };
        SldSensibilidadeTelaVerde.ValueChanged += (_, e) =>
            AlterarTelaVerde(c => c.SensibilidadeTelaVerde = (int)Math.Round(e.NewValue));
        SldSuavidadeTelaVerde.ValueChanged += (_, e) =>
            AlterarTelaVerde(c => c.SuavidadeTelaVerde = (int)Math.Round(e.NewValue));
        ChkReflexoTelaVerde.Click += (_, _) =>
            AlterarTelaVerde(c => c.TirarReflexoVerde = ChkReflexoTelaVerde.IsChecked ?? false);
        ChkTelaVerdeComIa.Click += (_, _) =>
            AlterarTelaVerde(c => c.TelaVerdeComIa = ChkTelaVerdeComIa.IsChecked ?? false);
        ImgTelaVerdeAntes.MouseLeftButtonUp += (_, e) => PegarCorTelaVerde(e);
        BtnFotoTesteTelaVerde.Click += (_, _) => EscolherFotoTesteTelaVerde();
        // The timer is stopped on its first tick, so each burst of changes produces a single
        // preview run.
        _timerPreviaTelaVerde.Tick += (_, _) => { _timerPreviaTelaVerde.Stop(); AtualizarPreviaTelaVerdeAsync(); };
        // Raising the version on close makes any preview still running discard its result instead
        // of touching closed controls.
        Closed += (_, _) => { _timerPreviaTelaVerde.Stop(); _versaoPreviaTelaVerde++; };
    }

    private void AtualizarBlocoTelaVerde()
    {
        try
        {
            var evento = _contexto.Evento;
            // The block only shows when an event is loaded and the background combo is on green
            // screen.
            var mostrar = evento != null
                && FundoDoIndice(CmbFundoFoto.SelectedIndex) == ModoFundo.TelaVerde;
            BlocoTelaVerde.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
            if (!mostrar || evento is null) return;

            var config = evento.Config;
            // Setting the controls below fires their change handlers, and this flag makes
            // `AlterarTelaVerde` ignore them, so filling the controls never saves.
            _preenchendoTelaVerde = true;
            try
            {
                CmbCorTelaVerde.SelectedIndex = (int)config.CorTelaVerde;
                // Stored values are clamped to 0–100 before they reach the sliders.
                SldSensibilidadeTelaVerde.Value = Math.Clamp(config.SensibilidadeTelaVerde, 0, 100);
                SldSuavidadeTelaVerde.Value = Math.Clamp(config.SuavidadeTelaVerde, 0, 100);
                ChkReflexoTelaVerde.IsChecked = config.TirarReflexoVerde;
                ChkTelaVerdeComIa.IsChecked = config.TelaVerdeComIa;
            }
            finally { _preenchendoTelaVerde = false; }

            AtualizarAmostraCorTelaVerde(config);
            var opcoes = _contexto.OpcoesEfeitos(evento);
            // The hint shows when the event has no background image path or the file at that path
            // no longer exists.
            TxtTelaVerdeSemImagem.Visibility = opcoes.ImagemFundo == null || !File.Exists(opcoes.ImagemFundo)
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Called without saving, because only values already stored were shown.
            PedirPreviaTelaVerde();
        }
        catch (Exception ex) { Log.Aviso("Falha ao mostrar os ajustes da tela verde.", ex); }
    }

    private void AlterarTelaVerde(Action<ConfigEvento> alterar)
    {
        // Ignores handler calls caused by the code filling controls, and does nothing when no
        // event is loaded.
        if (_preenchendoTelaVerde) return;
        var evento = _contexto.Evento;
        if (evento is null) return;
        try
        {
            alterar(evento.Config);
            AtualizarAmostraCorTelaVerde(evento.Config);
            // Saving is deferred to the timer tick, so dragging a slider through many values saves
            // once.
            PedirPreviaTelaVerde(salvar: true);
        }
        catch (Exception ex) { Log.Aviso("Falha ao mudar o ajuste da tela verde.", ex); }
    }

    private void AtualizarAmostraCorTelaVerde(ConfigEvento config)
    {
        // The swatch appears only for the picked-colour mode with a colour string that SkiaSharp
        // can parse; otherwise it is hidden.
        var cor = config.CorTelaVerde == CorTelaVerde.ChavePersonalizada
            && !string.IsNullOrWhiteSpace(config.CorTelaVerdeEscolhida)
            && SKColor.TryParse(config.CorTelaVerdeEscolhida, out var parsed)
                ? Color.FromRgb(parsed.Red, parsed.Green, parsed.Blue)
                : (Color?)null;
        AmostraCorTelaVerde.Background = cor.HasValue ? new SolidColorBrush(cor.Value) : null;
        AmostraCorTelaVerde.Visibility = cor.HasValue ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PedirPreviaTelaVerde(bool salvar = false)
    {
        if (salvar) _salvarTelaVerde = true;
        // Stop then Start restarts the countdown, so only the last of several quick requests runs.
        _timerPreviaTelaVerde.Stop();
        _timerPreviaTelaVerde.Start();
    }

    /// <summary>Prévia com os ajustes salvos do evento, calculada fora da thread da interface.</summary>
    private async Task AtualizarPreviaTelaVerdeAsync()
    {
        var evento = _contexto.Evento;
        // If the block is hidden, nothing runs, and a pending save flag stays set until the next
        // run.
        if (evento is null || BlocoTelaVerde.Visibility != Visibility.Visible) return;
        if (_salvarTelaVerde)
        {
            _salvarTelaVerde = false;
            _contexto.SalvarEvento();
        }

        // This run's number; a newer request raises the counter, so results from older runs are
        // dropped below.
        var versao = ++_versaoPreviaTelaVerde;
        try
        {
            // When the event changes, the test photo becomes that event's last photo with the
            // camera rotation, and the cached shrunk image is cleared.
            if (_eventoFotoTesteTelaVerde != evento.Id)
            {
                _eventoFotoTesteTelaVerde = evento.Id;
                _fotoTesteTelaVerde = UltimaFotoDoEvento(evento);
                _rotacaoFotoTesteTelaVerde = Config.RotacaoCamera;
                _antesTelaVerde = null;
            }
            if (_fotoTesteTelaVerde == null)
            {
                ImgTelaVerdeAntes.Source = null;
                ImgTelaVerdeDepois.Source = null;
                TxtTelaVerdeAntes.Text = "Sem foto de teste ainda. Tire uma foto na cabine ou escolha uma abaixo.";
                TxtTelaVerdeDepois.Text = "A prévia aparece aqui";
                TxtStatusTelaVerde.Text = "";
                return;
            }

            var opcoes = _contexto.OpcoesEfeitos(evento);
            var ajustes = opcoes.TelaVerde;
            // Fields are copied into locals so the background work never reads state the UI thread
            // may change meanwhile.
            var foto = _fotoTesteTelaVerde;
            var rotacao = _rotacaoFotoTesteTelaVerde;
            var antes = _antesTelaVerde;
            TxtStatusTelaVerde.Text = "Calculando a prévia…";
            var contexto = _contexto;

            // Lê, reduz e aplica a tela verde em background; a resposta já sai reduzida, pronta pra imagem.
            var (imagemReduzida, imagemAntes, imagemDepois, achouCor, faltouIa) = await Task.Run(() =>
            {
                // People cleanup is requested only when enabled, and is skipped when no
                // `IaPessoas` is available, which is reported as `faltouIa`.
                var usadoAgora = ajustes.LimparComIa ? contexto.IaPessoas : null;
                var reduzida = antes;
                // The cached shrunk image is reused; only a new photo is opened and shrunk to 900.
                if (reduzida is null)
                {
                    using var bruto = Cabine.Core.Layout.Imagens.AbrirFoto(foto, 900, rotacao);
                    reduzida = Cabine.Core.Layout.Imagens.Reduzir(bruto, 900);
                }
                var resultado = ChromaKey.Previa(reduzida, opcoes.ImagemFundo, ajustes, usadoAgora, out var nenhumaCor);
                try
                {
                    // The before image is decoded only when newly made, since otherwise the
                    // control already shows it. The keyed result is disposed after encoding.
                    return (reduzida,
                        antes == null ? Decodificador.Abrir(Cabine.Core.Layout.Imagens.ParaJpeg(reduzida, 88, 300), 0) : null,
                        Decodificador.Abrir(Cabine.Core.Layout.Imagens.ParaJpeg(resultado, 88, 300), 0),
                        !nenhumaCor,
                        ajustes.LimparComIa && usadoAgora == null);
                }
                finally { resultado?.Dispose(); }
            });

            // A stale run disposes a shrunk image that it made itself and that did not become the
            // cache, then stops without touching the controls.
            if (versao != _versaoPreviaTelaVerde || !ReferenceEquals(foto, _fotoTesteTelaVerde))
            {
                if (antes == null && !ReferenceEquals(imagemReduzida, _antesTelaVerde)) imagemReduzida.Dispose();
                return;
            }
            _antesTelaVerde = imagemReduzida;
            if (imagemAntes != null) ImgTelaVerdeAntes.Source = imagemAntes;
            ImgTelaVerdeDepois.Source = imagemDepois;
            // A missing key colour takes priority over the missing people-recognition notice; with
            // neither, the status is cleared.
            TxtStatusTelaVerde.Text = !achouCor
                ? "A cor da tela não apareceu nesta foto: confira a cor escolhida ou use uma foto com a tela atrás das pessoas."
                : faltouIa
                    ? "O reconhecimento de pessoas não está instalado: a prévia saiu só com a tela verde."
                    : "";
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha na prévia da tela verde.", ex);
            // The error text is shown only if no newer run has started.
            if (versao == _versaoPreviaTelaVerde)
                TxtStatusTelaVerde.Text = "Não deu para mostrar a prévia com esta foto. Escolha outra.";
        }
    }

    private void EscolherFotoTesteTelaVerde()
    {
        var caixa = new OpenFileDialog
        {
            Title = "Escolha uma foto com a tela verde atrás das pessoas",
            Filter = "Fotos (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
        };
        if (caixa.ShowDialog(this) != true) return;
        try
        {
            _fotoTesteTelaVerde = File.ReadAllBytes(caixa.FileName);
            // A chosen file gets no rotation and is tied to the current event, so the check in the
            // preview will not swap it for the event's last photo.
            _rotacaoFotoTesteTelaVerde = 0;
            _eventoFotoTesteTelaVerde = _contexto.Evento?.Id;
            _antesTelaVerde = null;
            PedirPreviaTelaVerde();
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível abrir a foto de teste da tela verde.", ex);
            TxtStatusTelaVerde.Text = "Não deu para abrir essa foto. Escolha outra.";
        }
    }

    private void PegarCorTelaVerde(MouseButtonEventArgs e)
    {
        var antes = _antesTelaVerde;
        // Needs the cached shrunk image and an image control that has been laid out, since its
        // size is used as a divisor.
        if (antes is null || ImgTelaVerdeAntes.ActualWidth < 1 || ImgTelaVerdeAntes.ActualHeight < 1) return;
        try
        {
            var p = e.GetPosition(ImgTelaVerdeAntes);
            // The click is turned into fractions of the control's size; for example, (300, 200) on
            // a 600×400 image gives (0.5, 0.5).
            var cor = ChromaKey.CorDoPonto(antes, p.X / ImgTelaVerdeAntes.ActualWidth, p.Y / ImgTelaVerdeAntes.ActualHeight);
            if (!ChromaKey.CorDeTela(cor))
            {
                TxtStatusTelaVerde.Text = "Esse ponto não parece a tela (cor fraca ou cinza). Toque bem na tela, longe das pessoas.";
                return;
            }
            // Goes through `AlterarTelaVerde` so the picked colour is saved and previewed like any
            // other change.
            AlterarTelaVerde(c =>
            {
                c.CorTelaVerdeEscolhida = cor;
                c.CorTelaVerde = CorTelaVerde.ChavePersonalizada;
            });
            _preenchendoTelaVerde = true;
            // Syncs the combo under the flag so its `SelectionChanged` does not write the colour
            // mode a second time.
            try { CmbCorTelaVerde.SelectedIndex = (int)CorTelaVerde.ChavePersonalizada; }
            finally { _preenchendoTelaVerde = false; }
        }
        catch (Exception ex) { Log.Aviso("Falha ao pegar a cor da tela verde.", ex); }
    }

    // ----- Cores ----------------------------------------------------------------

    /// <summary>Quando um pincel é compartilhado por muitos elementos, congela pra não atualizar à toa.</summary>
    private static SolidColorBrush Congelar(Color cor)
    {
        var pincel = new SolidColorBrush(cor);
        // A frozen brush cannot be changed afterwards, which lets WPF share it among elements
        // without tracking changes.
        pincel.Freeze();
        return pincel;
    }
}
