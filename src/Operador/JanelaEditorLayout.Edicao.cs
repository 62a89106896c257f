/*
 * Handles the layout editor's keyboard shortcuts, adding images and backgrounds, swapping
 * templates, duplicating and deleting, fitting photo slots to the client artwork's transparent
 * holes, and rebuilding the layer list. Almost every edit follows the same order: Registrar()
 * first to take an undo snapshot, then the change to _projeto or the selected element, then
 * Mudou(...). Imported files are copied into the event through _repositorio, and only the returned
 * name is stored, which is later resolved against _pastaRecursos. Two caches live on the window:
 * _arteAberta keeps the last decoded artwork bitmap together with its file name, and _miniaturas
 * keeps layer thumbnails, failed loads included.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Microsoft.Win32;
using SkiaSharp;

namespace Cabine.App.Operador;

public sealed partial class JanelaEditorLayout : Window
{
    /// <summary>
    /// Save, undo, redo and Escape are checked before the selection guard below, so they work with
    /// nothing selected (Escape still needs a selection). Nudging, Ctrl+D and Delete only act when
    /// an element is selected and no input control has focus.
    /// </summary>
    void AoTeclar(object sender, KeyEventArgs e)
    {
        var foco = Keyboard.FocusedElement;
        // Only real text inputs block Ctrl+Z and Ctrl+Y, so those keys reach the box's own undo.
        // The wider emCampo set also keeps arrows, Delete and Escape working normally inside
        // combos, sliders, toggles and list items.
        bool digitando = foco is TextBoxBase || foco is PasswordBox;
        bool emCampo = digitando
            || foco is ComboBox || foco is ComboBoxItem || foco is Slider || foco is ToggleButton || foco is ListBoxItem;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        if (ctrl && e.Key == Key.S)
        {
            // Focus is moved off whatever field is being typed in before saving, so Ctrl+S runs
            // even from inside a text box.
            Keyboard.Focus(_camada);
            e.Handled = true;
            Salvar(false);
            return;
        }
        if (ctrl && e.Key == Key.Z && !digitando)
        {
            Desfazer();
            e.Handled = true;
            return;
        }
        if (ctrl && e.Key == Key.Y && !digitando)
        {
            Refazer();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && !emCampo && _selecionado != null)
        {
            Encerrar(false);
            _selecionado = null;
            DesenharCamada(null);
            MontarPropriedades();
            e.Handled = true;
            return;
        }
        // From here on a selected element is required, and keys typed inside a field are left to
        // that field.
        if (emCampo || _selecionado is not { } elemento)
            return;

        if (ctrl && e.Key == Key.D)
        {
            Duplicar();
            e.Handled = true;
            return;
        }

        // Shift moves 10 layout units per press; without it the step is 1.
        int passo = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-passo, 0),
            Key.Right => (passo, 0),
            Key.Up => (0, -passo),
            Key.Down => (0, passo),
            _ => (0, 0),
        };
        if (dx != 0 || dy != 0)
        {
            long agora = Environment.TickCount64;
            // A run of arrow presses on the same element becomes one undo step. A new snapshot is
            // taken when the element changes, when more than 600 ms have passed since the previous
            // press, or when _marcaPasso no longer matches the value saved at the last snapshot.
            // Example: presses at 0, 300 and 800 ms snapshot only at 0, because each gap (300,
            // then 500) is measured from the previous press and stays within 600.
            if (_setaElemento != elemento || agora - _setaHora > 600 || _setaPasso != _marcaPasso)
            {
                Registrar();
                _setaPasso = _marcaPasso;
            }
            _setaElemento = elemento;
            _setaHora = agora;
            _alterado = true;
            // Limitar keeps the moved box inside the layout, and the result is rounded so
            // positions stay whole units.
            var (x, y) = Limitar(elemento.X + dx, elemento.Y + dy, elemento.Largura, elemento.Altura);
            elemento.X = Math.Round(x);
            elemento.Y = Math.Round(y);
            Mudou(false);
            AtualizarMedidas();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete)
        {
            Excluir();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Snapshots, inserts and selects the new element. FindLastIndex returns the position of the
    /// last artwork element, and inserting there puts the photo directly below it. If no element
    /// matches, it returns -1 and the photo is appended on top like any other element.
    /// </summary>
    void Adicionar(ElementoLayout elemento)
    {
        Registrar();
        // Fotos novas entram embaixo da arte do cliente, pra continuar aparecendo pelo recorte.
        int posicao = elemento.Tipo == TipoElemento.Foto && TemArteDoCliente()
            ? _projeto.Elementos.FindLastIndex(EArteDeFundo)
            : -1;
        if (posicao >= 0)
            _projeto.Elementos.Insert(posicao, elemento);
        else
            _projeto.Elementos.Add(elemento);
        _selecionado = elemento;
        Mudou(true);
    }

    /// <summary>
    /// The image is checked for readability before it is copied, so unreadable files never reach
    /// the event folder. It starts at half the layout width, with its height taken from the image's
    /// aspect ratio; if that height exceeds half the layout height, the height is capped and the
    /// width recomputed. Example: layout 1200x1800, image 1000x3000 gives w=600, h=1800, which is
    /// above 900, so h=900 and w=300, centred at (450, 450).
    /// </summary>
    void AdicionarImagem()
    {
        string? origem = EscolherArquivo("Escolha a imagem do elemento", "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg");
        if (origem == null)
            return;

        if (TamanhoDaImagem(origem) is not { } tamanho)
        {
            MessageBox.Show(this, "Não foi possível abrir essa imagem.", "Editor de layout");
            return;
        }

        string? arquivo = ImportarComAviso(origem);
        if (arquivo == null)
            return;

        var (largura, altura) = _projeto.Tamanho;
        double w = largura * 0.5;
        double h = w * tamanho.Item2 / Math.Max(1, tamanho.Item1);
        if (h > altura * 0.5)
        {
            h = altura * 0.5;
            w = h * tamanho.Item1 / Math.Max(1, tamanho.Item2);
        }
        Adicionar(new ElementoLayout
        {
            Tipo = TipoElemento.Imagem,
            Arquivo = arquivo,
            X = (largura - w) / 2,
            Y = (altura - h) / 2,
            Largura = w,
            Altura = h,
        });
    }

    /// <summary>
    /// Same validation and import as for images, but only success matters here, not the size. Mudou
    /// receives true exactly when nothing is selected, which is the state in which the layer list
    /// highlights the Fundo row.
    /// </summary>
    void EscolherFundo()
    {
        string? origem = EscolherArquivo("Escolha a imagem de fundo", "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg");
        if (origem == null)
            return;

        if (TamanhoDaImagem(origem) == null)
        {
            MessageBox.Show(this, "Não foi possível abrir essa imagem.", "Editor de layout");
            return;
        }

        string? arquivo = ImportarComAviso(origem);
        if (arquivo == null)
            return;

        Registrar();
        _projeto.ImagemFundo = arquivo;
        Mudou(_selecionado == null);
    }

    /// <summary>
    /// SKCodec reads only the header, so the pixels are never decoded. A null codec, a zero or
    /// negative dimension, or any exception gives null; exceptions are logged.
    /// </summary>
    static (int, int)? TamanhoDaImagem(string arquivo)
    {
        try
        {
            using var codec = SKCodec.Create(arquivo);
            if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0)
                return null;
            return (codec.Info.Width, codec.Info.Height);
        }
        catch (Exception ex)
        {
            Log.Aviso("Editor de layout: não foi possível ler a imagem " + arquivo + ".", ex);
            return null;
        }
    }

    /// <summary>
    /// Only IO and access errors become a warning and a null result. Any other exception reaches
    /// the caller. The returned string is the name stored in Arquivo or ImagemFundo.
    /// </summary>
    string? ImportarComAviso(string arquivo)
    {
        try
        {
            return _repositorio.ImportarRecurso(_evento, arquivo);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Log.Aviso("Editor de layout: não foi possível copiar " + arquivo + " para o evento.", ex);
            MessageBox.Show(this,
                "Não foi possível copiar o arquivo. Confira se ele ainda está no pen drive e se há espaço no disco.",
                "Editor de layout", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>
    /// Builds a whole new project from the template key held in the selected combo item's Tag. A
    /// blank event name is replaced by a sample couple name, and the date comes from CriadoEm.
    /// Confirmation is asked only when perguntar is true, _arte is not null, and the format or the
    /// photo count would change.
    /// </summary>
    void UsarModelo(bool perguntar = true)
    {
        if ((_modelos.SelectedItem as ComboBoxItem)?.Tag is not string chave)
            return;

        string nomeEvento = _evento.Nome;
        var novo = ModelosLayout.Criar(
            chave,
            string.IsNullOrWhiteSpace(nomeEvento) ? "Ana & Pedro" : nomeEvento,
            _evento.CriadoEm.ToString("dd · MM · yyyy"),
            _repositorio.PastaRecursosLayout(_evento));

        if (perguntar && _arte != null
            && (novo.Formato != _projeto.Formato || novo.FotosPorSessao != _projeto.FotosPorSessao))
        {
            // Picks the singular "1 foto" or the plural "N fotos" for the prompt.
            string fotos = novo.FotosPorSessao == 1 ? "1 foto" : $"{novo.FotosPorSessao} fotos";
            if (MessageBox.Show(this,
                    $"Isso troca o modelo para {Formatos.Nome(novo.Formato)} com {fotos}. Continuar?",
                    "Editor de layout", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        // The snapshot is taken before _projeto is replaced, so undo brings back the old layout.
        // formatoAntes must be read before the assignment, because afterwards _projeto already
        // points to the new project.
        Registrar();
        var formatoAntes = _projeto.Formato;
        _projeto = novo;
        _selecionado = null;
        AplicarProjeto();
        if (novo.Formato != formatoAntes)
            AjustarNomeAoFormato(formatoAntes, novo.Formato);
    }

    /// <summary>
    /// Three cases. If the layout name mentions the old format, it is rewritten. If the name is
    /// empty, it becomes the new format's name. Otherwise the field is highlighted for a manual
    /// check.
    /// </summary>
    void AjustarNomeAoFormato(FormatoArte antes, FormatoArte depois)
    {
        string nome = (_nome.Text ?? "").Trim();
        string nomeAntes = Formatos.Nome(antes);
        if (nome.Contains(nomeAntes, StringComparison.OrdinalIgnoreCase))
        {
            // Regex.Escape makes the old format name match literally, and every occurrence is
            // replaced regardless of case.
            _nome.Text = Regex.Replace(nome, Regex.Escape(nomeAntes), Formatos.Nome(depois), RegexOptions.IgnoreCase);
            return;
        }
        if (nome.Length == 0)
        {
            _nome.Text = Formatos.Nome(depois);
            return;
        }

        // O nome não cita o formato: só destaca o campo pra pessoa conferir.
        var fundoNormal = _nome.Background;
        _nome.Background = new SolidColorBrush(Color.FromRgb(255, 244, 204));
        _nome.ToolTip = "O modelo agora é " + Formatos.Nome(depois) + ". Confira se o nome ainda combina.";
        // The highlight and tooltip stay until the next edit of the name, which restores the
        // background saved just above.
        _nome.TextChanged += (_, _) =>
        {
            _nome.Background = fundoNormal;
            _nome.ToolTip = null;
        };
    }

    /// <summary>
    /// Does nothing without a selection. The snapshot comes before the removal so undo can restore
    /// the element.
    /// </summary>
    void Excluir()
    {
        if (_selecionado == null)
            return;
        Registrar();
        _projeto.Elementos.Remove(_selecionado);
        _selecionado = null;
        Mudou(true);
    }

    /// <summary>
    /// The copy is shifted 30 units right and down, then clamped so it stays inside the layout.
    /// Adicionar then takes the snapshot, selects the copy, and puts a photo copy below the client
    /// artwork.
    /// </summary>
    void Duplicar()
    {
        if (_selecionado == null)
            return;
        var copia = _selecionado.Copiar();
        copia.X += 30;
        copia.Y += 30;
        LimitarPosicao(copia);
        Adicionar(copia);
    }

    /// <summary>
    /// Finds e's index among the photo elements in list order and maps it through PosesDe. Example:
    /// for [Texto, Foto A, Imagem, Foto B], B has index 1, so the result is PosesDe([A, B])[1]. An
    /// element that is not a photo in the list gives 0.
    /// </summary>
    int NumeroFoto(IEnumerable<ElementoLayout> lista, ElementoLayout e)
    {
        var fotos = lista.Where(x => x.Tipo == TipoElemento.Foto).ToList();
        int indice = fotos.IndexOf(e);
        return indice >= 0 ? ProjetoLayout.PosesDe(fotos)[indice] : 0;
    }

    /// <summary>
    /// Uses the first artwork element. Each photo slot is converted from layout units to artwork
    /// pixels, with a separate scale per axis. DetectorBuracos is then asked for the hole under the
    /// slot, and the result is converted back. Example: layout width 1200 and artwork 2400 px give
    /// escalaX 2, so X=100 becomes 200 px, and a detected X of 210 becomes 105.
    /// </summary>
    void AjustarAoRecorte(IEnumerable<ElementoLayout> espacos)
    {
        var arteFundo = _projeto.Elementos.FirstOrDefault(EArteDeFundo);
        if (arteFundo?.Arquivo == null)
        {
            MessageBox.Show(this,
                "Este layout não tem a arte do cliente por cima. O \"Ajustar ao recorte\" serve para artes importadas (PNG).",
                "Editor de layout", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The decoded bitmap is reused while the artwork file stays the same and is reopened
            // when the name changes. A failed open leaves the cache as it was.
            if (_arteAberta is not { } aberta || aberta.Item1 != arteFundo.Arquivo)
            {
                var bitmap = Imagens.AbrirArquivo(Path.Combine(_pastaRecursos, arteFundo.Arquivo));
                if (bitmap == null)
                {
                    MessageBox.Show(this, "Não foi possível abrir a arte para ajustar.", "Editor de layout",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                _arteAberta = (arteFundo.Arquivo, bitmap);
            }

            SKBitmap arte = _arteAberta.Value.Item2;
            var (largura, altura) = _projeto.Tamanho;
            double escalaX = (double)arte.Width / largura;
            double escalaY = (double)arte.Height / altura;
            int ajustados = 0;
            int semRecorte = 0;
            // Results are gathered first and applied afterwards. That way a snapshot is taken only
            // when at least one slot actually changes, and all the fitted slots undo together as
            // one step.
            var ajustes = new List<(ElementoLayout, Retangulo)>();

            foreach (var espaco in espacos.Where(x => x.Tipo == TipoElemento.Foto))
            {
                var area = new Retangulo(
                    (int)Math.Round(espaco.X * escalaX),
                    (int)Math.Round(espaco.Y * escalaY),
                    (int)Math.Round(espaco.Largura * escalaX),
                    (int)Math.Round(espaco.Altura * escalaY));
                if (DetectorBuracos.AjustarAoRecorte(arte, area) is { } recorte)
                    ajustes.Add((espaco, recorte));
                else
                    semRecorte++;
            }

            if (ajustes.Count > 0)
            {
                Registrar();
                foreach (var (espaco, recorte) in ajustes)
                {
                    espaco.X = recorte.X / escalaX;
                    espaco.Y = recorte.Y / escalaY;
                    espaco.Largura = recorte.Largura / escalaX;
                    espaco.Altura = recorte.Altura / escalaY;
                    // Corner rounding is removed from each fitted slot.
                    espaco.Cantos = 0;
                    ajustados++;
                }
                Mudou(true);
            }

            // If any slot missed, only the dialog appears, even when others were fitted. The short
            // "ajustado" message shows only when every slot found a hole.
            if (semRecorte > 0)
            {
                MessageBox.Show(this,
                    semRecorte == 1
                        ? "1 espaço não tem recorte transparente embaixo. Arraste-o para dentro do recorte e toque em Ajustar de novo."
                        : $"{semRecorte} espaços não têm recorte transparente embaixo. Arraste-os para dentro do recorte e toque em Ajustar de novo.",
                    "Editor de layout", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (ajustados > 0)
            {
                Mensagens.Add(ajustados == 1 ? "1 espaço ajustado ao recorte." : $"{ajustados} espaços ajustados ao recorte.");
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Ajustar ao recorte falhou.", ex);
            MessageBox.Show(this, "Não deu para ajustar: " + ex.Message, "Editor de layout",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Clears and rebuilds the list. Elements are walked from last to first, so the topmost layer
    /// is shown first. The up arrow is disabled on the top layer and the down arrow on index 0.
    /// </summary>
    void AtualizarCamadas()
    {
        _listaCamadas.Children.Clear();
        var elementos = _projeto.Elementos;

        // A lista mostra de cima pra baixo: o último elemento é a camada mais alta.
        for (int i = elementos.Count - 1; i >= 0; i--)
        {
            // e is declared inside the loop, so each click handler below captures its own row's
            // element.
            var e = elementos[i];
            bool selecionado = e == _selecionado;

            var linha = new DockPanel
            {
                Background = selecionado ? TurquesaClaro : Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            var subir = new Button
            {
                Content = "▲",
                Width = 34,
                Height = 34,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                IsEnabled = i < elementos.Count - 1,
                ToolTip = "Subir uma camada",
                VerticalAlignment = VerticalAlignment.Center,
            };
            var descer = new Button
            {
                Content = "▼",
                Width = 34,
                Height = 34,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                IsEnabled = i > 0,
                ToolTip = "Descer uma camada",
                VerticalAlignment = VerticalAlignment.Center,
            };
            subir.Click += (_, _) =>
            {
                Escolher(e);
                MudarCamada(1, true);
            };
            descer.Click += (_, _) =>
            {
                Escolher(e);
                MudarCamada(-1, true);
            };
            // Both buttons dock right, and descer is added first, so it sits at the far edge with
            // subir to its left. The text block is added last and fills the remaining width,
            // because DockPanel fills with its last child by default.
            DockPanel.SetDock(descer, Dock.Right);
            DockPanel.SetDock(subir, Dock.Right);
            linha.Children.Add(descer);
            linha.Children.Add(subir);

            var miniatura = Miniatura(e);
            DockPanel.SetDock(miniatura, Dock.Left);
            linha.Children.Add(miniatura);
            linha.Children.Add(new TextBlock
            {
                Text = NomePeca(e),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(10, 4, 4, 4),
                FontWeight = selecionado ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = selecionado ? Turquesa : Indigo,
            });
            linha.MouseLeftButtonUp += (_, _) => Escolher(e);

            _listaCamadas.Children.Add(new Border
            {
                Child = linha,
                Padding = new Thickness(6, 6, 6, 6),
                BorderBrush = BordaClara,
                BorderThickness = new Thickness(0, 0, 0, 1),
            });
        }

        // The Fundo row appears only when there is no client artwork. It is highlighted when
        // nothing is selected, and clicking it opens the background through MostrarFundo.
        if (TemArteDoCliente())
            return;

        bool fundoSelecionado = _selecionado == null;
        var fundo = new DockPanel
        {
            Cursor = Cursors.Hand,
            Background = fundoSelecionado ? TurquesaClaro : Brushes.Transparent,
        };
        var miniaturaFundo = MiniaturaFundo();
        DockPanel.SetDock(miniaturaFundo, Dock.Left);
        fundo.Children.Add(miniaturaFundo);
        fundo.Children.Add(new TextBlock
        {
            Text = "Fundo",
            Padding = new Thickness(10, 4, 4, 4),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = fundoSelecionado ? Turquesa : Indigo,
            FontWeight = fundoSelecionado ? FontWeights.SemiBold : FontWeights.Normal,
        });
        fundo.MouseLeftButtonUp += (_, _) => MostrarFundo();

        _listaCamadas.Children.Add(new Border
        {
            Child = fundo,
            Padding = new Thickness(6, 6, 6, 6),
        });
    }

    /// <summary>
    /// Builds a 44x44 tile for each element type. Photos show their pose number, text shows "Aa" in
    /// its own font and colour, images show a small thumbnail, QR codes show a glyph, and every
    /// other type shows a small shape with its fill, opacity and border.
    /// </summary>
    Border Miniatura(ElementoLayout e)
    {
        var quadro = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(10),
            BorderBrush = BordaClara,
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromRgb(243, 245, 250)),
            ClipToBounds = true,
        };

        switch (e.Tipo)
        {
            case TipoElemento.Foto:
                quadro.Background = new SolidColorBrush(Color.FromRgb(233, 236, 244));
                quadro.Child = new TextBlock
                {
                    Text = NumeroFoto(_projeto.Elementos, e).ToString(),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = Indigo,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                break;

            case TipoElemento.Texto:
            {
                var cor = Pincel(e.Cor);
                // Texto claro some no fundo claro: nesse caso a miniatura ganha fundo escuro.
                bool claro = cor is SolidColorBrush solido
                    && solido.Color.R * 0.3 + solido.Color.G * 0.59 + solido.Color.B * 0.11 > 200;
                quadro.Background = claro ? new SolidColorBrush(Color.FromRgb(43, 50, 102)) : quadro.Background;
                quadro.Child = new TextBlock
                {
                    Text = "Aa",
                    FontSize = 18,
                    FontFamily = FamiliaDe(e),
                    FontWeight = e.Negrito ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = cor,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                break;
            }

            case TipoElemento.Imagem:
                quadro.Child = new Image
                {
                    Source = ImagemPequena(e.Arquivo),
                    Stretch = Stretch.Uniform,
                    Margin = new Thickness(3),
                };
                break;

            case TipoElemento.Qr:
                quadro.Background = Brushes.White;
                quadro.Child = new TextBlock
                {
                    Text = "▦",
                    FontSize = 26,
                    Foreground = Indigo,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                break;

            default:
                quadro.Child = new Border
                {
                    Width = 26,
                    Height = 20,
                    CornerRadius = new CornerRadius(Math.Min(10, e.Cantos / 10)),
                    Background = Pincel(e.Cor),
                    Opacity = e.Opacidade,
                    BorderBrush = Pincel(e.CorBorda),
                    BorderThickness = new Thickness(e.Borda > 0 ? 2 : 0),
                };
                break;
        }
        return quadro;
    }

    /// <summary>
    /// The tile starts from the background colour. If a background image exists and loads,
    /// UniformToFill covers the square, cropping whatever overflows.
    /// </summary>
    Border MiniaturaFundo()
    {
        var quadro = new Border
        {
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(10),
            BorderBrush = BordaClara,
            BorderThickness = new Thickness(1),
            Background = Pincel(_projeto.CorFundo),
            ClipToBounds = true,
        };
        if (_projeto.ImagemFundo is { } arquivo && ImagemPequena(arquivo) is { } imagem)
            quadro.Child = new Image { Source = imagem, Stretch = Stretch.UniformToFill };
        return quadro;
    }

    /// <summary>
    /// The cache is keyed by the stored file name. Missing or unreadable files are cached as null
    /// as well, so they are not retried. Decoding at 96 px wide keeps memory small. OnLoad reads
    /// the whole file during EndInit, and Freeze makes the bitmap read-only so the same instance
    /// can be shared by every tile.
    /// </summary>
    BitmapImage? ImagemPequena(string? arquivo)
    {
        if (string.IsNullOrEmpty(arquivo))
            return null;
        if (_miniaturas.TryGetValue(arquivo, out var pronta))
            return pronta;

        BitmapImage? imagem = null;
        try
        {
            string caminho = Path.Combine(_pastaRecursos, arquivo);
            if (File.Exists(caminho))
            {
                imagem = new BitmapImage();
                imagem.BeginInit();
                imagem.UriSource = new Uri(caminho);
                imagem.DecodePixelWidth = 96;
                imagem.CacheOption = BitmapCacheOption.OnLoad;
                imagem.EndInit();
                imagem.Freeze();
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível abrir a miniatura da camada.", ex);
            imagem = null;
        }
        _miniaturas[arquivo] = imagem;
        return imagem;
    }
}
