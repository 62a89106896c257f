/*
 * Handles the layout canvas's pointer gestures and the overlay drawn over the selection. A press
 * either grabs a resize corner of the selected element or picks a target among the elements under
 * the point, and then Iniciar takes a snapshot of the box. Each move recomputes position or size
 * from that snapshot, snapping to lines and other elements and keeping the element partly on the
 * page. Release or a lost button goes through Encerrar, which may cycle the selection to the next
 * element under the point. The handlers share the drag state fields, so they expect the order
 * press, moves, release.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Cabine.Core.Layout;

namespace Cabine.App.Operador;

public sealed partial class JanelaEditorLayout : Window
{
    // ------------------------------------------------------------------
    // Desenho
    // ------------------------------------------------------------------

    /// <summary>
    /// Cotas do elemento selecionado:
    /// <list type="bullet">
    /// <item><description>quem tem o mesmo tipo, largura e altura do que está
    /// selecionado ganha uma moldura rosa e um selo "=", para ver que formam
    /// fila;</description></item>
    /// <item><description>acima do selecionado (ou abaixo, se não couber) sai a
    /// medida dele, centralizada;</description></item>
    /// <item><description>e a tela avisa quando ele ficou centralizado.</description></item>
    /// </list>
    /// Nada disso recebe o mouse.
    /// </summary>
    private void DesenharMedida(ElementoLayout sel, double s)
    {
        // Os elementos são medidos em pixels a 300 dpi.
        string Cm(double px) => (px / 300 * 2.54).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        // Sizes divided by s stay constant on screen at any zoom: with s = 0.5, a 2.5 stroke
        // becomes 5 page units, which is 2.5 screen pixels.
        var (larg, alt) = _projeto.Tamanho;
        var rosa = new SolidColorBrush(Color.FromRgb(0xEC, 0x48, 0x99));

        // equivalentes: mesmo tipo e mesmas dimensões, para mostrar que formam fila
        var iguais = _projeto.Elementos.Where(o => o != sel && o.Tipo == sel.Tipo
            && Math.Abs(o.Largura - sel.Largura) < 1 && Math.Abs(o.Altura - sel.Altura) < 1).ToList();
        // An equivalent must differ from the selection by less than 1 px in both width and height,
        // and the selection itself is never counted.
        foreach (var o in iguais)
        {
            var moldura = new Rectangle { Width = o.Largura, Height = o.Altura,
                Stroke = rosa, StrokeThickness = 2.5 / s, StrokeDashArray = [4, 3],
                IsHitTestVisible = false };
            Canvas.SetLeft(moldura, o.X); Canvas.SetTop(moldura, o.Y);
            _camada.Children.Add(moldura);
            // o selo "=", no canto de cima do equivalente
            var selo = new Border { Background = rosa, Padding = new Thickness(6 / s, 0, 6 / s, 1 / s),
                IsHitTestVisible = false,
                Child = new TextBlock { Text = "=", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 14 / s } };
            // The badge sits at the top edge, 22 screen pixels left of the equivalent's right
            // edge.
            Canvas.SetLeft(selo, o.X + o.Largura - 22 / s); Canvas.SetTop(selo, o.Y);
            _camada.Children.Add(selo);
        }

        // a medida do que está selecionado, centralizada e fora dele
        var stack = new StackPanel { IsHitTestVisible = false };
        // The suffix appears only when at least one equivalent exists, which matches the pink
        // balloon below.
        stack.Children.Add(new TextBlock { Text = $"{Cm(sel.Largura)} × {Cm(sel.Altura)} cm" + (iguais.Count > 0 ? "   = igual" : ""),
            Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 13 / s, HorizontalAlignment = HorizontalAlignment.Center });
        // Left and right margins in page pixels: with page width 1200, X 100 and width 400, this
        // reads "margem 100 / 700 px".
        stack.Children.Add(new TextBlock { Text = $"{Math.Round(sel.Largura)} × {Math.Round(sel.Altura)} px · margem {Math.Round(sel.X)} / {Math.Round(larg - sel.X - sel.Largura)} px",
            Foreground = new SolidColorBrush(Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF)), FontSize = 11 / s, HorizontalAlignment = HorizontalAlignment.Center });
        var balao = new Border { Background = iguais.Count > 0 ? rosa : new SolidColorBrush(Color.FromArgb(0xE0, 0x14, 0x1A, 0x3D)),
            CornerRadius = new CornerRadius(8 / s), Padding = new Thickness(10 / s, 4 / s, 10 / s, 4 / s), IsHitTestVisible = false, Child = stack };
        // Measuring with unlimited space gives DesiredSize before layout, so the balloon can be
        // placed around the selection now.
        balao.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double bw = balao.DesiredSize.Width, bh = balao.DesiredSize.Height;
        // The balloon goes above when it fits with an 8 screen pixel gap. Otherwise it goes below,
        // pulled up so its bottom never passes the page height.
        bool acima = sel.Y - bh - 8 / s >= 0;
        // Centred on the selection but kept on the page. Math.Max(0, …) keeps the upper bound from
        // falling below the lower one when the balloon is wider than the page. Example: X 0, width
        // 100, bw 300 gives -100, which clamps to 0.
        Canvas.SetLeft(balao, Math.Clamp(sel.X + sel.Largura / 2 - bw / 2, 0, Math.Max(0, larg - bw)));
        Canvas.SetTop(balao, acima ? sel.Y - bh - 8 / s : Math.Min(alt - bh, sel.Y + sel.Altura + 8 / s));
        _camada.Children.Add(balao);

        // a tela avisa quando o que está mexendo ficou no meio dela
        bool centroX = Math.Abs(sel.X + sel.Largura / 2 - larg / 2) < 0.6;
        // The 0.6 tolerance lets a half-pixel centre count: with page width 1201 the centre is
        // 600.5, and an element at X 400 with width 400 has centre 600, which is 0.5 away.
        bool centroY = Math.Abs(sel.Y + sel.Altura / 2 - alt / 2) < 0.6;
        if (centroX || centroY)
        {
            var selo = new Border { Background = new SolidColorBrush(Color.FromRgb(0x7F, 0x5A, 0xD9)),
                CornerRadius = new CornerRadius(10 / s), Padding = new Thickness(10 / s, 3 / s, 10 / s, 3 / s), IsHitTestVisible = false,
                Child = new TextBlock { Text = centroX && centroY ? "Centralizado" : centroX ? "Centralizado na largura" : "Centralizado na altura",
                    Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 12 / s } };
            selo.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The badge is centred across the page width, 6 screen pixels below the top.
            Canvas.SetLeft(selo, (larg - selo.DesiredSize.Width) / 2); Canvas.SetTop(selo, 6 / s);
            _camada.Children.Add(selo);
        }
    }

    /// <summary>Graus do giro do elemento; foto e código não giram. Os pontos
    /// de pegar e a conferência de clique usam isso.</summary>
    private static double Giro(ElementoLayout e) =>
        e.Tipo is TipoElemento.Foto or TipoElemento.Qr ? 0 : e.Rotacao;

    /// <summary>Gira o ponto <paramref name="graus"/> graus em volta da origem.</summary>
    private static (double x, double y) Girar(double x, double y, double graus)
    {
        // Zero degrees returns the point unchanged, avoiding floating error from cos and sin.
        if (graus == 0) return (x, y);
        // A standard rotation matrix. With WPF's downward y axis, positive degrees turn clockwise
        // on screen.
        double a = graus * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
        return (x * c - y * s, x * s + y * c);
    }

    /// <summary>Os cantos do elemento já girados, do esquerdo de cima ao de baixo.</summary>
    private static IEnumerable<(double x, double y)> Cantos(ElementoLayout e)
    {
        // Corners are rotated around the element's centre, not its top-left, using the angle from
        // Giro.
        double g = Giro(e), cx = e.X + e.Largura / 2, cy = e.Y + e.Altura / 2;
        double mx = e.Largura / 2, my = e.Altura / 2;
        // The order top-left, top-right, bottom-right, bottom-left gives the indices 0 to 3 that
        // _canto and the resize code rely on.
        foreach (var (a, b) in new[] { (-mx, -my), (mx, -my), (mx, my), (-mx, my) })
        {
            var (dx, dy) = Girar(a, b, g);
            yield return (cx + dx, cy + dy);
        }
    }

    /// <summary>Se o ponto cai dentro do retângulo girado do elemento.</summary>
    private static bool Contem(ElementoLayout e, Point p)
    {
        double cx = e.X + e.Largura / 2, cy = e.Y + e.Altura / 2;
        // The point is turned back by the element's angle into its upright frame, where an
        // axis-aligned test suffices. Points on the edges count as inside.
        var (x, y) = Girar(p.X - cx, p.Y - cy, -Giro(e));
        return Math.Abs(x) <= e.Largura / 2 && Math.Abs(y) <= e.Altura / 2;
    }

    /// <summary>
    /// Imagem que cobre a tela inteira: a arte de fundo do cliente
    /// (moldura/fundo).
    /// </summary>
    private bool EArteDeFundo(ElementoLayout e)
    {
        var (larg, alt) = _projeto.Tamanho;
        // Background art is an image within 1 px of the top-left corner and at most 2 px short of
        // the page in each dimension.
        return e.Tipo == TipoElemento.Imagem
            && e.X <= 1 && e.Y <= 1
            && e.Largura >= larg - 2 && e.Altura >= alt - 2;
    }

    /// <summary>Existe uma arte de fundo do cliente por cima da primeira foto?
    /// Nesse caso as fotos ficam atrás dela.</summary>
    private bool TemArteDoCliente()
    {
        // FindIndex gives -1 with no photos, and then any background art counts. Otherwise only
        // art at a higher index than the first photo, which is drawn above it, counts.
        int primeiraFoto = _projeto.Elementos.FindIndex(el => el.Tipo == TipoElemento.Foto);
        return _projeto.Elementos
            .Select((el, i) => (el, i))
            .Any(x => EArteDeFundo(x.el) && (primeiraFoto < 0 || x.i > primeiraFoto));
    }

    /// <summary>
    /// Elementos que ocupam o ponto, do topo ao fundo, incluindo a arte de
    /// fundo.
    /// </summary>
    private List<ElementoLayout> Candidatos(Point p) =>
        _projeto.Elementos.Where(el => Contem(el, p)).Reverse().ToList();

    /// <summary>
    /// The current selection is kept while it was reached by cycling and is still under the point,
    /// so a new press does not reset the cycle. Otherwise the topmost element that is not
    /// background art wins, or the background art if nothing else is there.
    /// </summary>
    private ElementoLayout? EscolherAlvo(List<ElementoLayout> candidatos)
    {
        if (candidatos.Count == 0) return null;
        var atual = _selecionado;
        if (atual != null && atual == _escolhidoPorCiclo && candidatos.Contains(atual)) return atual;
        return candidatos.FirstOrDefault(c => !EArteDeFundo(c)) ?? candidatos[0];
    }

    /// <summary>
    /// O canto de pegar mais próximo do ponto, se estiver na zona de pegar
    /// (medida em pixels da tela). O toque tem zona maior. Se o elemento é
    /// pequeno demais para três zonas de pegar e o ponto cai dentro dele, a
    /// zona encolhe, para que o arraste por dentro mova em vez de redimensionar.
    /// </summary>
    private static int? CantoNoPonto(ElementoLayout sel, Point p, double s, bool toque)
    {
        // Grab zones are in screen pixels and become page units through division by s.
        const double zona = 22.0;
        const double zonaToque = 32.0;
        double limite = toque ? zonaToque : zona;
        double limiteTela = limite / s;
        // Example: mouse at s = 0.5 gives a zone of 44 page units. A 100×100 element is 50 screen
        // pixels, below 66, so a press inside it shrinks the zone to 16 page units (8 screen
        // pixels).
        if (Contem(sel, p) && Math.Min(sel.Largura, sel.Altura) * s < 3 * limite)
            limiteTela = 8.0 / s;

        int? melhor = null;
        double melhorD = double.MaxValue;
        int i = 0;
        foreach (var (cx, cy) in Cantos(sel))
        {
            double d = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
            // The strict comparison keeps the earliest corner on ties, so only the nearest corner
            // within the zone is returned.
            if (d <= limiteTela && d < melhorD) { melhor = i; melhorD = d; }
            i++;
        }
        return melhor;
    }

    private void AoApertar(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(_camada);
        double s = EscalaTela;
        // Keyboard focus goes to the canvas on every press, so key handling follows the canvas.
        Keyboard.Focus(_camada);

        // State from an earlier press is cleared first, so Encerrar never cycles with a stale
        // candidate list.
        _candidatosToque = null;
        _tocouNoSelecionado = false;

        // Primeiro os cantos do selecionado: pegar um deles redimensiona.
        if (_selecionado is { } sel)
        {
            // A non-null StylusDevice marks pen or touch input, which gets the larger zone.
            var perto = CantoNoPonto(sel, p, s, e.StylusDevice != null);
            // The early return makes a corner hit win over whatever element lies under the point.
            if (perto is { } canto) { Iniciar(Acao.Redimensionar, p, canto); return; }
        }

        // Tocar de novo no selecionado, sem arrastar, cicla entre quem está ali.
        var candidatos = Candidatos(p);
        var alvo = EscolherAlvo(candidatos);
        // Both values are stored for Encerrar, which decides on release whether the tap cycles.
        _candidatosToque = candidatos;
        _tocouNoSelecionado = alvo != null && alvo == _selecionado;

        // The properties panel is rebuilt only when the target changes. A null target clears the
        // selection.
        if (alvo != _selecionado)
        {
            _selecionado = alvo;
            MontarPropriedades();
        }
        // With no target nothing is grabbed, so later moves do nothing.
        if (alvo != null) Iniciar(Acao.Mover, p, 0);
        DesenharCamada(null);
    }

    /// <summary>
    /// Iniciar requires a selected element. Every later move is measured from _inicio against the
    /// _original snapshot, so rounding does not pile up between moves.
    /// </summary>
    private void Iniciar(Acao acao, Point p, int canto)
    {
        _acao = acao;
        _canto = canto;
        _inicio = p;
        _original = new Rect(_selecionado!.X, _selecionado.Y, _selecionado.Largura, _selecionado.Altura);
        _registrouArraste = false;
        // Capturing the mouse keeps move and release events coming when the pointer leaves the
        // canvas.
        _camada.CaptureMouse();
    }

    private void AoMover(object sender, MouseEventArgs e)
    {
        // A drag whose button is no longer down is ended here without cycling, in case the release
        // event was never received.
        if (_acao != Acao.Nenhuma && e.LeftButton != MouseButtonState.Pressed)
        {
            Encerrar();
            return;
        }
        if (_acao == Acao.Nenhuma || _selecionado is not { } el) return;

        var p = e.GetPosition(_camada);
        double dx = p.X - _inicio.X, dy = p.Y - _inicio.Y;

        // Registrar runs once per drag, and only after the pointer passes the threshold, before
        // the first change. A still tap never reaches it.
        if (_registrouArraste == false)
        {
            // Um toque de caneta pode tremer bem mais do que o mouse: o limiar
            // neste caso é maior, para um toque de erro não virar um arraste.
            double limiar = e.StylusDevice != null ? 10 : Math.Max(4, SystemParameters.MinimumHorizontalDragDistance);
            // The threshold is in screen pixels: at s = 0.5, 4 becomes 8 page units. The 0.0001
            // floor avoids dividing by zero.
            double limiarTela = limiar / Math.Max(EscalaTela, 0.0001);
            if (Math.Abs(dx) < limiarTela && Math.Abs(dy) < limiarTela) return;
            Registrar();
            _registrouArraste = true;
        }

        // Ajuda visual: ao passar perto da metade ou de uma borda, gruda e mostra uma linha.
        var guias = new List<(bool vertical, double pos)>();
        if (_acao == Acao.Mover)
        {
            double nx = _original.X + dx, ny = _original.Y + dy;
            // Holding left Alt turns off snapping, but the page limits still apply.
            if (!Keyboard.IsKeyDown(Key.LeftAlt))
            {
                nx = Ima(nx, el.Largura, horizontal: true, guias);
                ny = Ima(ny, el.Altura, horizontal: false, guias);
            }
            (nx, ny) = Limitar(nx, ny, el.Largura, el.Altura);
            // Positions are rounded to whole pixels only after snapping and clamping.
            el.X = Math.Round(nx);
            el.Y = Math.Round(ny);
        }
        else
        {
            // Resizing works in the element's upright frame, with edges measured from the original
            // centre.
            const double cantoMin = 20.0;
            var r = _original;
            double g = Giro(el);
            var (rdx, rdy) = Girar(dx, dy, -g);   // o arrasto no sistema do elemento, ainda em pé
            double esq = -r.Width / 2, dir = r.Width / 2, cima = -r.Height / 2, baixo = r.Height / 2;
            // Corners 0 and 3 move the left edge, others the right; corners 0 and 1 move the top,
            // others the bottom.
            if (_canto is 0 or 3) esq += rdx; else dir += rdx;
            if (_canto is 0 or 1) cima += rdy; else baixo += rdy;
            // Shift trava a proporção; imagem e código sempre a mantêm.
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || el.Tipo is TipoElemento.Imagem or TipoElemento.Qr)
            {
                // A razão fica sempre a da caixa original: a largura segue o
                // arraste e a altura acompanha, em qualquer canto.
                double razao = r.Width / Math.Max(1, r.Height);
                // The height follows the width at the original ratio. Example: a 400×200 box
                // (ratio 2) dragged to width 500 gives 250, and from corner 2 the bottom becomes
                // top plus 250.
                double l = Math.Max(cantoMin, dir - esq) / razao;
                if (_canto is 0 or 1) cima = baixo - l; else baixo = cima + l;
            }
            // Tamanho mínimo de 20 px em cada direção.
            if (_canto is 0 or 3) esq = Math.Min(esq, dir - cantoMin);
            else dir = Math.Max(dir, esq + cantoMin);
            // The clamps act only on the dragged edges, so the opposite corner stays fixed while
            // each side keeps at least 20 px.
            if (_canto is 0 or 1) cima = Math.Min(cima, baixo - cantoMin);
            else baixo = Math.Max(baixo, cima + cantoMin);
            double largura = dir - esq, altura = baixo - cima;
            // Sem giro, os lados colam nos dos outros elementos (Alt desliga).
            bool proporcional = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || el.Tipo is TipoElemento.Imagem or TipoElemento.Qr;
            // Snapping only runs for unrotated elements, whose edges line up with page lines.
            if (g == 0 && !Keyboard.IsKeyDown(Key.LeftAlt))
                (esq, dir, cima, baixo) = ImaAoAumentar(r, esq, dir, cima, baixo, proporcional, guias);
            largura = dir - esq; altura = baixo - cima;
            // The new centre, offset from the old one, is rotated back into page space, which
            // keeps the opposite corner in place on a rotated element.
            var (mdx, mdy) = Girar((esq + dir) / 2, (cima + baixo) / 2, g);   // o meio girado de volta
            double cx = r.X + r.Width / 2 + mdx, cy = r.Y + r.Height / 2 + mdy;
            // Width and height are rounded, and barcodes copy the rounded width into the height.
            el.Largura = Math.Round(largura);
            // o código fica sempre quadrado
            el.Altura = el.Tipo == TipoElemento.Qr ? el.Largura : Math.Round(altura);
            // X and Y come from the centre using the unrounded size.
            el.X = Math.Round(cx - largura / 2); el.Y = Math.Round(cy - altura / 2);
        }
        // Every applied move marks the project changed, redraws with this move's guides and calls
        // Agendar.
        _alterado = true;
        DesenharCamada(guias);
        Agendar();
    }

    /// <summary>
    /// No redimensionar sem giro, o tamanho cola ao de outro elemento do mesmo
    /// tipo, para ficarem iguais em vez de virar um mosaico de medidas
    /// parecidas. Se nenhum tiver medida próxima, o lado arrastado cola às
    /// linhas de alinhamento.
    /// </summary>
    private (double Esq, double Dir, double Cima, double Baixo) ImaAoAumentar(
        Rect r, double esquerda, double direita, double cima, double baixo, bool proporcional,
        List<(bool vertical, double pos)> guias)
    {
        // Ten screen pixels, in page units.
        double tolerancia = 10 / EscalaTela;
        double meioX = r.X + r.Width / 2, meioY = r.Y + r.Height / 2;
        // lado means the left edge is being dragged, and ladoVert means the top edge.
        bool lado = _canto is 0 or 3, ladoVert = _canto is 0 or 1;
        var outros = _projeto.Elementos.Where(o => o != _selecionado && o.Tipo == _selecionado!.Tipo).ToList();
        double largura = direita - esquerda, altura = baixo - cima;
        // In proportional mode a width match also needs the heights within twice the tolerance.
        // Only elements of the same type are compared.
        var igualLargura = outros.FirstOrDefault(o =>
            Math.Abs(o.Largura - largura) < tolerancia && (!proporcional || Math.Abs(o.Altura - altura) < tolerancia * 2));
        // In proportional mode the same element supplies the height, so both sides match together.
        var igualAltura = proporcional ? igualLargura
            : outros.FirstOrDefault(o => Math.Abs(o.Altura - altura) < tolerancia);
        if (igualLargura != null)
        {
            // Only the dragged side moves, so the width equals the matched element's width.
            if (lado) esquerda = direita - igualLargura.Largura; else direita = esquerda + igualLargura.Largura;
        }
        else
        {
            // Edges are offsets from the original centre, so adding meioX gives a page coordinate.
            // Example: meioX 500 and esquerda -200 give 300, and a line at 305 moves esquerda to
            // -195.
            double alvo = meioX + (lado ? esquerda : direita);
            // A size of 0 makes Ima snap just this single edge line.
            double cola = Ima(alvo, 0, horizontal: true, guias);
            if (lado) esquerda += cola - alvo; else direita += cola - alvo;
        }
        if (igualAltura != null)
        {
            if (ladoVert) cima = baixo - igualAltura.Altura; else baixo = cima + igualAltura.Altura;
        }
        else if (!proporcional)
        {
            double alvo = meioY + (ladoVert ? cima : baixo);
            double cola = Ima(alvo, 0, horizontal: false, guias);
            if (ladoVert) cima += cola - alvo; else baixo += cola - alvo;
        }
        else
        {
            // With no height match in proportional mode, the height is recomputed from the
            // possibly snapped width at the original ratio.
            double h = (direita - esquerda) * r.Height / Math.Max(1, r.Width);
            if (ladoVert) cima = baixo - h; else baixo = cima + h;
        }
        return (esquerda, direita, cima, baixo);
    }

    /// <summary>
    /// Cola <paramref name="inicio"/> aos outros elementos, às bordas e ao meio
    /// da cabine: se o início, o meio ou o fim passar a menos de 10 px da tela
    /// de uma dessas linhas, o elemento anda para o alinhamento.
    /// </summary>
    private double Ima(double inicio, double tamanho, bool horizontal, List<(bool vertical, double pos)> guias)
    {
        var (larg, alt) = _projeto.Tamanho;
        int total = horizontal ? larg : alt;
        // The candidate lines are the page edges and centre, then each other element's start,
        // middle and end on the same axis.
        var linhas = new List<double> { 0, total / 2, total };
        foreach (var o in _projeto.Elementos.Where(o => o != _selecionado))
        {
            double ini = horizontal ? o.X : o.Y, compr = horizontal ? o.Largura : o.Altura;
            linhas.Add(ini); linhas.Add(ini + compr / 2); linhas.Add(ini + compr);
        }
        double tolerancia = 10 / EscalaTela;
        double melhorDist = double.MaxValue, deslocar = 0, alvo = 0;
        // The element's start, middle and end are tried against every line, and the single closest
        // match within tolerance wins.
        foreach (var referencia in new[] { 0, tamanho / 2, tamanho })
            foreach (var linha in linhas)
            {
                double dist = Math.Abs(inicio + referencia - linha);
                if (dist < tolerancia && dist < melhorDist) { melhorDist = dist; deslocar = linha - referencia - inicio; alvo = linha; }
            }
        // With no line within tolerance, the value comes back unchanged and no guide is added.
        if (melhorDist == double.MaxValue) return inicio;
        // The guide records the axis and the line's position, for DesenharCamada to draw.
        guias.Add((horizontal, alvo));
        return inicio + deslocar;
    }

    /// <summary>
    /// O lado do elemento pode passar da borda, mas a outra ponta precisa ficar
    /// dentro da cabine. Sem esse limite, um canto virado para dentro sumia e
    /// o clique seguinte não tinha mais o que agarrar.
    /// </summary>
    private (double x, double y) Limitar(double x, double y, double largura, double altura)
    {
        var (larg, alt) = _projeto.Tamanho;
        // At least 20% of each dimension stays on the page: with page width 1200 and element width
        // 500, X is clamped to -400 through 1100.
        return (Math.Clamp(x, -largura * 0.8, larg - largura * 0.2),
            Math.Clamp(y, -altura * 0.8, alt - altura * 0.2));
    }

    private void LimitarPosicao(ElementoLayout e)
    {
        // Sizes below 1 are treated as 1 before clamping.
        var (x, y) = Limitar(e.X, e.Y, Math.Max(1, e.Largura), Math.Max(1, e.Altura));
        e.X = Math.Round(x);
        e.Y = Math.Round(y);
    }

    /// <summary>
    /// Only a real button release asks for cycling. A drag ended from AoMover never cycles.
    /// </summary>
    private void AoSoltar(object sender, MouseButtonEventArgs e) => Encerrar(ciclar: true);

    /// <summary>Termina o arraste. Um toque sem movimento no selecionado, ao
    /// soltar, cicla para o próximo elemento sob o ponto.</summary>
    private void Encerrar(bool ciclar = false)
    {
        // Repeated calls return here, so ending a drag twice does nothing.
        if (_acao == Acao.Nenhuma) return;
        // The action and the moved flag are read before they are reset, because the cycle test
        // needs them.
        var encerrada = _acao;
        bool mexeu = _registrouArraste;
        _acao = Acao.Nenhuma;
        if (_camada.IsMouseCaptured) _camada.ReleaseMouseCapture();
        bool cicloFeito = false;
        // Cycling needs a move action, no movement past the threshold, a press that landed on the
        // selection, and more than one element under the point.
        if (ciclar && encerrada == Acao.Mover && !mexeu && _tocouNoSelecionado &&
            _candidatosToque is { Count: > 1 } candidatos && _selecionado != null)
        {
            int idx = candidatos.IndexOf(_selecionado);
            if (idx >= 0)
            {
                // The index wraps around: with three candidates, the last goes back to the
                // topmost.
                _selecionado = candidatos[(idx + 1) % candidatos.Count];
                // This is remembered so that EscolherAlvo keeps the choice on the next press
                // instead of returning to the top element.
                _escolhidoPorCiclo = _selecionado;
                cicloFeito = true;
            }
        }
        _candidatosToque = null;
        _tocouNoSelecionado = false;
        DesenharCamada(null);
        // Ciclar troca o selecionado, e o painel de propriedades tem que seguir:
        // sem isso o que fosse editado valeria para a peça de baixo.
        if (cicloFeito || _painelDe != _selecionado) MontarPropriedades();
        else AtualizarMedidas();
        // Agendar runs on every ended drag, including a plain tap with no change.
        Agendar();
    }
}
