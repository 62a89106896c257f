/*
 * Holds the editor window's helper logic for fonts, brushes, selection, layer order, saving, test
 * printing, test hooks and the side properties panel. Every action works on the shared `_projeto`
 * and the current `_selecionado` piece. Each change to the project calls `Registrar()` first and
 * `Mudou(true)` after. Each change of selection calls `DesenharCamada(null)` and then
 * `MontarPropriedades()`, which rebuilds the panel from scratch. Saving and test printing both run
 * `TrazerFotosParaDentro()` first, so no photo slot is left off the sheet when the art is
 * rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using SkiaSharp;
using static Cabine.App.Operador.AjudaPainel;

namespace Cabine.App.Operador;

/// <summary>
/// Editor visual do layout da arte: arrastar, redimensionar e escolher as propriedades de cada peça.
/// </summary>
public sealed partial class JanelaEditorLayout : Window
{
    /// <summary>
    /// Picks the font family for a piece in three steps. First it looks for a font option whose
    /// file matches the piece's font file, ignoring case. Next it builds a family from the piece's
    /// font name. If that constructor throws, it falls back to the window's own font family.
    /// </summary>
    private FontFamily FamiliaDe(ElementoLayout e)
    {
        if (e.ArquivoFonte != null)
        {
            // Only runs when the piece names a font file; if no option matches that file, the font
            // name is tried instead.
            OpcaoFonte? opcao = OpcoesFonte().FirstOrDefault(o => string.Equals(o.Arquivo, e.ArquivoFonte, StringComparison.OrdinalIgnoreCase));
            if (opcao != null)
                return opcao.Familia;
        }
        try
        {
            return new FontFamily(e.Fonte);
        }
        catch
        {
            return base.FontFamily;
        }
    }

    /// <summary>
    /// If `NormalizarCor` returns null, opaque white is parsed instead; any colour string that
    /// fails to parse also ends up as white rather than throwing.
    /// </summary>
    private static Brush Pincel(string cor)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(NormalizarCor(cor) ?? "#FFFFFFFF"));
        }
        catch
        {
            return Brushes.White;
        }
    }

    /// <summary>
    /// Returns early when the same piece is chosen again, so clicking the selected piece does not
    /// redraw the layer or rebuild the panel.
    /// </summary>
    private void Escolher(ElementoLayout e)
    {
        if (ReferenceEquals(_selecionado, e))
            return;
        _selecionado = e;
        DesenharCamada(null);
        MontarPropriedades();
    }

    /// <summary>
    /// Builds the label shown for a piece in the layers list.
    /// </summary>
    private string NomePeca(ElementoLayout e)
    {
        switch (e.Tipo)
        {
            case TipoElemento.Foto:
                // The pose number comes from `NumeroFoto` over the element list, so it changes
                // when the photo moves in the layer order.
                return $"Foto · pose {NumeroFoto(_projeto.Elementos, e)}";
            case TipoElemento.Texto:
                string resumo;
                if (!string.IsNullOrWhiteSpace(e.Texto))
                {
                    // Only the first line of the text is used, trimmed.
                    string linha = e.Texto.Split('\n')[0].Trim();
                    // Longer than 18 characters gets cut: "Olá mundo, boa festa!" (21 characters)
                    // becomes "Olá mundo, boa fes…".
                    resumo = linha.Length > 18 ? linha.Substring(0, 18) + "…" : linha;
                }
                else
                {
                    resumo = "(vazio)";
                }
                return "Texto: " + resumo;
            case TipoElemento.Imagem:
                return EArteDeFundo(e) ? "Arte do cliente" : "Elemento";
            case TipoElemento.Qr:
                return "QR code";
            default:
                return "Forma";
        }
    }

    /// <summary>
    /// Moves the selected piece within `_projeto.Elementos`. With `umDegrau` it shifts one place in
    /// the sign of `direcao`; otherwise it jumps to the last index (positive) or the first index
    /// (zero or negative). With 5 pieces and the piece at index 2, a one-step move with +1 goes to
    /// 3 and a full move with +1 goes to 4.
    /// </summary>
    private void MudarCamada(int direcao, bool umDegrau = false)
    {
        ElementoLayout? peca = _selecionado;
        if (peca == null)
            return;
        List<ElementoLayout> elementos = _projeto.Elementos;
        int atual = elementos.IndexOf(peca);
        int destino = umDegrau
            ? Math.Clamp(atual + direcao, 0, elementos.Count - 1)
            : Math.Clamp(direcao > 0 ? elementos.Count - 1 : 0, 0, elementos.Count - 1);
        // Also covers a piece already at the end it is being pushed toward, so no undo point is
        // recorded for a move that changes nothing.
        if (atual == destino)
            return;
        // A photo's pose number depends on its position among the elements. The move is first
        // tried on a copy of the list, and the operator must confirm if the slot would receive a
        // different photo of the session.
        if (peca.Tipo == TipoElemento.Foto)
        {
            List<ElementoLayout> simulada = elementos.ToList();
            simulada.RemoveAt(atual);
            simulada.Insert(destino, peca);
            int novoNumero = NumeroFoto(simulada, peca);
            if (novoNumero != NumeroFoto(elementos, peca))
            {
                if (MessageBox.Show(this,
                        $"Isso também muda a ordem das fotos: este espaço passa a receber a {novoNumero}ª foto da sessão. Continuar?",
                        "Editor de layout", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
        }
        // The undo point is recorded only after the confirmation and before the list is changed.
        Registrar();
        elementos.RemoveAt(atual);
        elementos.Insert(destino, peca);
        Mudou(true);
    }

    private string? EscolherArquivo(string titulo, string filtro)
    {
        var dialogo = new Microsoft.Win32.OpenFileDialog { Title = titulo, Filter = filtro };
        if (dialogo.ShowDialog(this) != true)
            return null;
        return dialogo.FileName;
    }

    /// <summary>
    /// Treats a photo slot as outside when it reaches at most 1 px into the sheet from any side.
    /// That happens when its right or bottom edge is at or before 1, or its left or top edge is at
    /// or past the width or height minus 1. Each such slot gets a size clamped between 20 px and
    /// the sheet size. Its position is then clamped so the whole slot fits, and rounded. On a 1200
    /// px wide sheet, a 400 px slot at X = 1250 ends at X = 800.
    /// </summary>
    private void TrazerFotosParaDentro()
    {
        var (w, h) = _projeto.Tamanho;
        List<ElementoLayout> fora = _projeto.Elementos
            .Where(el => el.Tipo == TipoElemento.Foto &&
                         (el.X + el.Largura <= 1d || el.Y + el.Altura <= 1d || el.X >= w - 1 || el.Y >= h - 1))
            .ToList();
        // Nothing is recorded or reported when every photo is already inside.
        if (fora.Count == 0)
            return;
        Registrar();
        foreach (ElementoLayout e in fora)
        {
            e.Largura = Math.Min(Math.Max(20d, e.Largura), w);
            e.Altura = Math.Min(Math.Max(20d, e.Altura), h);
            e.X = Math.Round(Math.Clamp(e.X, 0d, w - e.Largura));
            e.Y = Math.Round(Math.Clamp(e.Y, 0d, h - e.Altura));
        }
        Mudou(true);
        MessageBox.Show(this,
            fora.Count == 1
                ? "Trouxemos para dentro um espaço de foto que estava fora da arte."
                : $"Trouxemos para dentro {fora.Count} espaços de foto que estavam fora da arte.",
            "Editor de layout", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Saves the current project through the repository. `comoNovo` creates a new template instead
    /// of overwriting `_arte`.
    /// </summary>
    private void Salvar(bool comoNovo = false)
    {
        // A template with no photo slot cannot be saved.
        if (_projeto.FotosPorSessao == 0)
        {
            MessageBox.Show(this, "Coloque pelo menos um espaço de foto no layout.", "Editor de layout",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Runs before the checks and the save, so a slot dragged off the sheet is moved back in
        // and stored inside it.
        TrazerFotosParaDentro();
        if (!comoNovo && _arte != null)
        {
            // When an existing template changes paper format or photo count, the operator is
            // warned that the next session already uses the new shape.
            if (_projeto.Formato != _arte.Formato || _projeto.FotosPorSessao != _arte.FotosPorSessao)
            {
                string fotos = _projeto.FotosPorSessao == 1 ? "1 foto" : $"{_projeto.FotosPorSessao} fotos";
                if (MessageBox.Show(this,
                        $"Este modelo passa a ser {Formatos.Nome(_projeto.Formato)} com {fotos}. A próxima sessão já usa assim. Salvar mesmo?\n\nPara manter o modelo antigo, use \"Salvar como novo\".",
                        "Editor de layout", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
        }
        string nome = _nome.Text ?? "";
        // Saving a copy under the same name as the original, ignoring case and surrounding spaces,
        // appends " (novo)" so the two can be told apart.
        if (comoNovo && _arte != null && string.Equals(nome.Trim(), _arte.Nome.Trim(), StringComparison.OrdinalIgnoreCase))
            nome = nome.Trim() + " (novo)";
        try
        {
            Cursor = Cursors.Wait;
            // Passing null instead of `_arte` makes the repository create a new template. Its
            // messages are kept in `Mensagens` whether or not the save worked.
            var (arte, mensagens) = _repositorio.SalvarLayout(_evento, comoNovo ? null : _arte, _projeto, nome);
            Mensagens.AddRange(mensagens);
            // A null result means the repository refused the save. Its messages are shown and the
            // window stays open for edits.
            if (arte == null)
            {
                MessageBox.Show(this, string.Join("\n", mensagens), "O layout não foi salvo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Resultado = arte;
            // Only true when a copy was made from an existing template; a first save of a new
            // layout leaves it false.
            SalvoComoNovo = comoNovo && _arte != null;
            // Setting `DialogResult` closes the dialog and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Log.Erro("Falha ao salvar o layout do editor.", ex);
            MessageBox.Show(this, "Não foi possível salvar o layout: " + ex.Message, "Editor de layout",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Restores the cursor on every path, including refusal and exceptions.
            Cursor = null;
        }
    }

    /// <summary>
    /// Renders the current layout with generated sample photos into a JPEG and hands it to the
    /// `_imprimirTeste` callback. It does nothing when no callback was given.
    /// </summary>
    private async Task ImprimirTesteAsync(Button botao)
    {
        if (_imprimirTeste == null)
            return;
        if (_projeto.FotosPorSessao == 0)
        {
            MessageBox.Show(this, "Coloque pelo menos um espaço de foto no layout para imprimir o teste.", "Imprimir teste",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TrazerFotosParaDentro();
        // The button stays disabled until the `finally` block, so a second test cannot start while
        // one is rendering.
        botao.IsEnabled = false;
        Cursor = Cursors.Wait;
        try
        {
            // Everything the worker needs is read into locals on the UI thread, so the lambda does
            // not touch window fields or controls.
            ProjetoLayout projeto = _projeto;
            string pasta = _pastaRecursos;
            ConfigEvento config = _evento.Config;
            AjusteFoto ajuste = _arte?.Ajuste ?? new AjusteFoto();
            ConteudoQr qr = _exemploQr;
            var (jpeg, formato) = await Task.Run<(byte[], FormatoArte)>(() =>
            {
                // Renders the background and the photo holes at scale 1; the background bitmap is
                // disposed when the block ends.
                var (fundo, buracos) = RenderizadorLayout.Renderizar(projeto, pasta, 1d);
                using (fundo)
                {
                    // Fewer holes than photo slots means a slot still falls outside the art. The
                    // exception is caught below and its message is shown to the operator.
                    if (buracos.Count != projeto.EspacosDeFoto)
                        throw new InvalidOperationException("Há espaço de foto fora da arte. Arraste-o para dentro e imprima de novo.");
                    LayoutFolha folha = new ArteEvento
                    {
                        Formato = projeto.Formato,
                        LarguraArte = fundo.Width,
                        AlturaArte = fundo.Height,
                        Buracos = buracos,
                        Poses = projeto.Poses(),
                        Qrs = projeto.Qrs.Select(q => q.Copiar()).ToList()
                    }.CalcularLayout();
                    // A configuration with no sample type still prints people samples, so the test
                    // sheet always has photos.
                    TipoExemplo tipo = config.TipoExemplo == TipoExemplo.Nenhum ? TipoExemplo.Pessoas : config.TipoExemplo;
                    var exemplos = new List<SKBitmap>();
                    try
                    {
                        // One sample is generated for each photo number from 1 to the sheet's
                        // count, sized to that photo's area. `First` throws when a number has no
                        // photo, which ends in the same error message.
                        for (int numero = 1; numero <= folha.FotosPorSessao; numero++)
                        {
                            Retangulo area = folha.Fotos.First(f => f.NumeroFoto == numero).Area;
                            exemplos.Add(FotosExemplo.Gerar(tipo, numero, area.Largura, area.Altura));
                        }
                        using SKBitmap montada = Montador.Montar(folha, fundo, exemplos, false, ajuste, config.Filtro, qr);
                        return (Imagens.ParaJpeg(montada, 95, 300), projeto.Formato);
                    }
                    finally
                    {
                        // Samples are disposed even when generating or assembling fails partway.
                        foreach (SKBitmap exemplo in exemplos)
                            exemplo.Dispose();
                    }
                }
            });
            // The print job is named after the template, or after the paper format when the name
            // box is blank.
            string nome = string.IsNullOrWhiteSpace(_nome.Text) ? Formatos.Nome(formato) : _nome.Text.Trim();
            _imprimirTeste(jpeg, formato, nome);
        }
        catch (Exception ex)
        {
            Log.Erro("Falha na impressão de teste do editor.", ex);
            MessageBox.Show(this, "Não foi possível imprimir o teste: " + ex.Message, "Imprimir teste",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Cursor = null;
            botao.IsEnabled = true;
        }
    }

    /// <summary>
    /// Test hook: an index out of range clears the selection instead of throwing.
    /// </summary>
    internal void TesteSelecionar(int indice)
    {
        _selecionado = indice >= 0 && indice < _projeto.Elementos.Count ? _projeto.Elementos[indice] : null;
        DesenharCamada(null);
        MontarPropriedades();
    }

    /// <summary>
    /// Test hook: selects the first QR code and reports whether there was one.
    /// </summary>
    internal bool TesteSelecionarQr()
    {
        _selecionado = _projeto.Qrs.FirstOrDefault();
        DesenharCamada(null);
        MontarPropriedades();
        return _selecionado != null;
    }

    /// <summary>
    /// Test hook: selects the piece that a click at the given point would pick.
    /// </summary>
    internal ElementoLayout? TesteTocar(double x, double y)
    {
        _selecionado = EscolherAlvo(Candidatos(new Point(x, y)));
        DesenharCamada(null);
        MontarPropriedades();
        return _selecionado;
    }

    internal void TesteAdicionarTexto(string texto)
    {
        Adicionar(_projeto.NovoTexto(texto));
    }

    internal void TesteUsarModelo(string nome)
    {
        _modelos.SelectedItem = _modelos.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == nome);
        UsarModelo(false);
    }

    /// <summary>
    /// Test hook: clears `_alterado` and saves through the repository directly. This skips the
    /// photo, format and name checks of `Salvar`, and it returns null when the repository refuses.
    /// </summary>
    internal ArteEvento? TesteSalvarComoNovo(string nome)
    {
        _alterado = false;
        return _repositorio.SalvarLayout(_evento, null, _projeto, nome).Item1;
    }

    /// <summary>
    /// Rebuilds the whole side panel. It shows the selected piece's properties, or the layout's
    /// when nothing is selected, and always ends with the layers list.
    /// </summary>
    private void MontarPropriedades()
    {
        _propriedades.Children.Clear();
        // The measurement controls and the QR warning updater belong to the old panel; they are
        // cleared so nothing keeps updating controls that are gone.
        _medidas.Clear();
        _atualizarAvisosQr = null;
        // Records which piece the panel was built for.
        _painelDe = _selecionado;
        ElementoLayout? peca = _selecionado;
        if (peca != null)
            MontarPropriedadesDaPeca(peca);
        else
            MontarPropriedadesDoLayout();
        _propriedades.Children.Add(Titulo("Camadas"));
        _propriedades.Children.Add(Dica("Clique numa peça para mudar. A de cima cobre as de baixo."));
        _propriedades.Children.Add(_listaCamadas);
        AtualizarCamadas();
    }

    /// <summary>
    /// Panel shown with nothing selected: paper size, photo sizes, background and settings shared
    /// by all photos.
    /// </summary>
    private void MontarPropriedadesDoLayout()
    {
        bool temArteDoCliente = TemArteDoCliente();
        _propriedades.Children.Add(Titulo("Papel e medidas"));
        var (largura, altura) = _projeto.Tamanho;
        _propriedades.Children.Add(Rotulo("Papel: " + Formatos.Nome(_projeto.Formato) + " · " + PapelCm(_projeto.Formato)));
        _propriedades.Children.Add(Dica($"{largura} × {altura} px (300 dpi). " +
            (temArteDoCliente ? "É a medida da arte do cliente." : "Para trocar o papel, use os modelos prontos (coluna da esquerda).")));

        // Groups photo slots by their size label in cm. A count prefix such as "3× " is added only
        // when more than one slot shares the label, and the pixel size shown is that of the
        // group's first slot.
        List<string> tamanhos = _projeto.Elementos
            .Where(e => e.Tipo == TipoElemento.Foto)
            .GroupBy(e => CmDe(e.Largura) + " × " + CmDe(e.Altura) + " cm")
            .Select(g => (g.Count() > 1 ? $"{g.Count()}× " : "") +
                         $"{g.Key} ({Math.Round(g.First().Largura)} × {Math.Round(g.First().Altura)} px)")
            .ToList();
        if (tamanhos.Count > 0)
        {
            _propriedades.Children.Add(Rotulo("Tamanho das fotos"));
            foreach (string tamanho in tamanhos)
                _propriedades.Children.Add(Dica(tamanho));
        }

        // The button to fit every piece to the cut is offered for an imported layout or one built
        // on the client's art.
        if (_importado || temArteDoCliente)
        {
            _propriedades.Children.Add(Dica("Marque onde entram as fotos: o vídeo em cima do editor mostra cada passo. O modelo só aparece para o convidado depois de salvo."));
            _propriedades.Children.Add(BotaoLargo("⤢  Ajustar todos ao recorte", () => AjustarAoRecorte(_projeto.Elementos.ToList())));
        }

        // With the client's art the sheet already has its background, so the image and colour
        // choices are hidden.
        if (!temArteDoCliente)
        {
            _propriedades.Children.Add(_tituloFundo);
            _propriedades.Children.Add(Dica("Ponha a arte pronta da festa ou escolha uma cor. As fotos e os textos ficam por cima."));
            _propriedades.Children.Add(Rotulo("Imagem de fundo"));
            _propriedades.Children.Add(Dica($"A arte da festa, com {PapelCm(_projeto.Formato)} ({largura} × {altura} px). Cobre a folha inteira; as fotos ficam por cima."));
            var linha = new WrapPanel { Margin = new Thickness(0, 2, 0, 4) };
            Border mini = MiniaturaFundo();
            mini.Margin = new Thickness(0, 3, 10, 3);
            linha.Children.Add(mini);
            Button escolher = BotaoAcao(_projeto.ImagemFundo == null ? "Escolher…" : "Trocar…", EscolherFundo);
            escolher.MinWidth = 100;
            linha.Children.Add(escolher);
            // The remove button only exists when a background image is set.
            if (_projeto.ImagemFundo != null)
            {
                Button tirar = BotaoAcao("Tirar", () =>
                {
                    Registrar();
                    _projeto.ImagemFundo = null;
                    Mudou(true);
                });
                tirar.MinWidth = 100;
                linha.Children.Add(tirar);
            }
            _propriedades.Children.Add(linha);
            // The colour choice only appears without a background image. Its callback also
            // repaints the thumbnail, so the preview follows the colour before the panel is
            // rebuilt.
            if (_projeto.ImagemFundo == null)
            {
                _propriedades.Children.Add(Rotulo("Cor do fundo"));
                _propriedades.Children.Add(Dica("Clique no arco-íris para escolher qualquer cor."));
                _propriedades.Children.Add(EscolhaCor(_projeto.CorFundo, v => _projeto.CorFundo = v, "fundo",
                    cor => mini.Background = Pincel(cor)));
            }
        }

        // Border, border colour and corner controls start from the first photo's values. Each
        // change is applied to every photo slot, so slots that differ become equal on the first
        // edit.
        ElementoLayout? primeiraFoto = _projeto.Elementos.FirstOrDefault(x => x.Tipo == TipoElemento.Foto);
        if (primeiraFoto != null && !temArteDoCliente)
        {
            _propriedades.Children.Add(Titulo("Todas as fotos"));
            _propriedades.Children.Add(Dica("Vale para todos os espaços de foto deste modelo. Para mudar um só, clique nele."));
            _propriedades.Children.Add(Deslizante("Borda", 0, 60, primeiraFoto.Borda,
                v => AplicarEmTodasAsFotos(f => f.Borda = v), true, "", "0 = sem borda."));
            _propriedades.Children.Add(Rotulo("Cor da borda"));
            _propriedades.Children.Add(EscolhaCor(primeiraFoto.CorBorda,
                v => AplicarEmTodasAsFotos(f => f.CorBorda = v), "todas-borda", null));
            _propriedades.Children.Add(Deslizante("Cantos arredondados", 0, 300, primeiraFoto.Cantos,
                v => AplicarEmTodasAsFotos(f => f.Cantos = v), true, "", null));
        }

        _propriedades.Children.Add(Titulo("Dicas"));
        _propriedades.Children.Add(Dica("Clique numa peça do layout para mudar. Arraste as bolinhas dos cantos para aumentar ou diminuir. Clique de novo no mesmo lugar para pegar a peça de baixo."));
        _propriedades.Children.Add(Dica("Setas do teclado movem 1 ponto (com Shift, 10). Delete apaga. Ctrl+D duplica. Ctrl+S salva. Esc tira a seleção."));
    }
}
