/*
 * Wraps art templates, countdown animations, new art files and event texts as list rows that WPF
 * binds to, and each switch writes straight into the object behind it before calling a change
 * callback. Switches that must keep at least one item on first ask a PodeDesmarcar predicate. When
 * it refuses, they call AoRecusar and raise PropertyChanged again later, so the checkbox snaps
 * back. TestarLayout_Click builds a full test sheet off the UI thread: it opens the art, fills
 * every photo slot, composes the sheet with Montador and hands the JPEG bytes to
 * EnviarFolhaDeTeste.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cabine.App.Compartilhar;
using Cabine.Core;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Cabine.Core.Licencas;
using Microsoft.Win32;
using SkiaSharp;

namespace Cabine.App.Operador;

public partial class JanelaOperador : Window
{
    /// <summary>Item da lista de modelos de arte.</summary>
    private sealed partial class ItemArte : System.ComponentModel.INotifyPropertyChanged
    {
        public Func<bool>? PodeDesmarcar { get; init; }   // é o último marcado? não deixa desmarcar
        public Action? AoRecusar { get; init; }

        public string Nome => Arte.Nome;
        /// <summary>Avisa na própria linha o que falta no modelo que o evento já usa: as fotos e os
        /// espaços delas, que só tem como marcar no editor de layout.</summary>
        public string Formato => Arte.FotosPorSessao == 0
            ? Formatos.Nome(Arte.Formato).ToUpperInvariant()
              + " · FALTA MARCAR AS FOTOS (Editar layout)"
            : Formatos.Nome(Arte.Formato).ToUpperInvariant() + " · "
              + (Arte.FotosPorSessao == 1 ? "1 POSE" : $"{Arte.FotosPorSessao} POSES");
        public bool Ativa
        {
            get => Arte.Ativa;
            set
            {
                // Only turning off an art that is currently active can be refused. When
                // PodeDesmarcar is null, unchecking always goes through.
                if (!value && Arte.Ativa && PodeDesmarcar != null && !PodeDesmarcar())
                {
                    AoRecusar?.Invoke();
                    // Arte.Ativa is left untouched. Raising the notification later on the
                    // dispatcher lets the bound checkbox re-read the still-true value once the
                    // current binding write has finished.
                    Application.Current?.Dispatcher.InvokeAsync(() =>
                        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Ativa))));
                    return;
                }
                Arte.Ativa = value;
                AoMudar();
            }
        }
        public BitmapSource? Previa
        {
            get => _previa;
            set { _previa = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Previa))); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>Item da lista de animações de contagem do evento. A lista guarda só as
    /// desligadas, então quem não está nela entra ligado.</summary>
    private sealed class ItemAnimacao : System.ComponentModel.INotifyPropertyChanged
    {
        public required string Chave { get; init; }
        public required string Nome { get; init; }
        public required List<string> Desligadas { get; init; }
        public required Action AoMudar { get; init; }
        public required Func<bool> PodeDesmarcar { get; init; }
        public required Action AoRecusar { get; init; }

        public bool Ligada
        {
            // Matching ignores case, so a key stored in any casing counts as switched off.
            get => !Desligadas.Contains(Chave, StringComparer.OrdinalIgnoreCase);
            set
            {
                // Ignoring writes that keep the same state stops duplicate keys in Desligadas and
                // stops AoMudar from firing when nothing changed.
                if (value == Ligada) return;   // só vale a escrita quando o usuário mudou de fato
                if (!value && !PodeDesmarcar())
                {
                    AoRecusar();     // recusa e volta o marcador da lista
                    Application.Current?.Dispatcher.InvokeAsync(() =>
                        PropertyChanged?.Invoke(this,
                            new System.ComponentModel.PropertyChangedEventArgs(nameof(Ligada))));
                    return;
                }
                // RemoveAll clears every casing of the key, so the animation ends up on even if
                // the key was listed more than once.
                if (value) Desligadas.RemoveAll(d => d.Equals(Chave, StringComparison.OrdinalIgnoreCase));
                else Desligadas.Add(Chave);
                AoMudar();
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    private sealed class ItemArteNova
    {
        public required string Caminho { get; init; }
        public required ResultadoAnalise Analise { get; init; }
        public BitmapSource? Miniatura { get; init; }
        public string Nome => Path.GetFileNameWithoutExtension(Caminho);
        /// <summary>
        /// A valid analysis shows its format and at most the first warning on a second line. An
        /// invalid one joins all errors with spaces. The ! assumes a valid analysis always carries
        /// a format.
        /// </summary>
        public string Situacao => Analise.Valida
            // Modelo novo entra sem fotos marcadas: o operador marca no editor antes de usar.
            ? Formatos.Nome(Analise.Formato!.Value) + " · os espaços das fotos você marca no editor, logo depois de criar"
              + (Analise.Avisos.Count > 0 ? "\n" + Analise.Avisos[0] : "")
            : string.Join(" ", Analise.Erros);
        public Brush Borda => Analise.Valida ? BordaOk : BordaErro;
    }

    /// <summary>Linha de texto do evento (rótulo + valor ligado direto ao objeto Textos).</summary>
    private sealed class ItemTexto
    {
        public required string Rotulo { get; init; }
        public required System.Reflection.PropertyInfo Propriedade { get; init; }
        public required TextosEvento Textos { get; init; }
        /// <summary>
        /// The getter turns null into "" and so does the setter, so an edit in this row never
        /// stores null on Textos. The cast expects the property to be a string.
        /// </summary>
        public string Valor
        {
            get => (string)(Propriedade.GetValue(Textos) ?? "");
            set => Propriedade.SetValue(Textos, value ?? "");
        }
    }

    private enum SituacaoItem
    {
        Ok,
        Atencao,
        Neutro,
    }

    /// <summary>
    /// Monta a folha inteira de um modelo de arte, com as fotos da última sessão (ou fotos de
    /// exemplo) e o QR de exemplo, e manda para a impressora como teste.
    /// </summary>
    private async void TestarLayout_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the row's ItemArte, and the click does nothing without it or
        // without an open event.
        if ((sender as FrameworkElement)?.Tag is not ItemArte item) return;
        var evento = _contexto.Evento;
        if (evento == null) return;
        ((Button)sender).IsEnabled = false;
        TxtStatusGeral.Text = $"Preparando a folha de teste de \"{item.Arte.Nome}\"…";
        try
        {
            // Everything the background work needs is read here on the UI thread, so the Task.Run
            // body touches no window or context state.
            var caminhoArte = _contexto.Repositorio.CaminhoArte(evento, item.Arte);
            var arte = item.Arte;
            var pastaOriginais = _contexto.Repositorio.PastaOriginais(evento);
            var config = evento.Config;
            var exemploQr = QrDoLayout.Exemplo(_contexto, evento);
            var rotacao = Config.RotacaoCamera;
            // Demo mode applies when the configuration requires a license and the evaluation does
            // not waive the watermark.
            var demo = ExigenciaLicenca.Exigida(Config) && !_contexto.Licenca.Avaliacao.SemMarcaDagua;
            var bytes = await System.Threading.Tasks.Task.Run(() =>
            {
                using var arteBmp = Imagens.AbrirArquivo(caminhoArte)
                    ?? throw new InvalidDataException("A arte não pôde ser aberta.");
                var layout = arte.CalcularLayout();
                // No modo demonstração a folha de teste não usa as fotos reais.
                var reais = demo
                    ? new System.Collections.Generic.List<string>()
                    : FotosDaUltimaSessao(pastaOriginais, layout.FotosPorSessao);
                var mostras = new System.Collections.Generic.List<SKBitmap>();
                try
                {
                    for (var numero = 1; numero <= layout.FotosPorSessao; numero++)
                    {
                        // Real photos are used only when there are at least as many as slots;
                        // otherwise every slot gets a sample and the two are never mixed. Example:
                        // 4 slots and 3 saved photos give 4 samples.
                        if (reais.Count >= layout.FotosPorSessao)
                            mostras.Add(Imagens.AbrirFoto(
                                File.ReadAllBytes(reais[numero - 1]), 2400, rotacao));
                        else
                        {
                            // First throws when no slot has this number, and that error reaches
                            // the status text through the outer catch.
                            var rect = layout.Fotos.First(f => f.NumeroFoto == numero).Area;
                            // Carteada is never used for the test sheet; Estudio takes its place.
                            var exemplo = config.TipoExemplo == TipoExemplo.Carteada
                                ? TipoExemplo.Estudio : config.TipoExemplo;
                            mostras.Add(FotosExemplo.Gerar(exemplo, numero, rect.Largura, rect.Altura));
                        }
                    }
                    // Mirroring is applied only when the sheet is made from real photos, never to
                    // samples.
                    using var montada = Montador.Montar(layout, arteBmp, mostras,
                        config.EspelharFoto && !(reais.Count < layout.FotosPorSessao),
                        arte.Ajuste, config.Filtro, exemploQr);
                    // JPEG com os metadados 300 dpi físicos da folha.
                    return Imagens.ParaJpeg(montada, 95, 300);
                }
                finally
                {
                    // Every slot bitmap is disposed even if Montar or the encoding throws, while
                    // the composed sheet is released by its using.
                    foreach (var foto in mostras)
                        foto.Dispose();
                }
            });
            // After the await this runs back on the UI thread with the finished JPEG bytes.
            EnviarFolhaDeTeste(bytes, arte.Formato, arte.Nome, evento, this);
        }
        catch (Exception erro)
        {
            // Any failure, including art that cannot be opened, is logged and shown in the status
            // line, and the finally block always turns the button back on.
            Log.Erro("Falha na impressão de teste do modelo.", erro);
            TxtStatusGeral.Text = $"Não foi possível imprimir o teste: {erro.Message}";
        }
        finally
        {
            ((Button)sender).IsEnabled = true;
        }
    }
}
