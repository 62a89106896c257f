/*
 * Builds the property panel for the selected layout piece by appending controls to _propriedades:
 * a header, a section chosen by the piece's type, then shared layer, nudge and exact-measurement
 * controls. Every handler writes straight into the ElementoLayout, redraws with Desenhar or
 * DesenharCamada(null), then calls Agendar. Discrete edits call Preparar before changing the
 * model. Text boxes call Preparar on focus, then Confirmar once per _marcaPasso value, so a burst
 * of typing counts as one step. Choices that move a selection highlight rebuild the whole panel
 * with MontarPropriedades. Position and size changes go through AtualizarMedidas, which rewrites
 * only the measurement fields kept in _medidas and reruns the QR warnings through
 * _atualizarAvisosQr.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Cabine.Core.Layout;
using static Cabine.App.Operador.AjudaPainel;

namespace Cabine.App.Operador;

public sealed partial class JanelaEditorLayout
{
    /// <summary>
    /// Only appends to _propriedades and never clears it. The header and the trailing "Posição e
    /// camada" block appear for every type, and the middle block depends on e.Tipo.
    /// </summary>
    private void MontarPropriedadesDaPeca(ElementoLayout e)
    {
        // Treated as a 1-based pose number, since the pose list below selects index foto - 1. It
        // is only used by the photo branch.
        int foto = NumeroFoto(_projeto.Elementos, e);
        // Computed once and used in two places: it picks the "Arte do cliente" title and hides the
        // Duplicar button, so background art cannot be copied from here.
        var arteDeFundo = EArteDeFundo(e);

        // Cabeçalho com o botão de concluir à direita. Já começa a edição: sem isso, dava para
        // mexer em um campo e chegar na grade sem que o histórico tivesse registrado nada.
        var pronto = new Button { Content = "✓  Pronto", Style = FindResourceSeguro("BotaoPrincipal") as Style,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
            MinWidth = 0, Padding = new Thickness(12, 6, 12, 6) };
        pronto.Click += (_, _) => Preparar();
        var cabecalho = new DockPanel { LastChildFill = true };
        var miniatura = Miniatura(e);
        DockPanel.SetDock(miniatura, Dock.Left);
        DockPanel.SetDock(pronto, Dock.Right);
        // With LastChildFill, the last child takes the leftover width. The thumbnail and the
        // button must therefore be docked and added before the title, so the title fills the space
        // between them and wraps.
        cabecalho.Children.Add(miniatura);
        cabecalho.Children.Add(pronto);
        cabecalho.Children.Add(new TextBlock
        {
            Text = NomePeca(e), FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = Indigo, TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0),
        });
        _propriedades.Children.Add(new Border
        {
            Child = cabecalho, Background = Brushes.White, CornerRadius = new CornerRadius(14),
            BorderBrush = BordaClara, BorderThickness = new Thickness(1),
            Padding = new Thickness(10), Margin = new Thickness(0, 10, 0, 4),
        });

        if (e.Tipo == TipoElemento.Foto)
        {
            _propriedades.Children.Add(Titulo("Esta foto"));
            _propriedades.Children.Add(Rotulo("Pose que entra aqui"));
            var poses = new ComboBox { Margin = new Thickness(0, 2, 0, 6) };
            // Math.Max keeps at least "Pose 1" when EspacosDeFoto is 0. This keeps poseCount - 1
            // from going below the minimum of Math.Clamp, which throws when min is greater than
            // max.
            int poseCount = Math.Max(1, _projeto.EspacosDeFoto);
            for (int i = 1; i <= poseCount; i++) poses.Items.Add($"Pose {i}");
            // The number is mapped into the list range. For example, foto 5 with 3 spaces selects
            // index 2 ("Pose 3"), and foto 0 selects index 0. The selection is set before
            // SelectionChanged is attached, so this initial choice does not run Preparar or edit
            // the piece.
            poses.SelectedIndex = Math.Clamp(foto - 1, 0, poseCount - 1);
            // Converts the 0-based index back to the 1-based pose number stored in NumeroDaFoto.
            // Preparar runs first so the change happens after the edit has begun.
            poses.SelectionChanged += (_, _) => { Preparar(); e.NumeroDaFoto = poses.SelectedIndex + 1; Desenhar(); Agendar(); };
            _propriedades.Children.Add(poses);
            _propriedades.Children.Add(Dica("A mesma pose pode repetir em dois espaços. A sessão tira só as poses usadas."));

            // EArteDeFundo is passed as a method group. The fit button is offered only when some
            // element in the project is background art.
            if (_projeto.Elementos.Any(EArteDeFundo))
            {
                _propriedades.Children.Add(BotaoLargo("⤢  Ajustar ao recorte", () => AjustarAoRecorte(new[] { e })));
                _propriedades.Children.Add(Dica("Encaixa este espaço na área transparente da arte que está embaixo dele."));
            }

            // A arte do cliente foi desenhada para ficar nesta foto: ela define, dentro do
            // próprio PNG, a borda e o recorte. Os controles abaixo não têm efeito sobre ela.
            if (TemArteDoCliente())
                _propriedades.Children.Add(Dica("A arte do cliente define a borda e o recorte desta foto: o que ela tem desenhado por cima continua por cima."));
            else
            {
                // Border edits redraw through DesenharCamada(null) instead of a full Desenhar,
                // unlike the corner slider below.
                _propriedades.Children.Add(Deslizante("Borda", 0, 60, e.Borda, v => { e.Borda = v; DesenharCamada(null); Agendar(); }, true,
                    "", "0 = sem borda."));
                _propriedades.Children.Add(Rotulo("Cor da borda"));
                _propriedades.Children.Add(EscolhaCor(e.CorBorda, v => { e.CorBorda = v; DesenharCamada(null); Agendar(); }, "borda"));
                _propriedades.Children.Add(Deslizante("Cantos arredondados", 0, 300, e.Cantos, v => { e.Cantos = v; Desenhar(); Agendar(); }));
            }

            _propriedades.Children.Add(Dica("O espaço fica sempre reto. Para a foto ficar inclinada, use uma arte por cima."));
        }
        else if (e.Tipo == TipoElemento.Texto)
        {
            _propriedades.Children.Add(Titulo("Texto"));
            _propriedades.Children.Add(Rotulo("O que está escrito"));
            var texto = new TextBox { Text = e.Texto, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80, VerticalContentAlignment = VerticalAlignment.Top };
            // -1 is a sentinel that never matches _marcaPasso. Because focus resets it, the first
            // keystroke after focusing always reaches Confirmar.
            int passoTexto = -1;
            texto.GotKeyboardFocus += (_, _) => { Preparar(); passoTexto = -1; };
            texto.TextChanged += (_, _) =>
            {
                // The model is updated before Confirmar, on every TextChanged, including text set
                // when the box is created.
                e.Texto = texto.Text;
                // Consecutive keystrokes under the same _marcaPasso skip Confirmar, so they add no
                // history entries. After Confirmar, the current _marcaPasso is stored for
                // comparison on the next keystroke.
                if (passoTexto != _marcaPasso) { Confirmar(); passoTexto = _marcaPasso; }
                Desenhar(); Agendar();
            };
            _propriedades.Children.Add(texto);
            _propriedades.Children.Add(Dica("Enter quebra a linha. Se o texto não couber, a letra diminui sozinha."));

            _propriedades.Children.Add(Rotulo("Letra"));
            _propriedades.Children.Add(EscolhaFonte(e));
            _propriedades.Children.Add(Deslizante("Tamanho da letra", 10, 400, e.TamanhoFonte, v => { e.TamanhoFonte = v; Desenhar(); Agendar(); }));
            _propriedades.Children.Add(Rotulo("Alinhamento"));

            var alinhamentos = new UniformGrid { Columns = 3 };
            // Builds one button per alignment. The button matching e.Alinhamento gets a 2-pixel
            // Turquesa border and the others a 1-pixel grey one.
            foreach (var (rotulo, valor) in new[] {
                ("Esquerda", AlinhamentoTexto.Esquerda), ("Centro", AlinhamentoTexto.Centro), ("Direita", AlinhamentoTexto.Direita) })
            {
                // The TextBlock content lets the label wrap inside the narrow third-width column
                // instead of being clipped.
                var legenda = new TextBlock
                {
                    Text = rotulo,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.None,
                    TextAlignment = TextAlignment.Center,
                    FontSize = 12.5,
                };
                var botao = new Button
                {
                    Content = legenda,
                    Margin = new Thickness(0, 2, 3, 2),
                    Padding = new Thickness(1, 6, 1, 6),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    BorderBrush = e.Alinhamento == valor ? Turquesa : new SolidColorBrush(Color.FromRgb(215, 219, 239)),
                    BorderThickness = new Thickness(e.Alinhamento == valor ? 2 : 1),
                };
                // After the change, MontarPropriedades rebuilds the panel so the thicker border
                // moves to the chosen alignment.
                botao.Click += (_, _) => { Preparar(); e.Alinhamento = valor; Desenhar(); Agendar(); MontarPropriedades(); };
                alinhamentos.Children.Add(botao);
            }
            _propriedades.Children.Add(alinhamentos);

            var estilos = new WrapPanel();
            estilos.Children.Add(Marcar("Negrito", e.Negrito, v => { e.Negrito = v; Desenhar(); Agendar(); }));
            estilos.Children.Add(Marcar("Itálico", e.Italico, v => { e.Italico = v; Desenhar(); Agendar(); }));
            _propriedades.Children.Add(estilos);
            _propriedades.Children.Add(Deslizante("Espaço entre as letras", 0, 40, e.EspacoLetras, v => { e.EspacoLetras = v; Desenhar(); Agendar(); }));
            _propriedades.Children.Add(Rotulo("Cor da letra"));
            _propriedades.Children.Add(EscolhaCor(e.Cor, v => { e.Cor = v; Desenhar(); Agendar(); }, "texto"));
            AtualizarEstiloBaseTexto();
        }
        else if (e.Tipo == TipoElemento.Qr)
        {
            _propriedades.Children.Add(Titulo("QR code"));
            MontarPropriedadesQr(e);
            _propriedades.Children.Add(Dica("O QR fica sempre reto, sem transparência e por cima de tudo, para o celular ler."));
        }
        else if (e.Tipo == TipoElemento.Imagem)
        {
            // The same Arte type shows either the full-sheet client art notice or the image swap
            // button, depending on arteDeFundo.
            _propriedades.Children.Add(Titulo(arteDeFundo ? "Arte do cliente" : "Elemento"));
            if (arteDeFundo)
                _propriedades.Children.Add(Dica("Cobre a folha inteira, com os recortes das fotos. O que fica acima dela nas camadas aparece por cima da arte."));
            else
            {
                _propriedades.Children.Add(BotaoLargo("Trocar imagem…", () => CarregarImagem(e)));
                _propriedades.Children.Add(Dica("PNG com fundo transparente fica melhor (enfeite, logo, adesivo)."));
            }
            AtualizarEstiloBaseTexto();
        }
        else // forma
        {
            _propriedades.Children.Add(Titulo("Forma"));
            _propriedades.Children.Add(Rotulo("Cor"));
            _propriedades.Children.Add(EscolhaCor(e.Cor, v => { e.Cor = v; Desenhar(); Agendar(); }, "forma"));
            _propriedades.Children.Add(Deslizante("Cantos arredondados", 0, 400, e.Cantos, v => { e.Cantos = v; Desenhar(); Agendar(); }));
            _propriedades.Children.Add(Deslizante("Contorno", 0, 60, e.Borda, v => { e.Borda = v; Desenhar(); Agendar(); }, true,
                "", "0 = sem contorno."));
            _propriedades.Children.Add(Rotulo("Cor do contorno"));
            _propriedades.Children.Add(EscolhaCor(e.CorBorda, v => { e.CorBorda = v; Desenhar(); Agendar(); }, "contorno"));
            AtualizarEstiloBaseTexto();
        }

        _propriedades.Children.Add(Titulo("Posição e camada"));
        var camada = new UniformGrid { Columns = 2 };
        camada.Children.Add(BotaoAcao("▲  Para frente", () => MudarCamada(1)));
        camada.Children.Add(BotaoAcao("▼  Para trás", () => MudarCamada(-1)));
        // Apagar is added for every piece, while Duplicar is skipped for background art. The grid
        // therefore holds three or four buttons.
        if (!arteDeFundo)
            camada.Children.Add(BotaoAcao("⧉  Duplicar", Duplicar));
        var apagar = BotaoAcao("✕  Apagar", Excluir);
        apagar.Foreground = Vermelho;
        camada.Children.Add(apagar);
        _propriedades.Children.Add(camada);
        // Photo slots get an extra sentence, because moving their layer also changes the order of
        // the photos.
        _propriedades.Children.Add(Dica(e.Tipo == TipoElemento.Foto
            ? "O que fica por cima de um espaço de foto aparece por cima da foto. Num espaço de foto, mudar a camada também muda a ordem das fotos."
            : "O que fica por cima de um espaço de foto aparece por cima da foto (bom para enfeites e textos)."));

        _propriedades.Children.Add(Rotulo("Mover um pouquinho"));
        var nudge = new UniformGrid { Columns = 4, HorizontalAlignment = HorizontalAlignment.Left, Width = 216 };
        // Each arrow moves 12 print points. At 300 points per inch, that is 0.04 in, about 1 mm.
        foreach (var (rotulo, dx, dy, dica) in new[] { ("←", -12, 0, "Para a esquerda"), ("↑", 0, -12, "Para cima"), ("↓", 0, 12, "Para baixo"), ("→", 12, 0, "Para a direita") })
        {
            var botao = new Button
            {
                Content = rotulo, FontSize = 18, Height = 44,
                Margin = new Thickness(0, 2, 10, 2), Padding = new Thickness(0),
                ToolTip = dica,
            };
            botao.Click += (_, _) =>
            {
                // Registrar captures the project before the move, so each click becomes its own
                // undo step instead of going through Preparar.
                Registrar();
                e.X += dx; e.Y += dy;
                Desenhar();
                // Refreshes the Esquerda/Topo fields, and the QR warnings when present, without
                // rebuilding the panel.
                AtualizarMedidas();
                Agendar();
            };
            nudge.Children.Add(botao);
        }
        _propriedades.Children.Add(nudge);

        _propriedades.Children.Add(Rotulo("Medidas exatas"));
        _propriedades.Children.Add(Dica("Medidas da impressão: 300 pontos = 1 polegada (2,54 cm)."));
        var numeros = new UniformGrid { Columns = 2 };
        // Every number handler ends with AtualizarMedidas. Editing one field therefore rewrites
        // all four fields and reruns the QR warnings for the new size.
        numeros.Children.Add(Numero("Esquerda", e.X, v => { e.X = v; Desenhar(); AtualizarMedidas(); Agendar(); }));
        numeros.Children.Add(Numero("Topo", e.Y, v => { e.Y = v; Desenhar(); AtualizarMedidas(); Agendar(); }));
        numeros.Children.Add(Numero("Largura", e.Largura, v => { e.Largura = v; Desenhar(); AtualizarMedidas(); Agendar(); }));
        numeros.Children.Add(Numero("Altura", e.Altura, v => { e.Altura = v; Desenhar(); AtualizarMedidas(); Agendar(); }));
        _propriedades.Children.Add(numeros);
        // Centers horizontally only, and Y is left unchanged. For example, a 1800-wide sheet and a
        // 600-wide piece give X = (1800 - 600) / 2 = 600. A piece wider than the sheet gets a
        // negative X.
        _propriedades.Children.Add(BotaoLargo("Centralizar na largura", () => { Registrar(); e.X = (_projeto.Tamanho.Largura - e.Largura) / 2; Desenhar(); AtualizarMedidas(); Agendar(); }));
    }

    /// <summary>Atualiza só os campos de posição e tamanho, sem reconstruir o painel (reconstruir
    /// derrubaria o texto que está sendo digitado e fecharia as listas abertas).</summary>
    private void AtualizarMedidas()
    {
        var e = _selecionado;
        // Falls back to a full rebuild when nothing is selected, when the panel was built for a
        // different object (compared by reference, not by value), or when no measurement setters
        // are registered.
        if (e is null || !ReferenceEquals(_painelDe, e) || _medidas.Count == 0) { MontarPropriedades(); return; }
        EscreverMedidas(e);
    }

    private void EscreverMedidas(ElementoLayout e)
    {
        // Only names that exist as keys in _medidas are written, and TryGetValue skips any that
        // are missing. Each stored setter receives the piece's current value.
        foreach (var (nome, valor) in new (string, double)[]
            { ("Esquerda", e.X), ("Topo", e.Y), ("Largura", e.Largura), ("Altura", e.Altura) })
            if (_medidas.TryGetValue(nome, out var definir)) definir(valor);
        // The null-conditional call does nothing until a QR panel has assigned _atualizarAvisosQr.
        _atualizarAvisosQr?.Invoke();
    }

    /// <summary>Destino do QR, fonte do texto, cores e o que aparece quando não há link.</summary>
    private void MontarPropriedadesQr(ElementoLayout e)
    {
        // Builds the destination choice, the print warnings, the caption text, the colours and the
        // no-link fallback, all appended to _propriedades in that order.
        _propriedades.Children.Add(Rotulo("Para onde o QR leva"));
        var destinos = new UniformGrid { Columns = 2 };
        foreach (var (rotulo, valor) in new (string, DestinoQr)[] {
            ("Foto desta sessão", DestinoQr.FotoDaSessao), ("Galeria do evento", DestinoQr.GaleriaDoEvento) })
        {
            var botao = new Button
            {
                Content = new TextBlock { Text = rotulo, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, FontSize = 13 },
                Margin = new Thickness(0, 2, 4, 2), Padding = new Thickness(2, 6, 2, 6),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderBrush = e.Destino == valor ? Turquesa : new SolidColorBrush(Color.FromRgb(215, 219, 239)),
                BorderThickness = new Thickness(e.Destino == valor ? 2 : 1),
            };
            // As with alignment, the panel is rebuilt after the change. This moves the highlight
            // and also swaps the hint text chosen below from e.Destino.
            botao.Click += (_, _) => { Preparar(); e.Destino = valor; Desenhar(); Agendar(); MontarPropriedades(); };
            destinos.Children.Add(botao);
        }
        _propriedades.Children.Add(destinos);
        _propriedades.Children.Add(Dica(e.Destino == DestinoQr.FotoDaSessao
            ? "Abre a foto desta sessão (o mesmo link do QR da tela final)."
            : "Abre a galeria com todas as fotos do evento."));

        // Avisos do que não vai sair impresso; voltam a ser atualizados quando as medidas ou as cores mudam.
        var naoSai = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Laranja, Margin = new Thickness(2, 2, 0, 6) };
        var pequeno = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Laranja, Margin = new Thickness(2, 2, 0, 6) };
        var contraste = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Laranja, Margin = new Thickness(2, 2, 0, 6),
            Text = "Quadradinhos claros ou fundo escuro: muitos celulares não leem. Use quadradinhos escuros num fundo claro.",
        };
        var medida = Dica("");
        // The warning refresh is stored before it runs, so EscreverMedidas can rerun it whenever
        // position or size changes. It runs once immediately, so the blocks start with current
        // content before they are added.
        _atualizarAvisosQr = AtualizarAvisosDoQr;
        AtualizarAvisosDoQr();
        _propriedades.Children.Add(naoSai);
        _propriedades.Children.Add(pequeno);
        _propriedades.Children.Add(contraste);
        _propriedades.Children.Add(medida);

        _propriedades.Children.Add(Rotulo("Texto embaixo do QR"));
        // The caption uses CaixaDeTexto. Its changes redraw only through DesenharCamada(null) and
        // are grouped into one history step per editing burst.
        _propriedades.Children.Add(CaixaDeTexto(e.Texto, t => e.Texto = t, 56));
        _propriedades.Children.Add(Dica("Ex.: \"Escaneie e baixe a sua foto\". Deixe vazio para não ter texto."));
        _propriedades.Children.Add(Rotulo("Letra"));
        _propriedades.Children.Add(EscolhaFonte(e));
        _propriedades.Children.Add(Deslizante("Tamanho da letra", 10, 200, e.TamanhoFonte, v => { e.TamanhoFonte = v; Desenhar(); Agendar(); }));
        var estilos = new WrapPanel();
        estilos.Children.Add(Marcar("Negrito", e.Negrito, v => { e.Negrito = v; Desenhar(); Agendar(); }));
        estilos.Children.Add(Marcar("Itálico", e.Italico, v => { e.Italico = v; Desenhar(); Agendar(); }));
        _propriedades.Children.Add(estilos);
        _propriedades.Children.Add(Rotulo("Cor da letra"));
        _propriedades.Children.Add(EscolhaCor(e.Cor, v => { e.Cor = v; Desenhar(); Agendar(); }, "qr-letra"));
        _propriedades.Children.Add(Rotulo("Cor dos quadradinhos"));
        _propriedades.Children.Add(EscolhaCor(e.CorQuadradinhos, v => { e.CorQuadradinhos = v; Desenhar(); AtualizarAvisosDoQr(); Agendar(); }, "qr-quadradinhos"));
        _propriedades.Children.Add(Rotulo("Cor do fundo do QR"));
        _propriedades.Children.Add(EscolhaCor(e.CorFundoQr, v => { e.CorFundoQr = v; Desenhar(); AtualizarAvisosDoQr(); Agendar(); }, "qr-fundo"));
        // Writes fixed values for the module colour and the background string without calling
        // Preparar. It then rebuilds the panel so the colour pickers show the new values.
        _propriedades.Children.Add(BotaoLargo("Voltar para preto no branco", () => { e.CorQuadradinhos = "#FF101010"; e.CorFundoQr = ""; Desenhar(); Agendar(); MontarPropriedades(); }));
        // The slider value is truncated to an int, so 4.7 becomes 4. The slider range keeps
        // MargemQr between 2 and 8.
        _propriedades.Children.Add(Deslizante("Margem em volta (em quadradinhos)", 2, 8, e.MargemQr, v => { e.MargemQr = (int)v; Desenhar(); Agendar(); }));
        _propriedades.Children.Add(Dica("A margem fica na cor do fundo do QR. O padrão é 4; com menos de 2, o celular tem dificuldade."));
        _propriedades.Children.Add(Rotulo("Sem link, no lugar do QR"));
        _propriedades.Children.Add(CaixaDeTexto(e.TextoSemLink, t => e.TextoSemLink = t, 44));
        _propriedades.Children.Add(Dica("Quando o QR não pode sair (sem a entrega pela nuvem ou com a galeria desligada), a área fica vazia ou mostra este texto, com a fonte e a cor acima."));

        // Refaz os avisos com o destino, as medidas e as cores de agora.
        void AtualizarAvisosDoQr()
        {
            naoSai.Text = !_entregaNuvem
                ? "A entrega pela nuvem está desligada: este QR não sai na foto impressa."
                : _exemploQr.Link(e.Destino) == null
                    ? "A galeria do evento está desligada: este QR não sai na foto impressa."
                    : "";
            naoSai.Visibility = naoSai.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // O QR é o quadrado do lado menor da caixa; abaixo de 2 cm (236 pontos) muito celular não lê.
            const double ladoMinimo = 236;
            double lado = Math.Min(e.Largura, e.Altura);
            pequeno.Text = lado < ladoMinimo
                ? $"Com {CmDe(lado)} cm, o QR fica pequeno demais: muitos celulares não leem. Use pelo menos {CmDe(ladoMinimo)} cm."
                : "";
            pequeno.Visibility = pequeno.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Sem cor, os quadradinhos saem pretos e o fundo branco.
            bool quadradinhosClaros = !string.IsNullOrWhiteSpace(e.CorQuadradinhos) && Claro(e.CorQuadradinhos);
            contraste.Visibility = quadradinhosClaros || !Claro(e.CorFundoQr) ? Visibility.Visible : Visibility.Collapsed;
            medida.Text = $"O QR sai com {CmDe(lado)} × {CmDe(lado)} cm.";
        }

        static bool Claro(string cor) =>
            Pincel(cor) is SolidColorBrush solido && solido.Color.R * 0.3 + solido.Color.G * 0.59 + solido.Color.B * 0.11 > 127;
    }

    /// <summary>Caixa de texto multilinha que acompanha a digitação sem registrar um passo no histórico a cada tecla.</summary>
    private TextBox CaixaDeTexto(string atual, Action<string> definir, double alturaMinima)
    {
        // The box starts with the current value. Wrapping and AcceptsReturn let Enter add lines,
        // and alturaMinima only sets the starting height.
        var caixa = new TextBox { Text = atual, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = alturaMinima, VerticalContentAlignment = VerticalAlignment.Top };
        // ultimo holds the last text pushed to the model. passo holds the _marcaPasso that was
        // already confirmed, with -1 meaning none yet.
        string ultimo = atual; int passo = -1;
        // Focusing starts an edit with Preparar and resets passo, so the next real change always
        // calls Confirmar.
        caixa.GotKeyboardFocus += (_, _) => { Preparar(); passo = -1; };
        // Events whose text equals ultimo return early, so they cause no Confirmar, model write or
        // redraw. Later keystrokes under the same _marcaPasso skip Confirmar, which keeps a typing
        // burst as a single step.
        caixa.TextChanged += (_, _) => { if (caixa.Text == ultimo) return; if (passo != _marcaPasso) { Confirmar(); passo = _marcaPasso; } ultimo = caixa.Text; definir(caixa.Text); DesenharCamada(null); Agendar(); };
        return caixa;
    }

    // ---------------------------------------------------------------------
    // Componentes da escolha de propriedades

    private static TextBlock Rotulo(string texto) => new()
    {
        Text = texto, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
        Foreground = Indigo, Margin = new Thickness(0, 10, 0, 2),
    };
}
