/*
 * Keeps the event logo on the guest screen placed so that it touches no control of the current
 * panel. It also renders editor previews of each step from a draft config, using sample photos and
 * templates. A preview call first awaits the template previews and compares a snapshot of
 * _geracaoPrevia to drop stale requests. It then saves the screen shown before the first preview,
 * applies the draft, clears leftovers, builds the chosen step, waits for layout, repositions the
 * logo and returns a snapshot. EncerrarPrevia bumps the same counter so previews still in flight
 * return null, and it restores the saved panel and camera layer. Templates with holes are drawn as
 * a background image with one clipped box per hole: the current pose shows the camera image, and
 * the others show taken photos or a numbered placeholder.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Cabine.App.Infra;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using SkiaSharp;

namespace Cabine.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Decides both the position and the visibility of the logo. Any exception hides it, and the
    /// warning is written only the first time, guarded by _avisouFalhaLogo.
    /// </summary>
    private void AtualizarLogoEvento()
    {
        try
        {
            if (!LogoDoEventoAtivo)
            {
                // The null-conditional call covers the case where the timer was never created.
                _timerLogo?.Stop();
                ImgLogoEvento.Visibility = Visibility.Collapsed;
                return;
            }
            // A null list means the panel has no logo rules (or there is no current panel), and
            // the check below then keeps the logo hidden.
            var protegidos = _telaAtual == null ? null : ElementosProtegidos(_telaAtual);
            var logo = RetanguloLogoAtual();
            // A caixa do aviso ao operador não é da folha, mas fica na mesma área do logo.
            if (ReferenceEquals(_telaAtual, PainelInicio) && AvisoOperador.IsVisible && AvisoOperador.ActualHeight > 0)
            {
                // Maps the notice bounds into Tela coordinates, the same space as the logo
                // rectangle, so the two can be compared.
                var caixaAviso = AvisoOperador.TransformToAncestor(Tela).TransformBounds(
                    new Rect(0, 0, AvisoOperador.ActualWidth, AvisoOperador.ActualHeight));
                // Overlapping the notice moves the logo instead of hiding it. For example, a
                // notice bottom at 300 puts the logo top at 324. The notice is also in the
                // PainelInicio protected list, so a moved logo that still touches anything is
                // hidden below.
                if (logo.Sobrepoe(new Caixa(caixaAviso.X, caixaAviso.Y, caixaAviso.Width, caixaAviso.Height), 12))
                    logo = logo with { Y = caixaAviso.Bottom + 24 };
            }
            // A zero width means there is no logo rectangle, so the previous margin is left in
            // place.
            if (logo.Largura > 0)
                ImgLogoEvento.Margin = new Thickness(logo.X, logo.Y, 0, 0);
            // The logo shows only with a protected list, a non-empty rectangle, no visible
            // animation layer, and no protected element touching it.
            var mostrar = protegidos != null && logo.Largura > 0
                && CamadaAnimacao.Visibility != Visibility.Visible
                && !protegidos.Any(e => Encosta(logo, e));
            ImgLogoEvento.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ImgLogoEvento.Visibility = Visibility.Collapsed;
            if (!_avisouFalhaLogo)
            {
                _avisouFalhaLogo = true;
                Log.Aviso("Não foi possível conferir o lugar do logo; ele fica escondido nesta tela.", ex);
            }
        }
    }

    /// <summary>Lista de formas que o logo nunca encosta.</summary>
    private IEnumerable<FrameworkElement>? ElementosProtegidos(UIElement painel)
    {
        // The live-view frame and the live template box are protected only on the panels that show
        // the camera.
        FrameworkElement[] comuns = [MolduraLiveView, CaixaArteAoVivo];
        // Panels are matched by reference. Any panel not listed falls through to null, which keeps
        // the logo hidden there.
        if (ReferenceEquals(painel, PainelInicio))
            return [.. comuns, BlocoTocar, AvisoOperador, CartaoContador, PainelSemPapel,
                    DicaGaleria, DicaConfiguracoes, BotaoGaleria, BotaoConfiguracoes, BotaoContador];
        if (ReferenceEquals(painel, PainelEscolha))
            return [TxtEscolha, TxtToqueModelo, ListaModelos, BtnCancelarEscolha];
        if (ReferenceEquals(painel, PainelTermo))
            return [TxtTermoTitulo, CaixaTermo, BtnTermoAceito, BtnTermoNaoAceito];
        if (ReferenceEquals(painel, PainelCadastro))
            return [CaixaCadastro];
        if (ReferenceEquals(painel, PainelCaptura))
            return [.. comuns, EtiquetaFoto, BlocoContagem, ContagemLateral, TxtSorriaFundo,
                    ImgSorria, MiniaturasCaptura, VideoContagem, BtnCancelarCaptura];
        if (ReferenceEquals(painel, PainelRevisao))
            return [MolduraRevisao, BotoesRevisao];
        // For these two panels every direct child is protected, so whatever they hold at the
        // moment counts.
        if (ReferenceEquals(painel, PainelProcessando) || ReferenceEquals(painel, PainelMensagem))
            return ((Panel)painel).Children.OfType<FrameworkElement>().ToList();
        if (ReferenceEquals(painel, PainelFinal))
        {
            // Com a tela de várias cópias aberta, o logo não aparece.
            if (PainelCopias.Visibility == Visibility.Visible)
                return null;
            // Adds the StackPanels directly inside the large QR panel. Hidden ones are ignored
            // later by Encosta.
            return [MolduraFolha, ControlesFinal, TxtStatusImpressao, BtnFecharQr,
                    .. PainelQrGrande.Children.OfType<StackPanel>()];
        }
        return null;
    }

    /// <summary>Se o logo toca esse lugar da tela (com uma folga para não chegar colado).</summary>
    private bool Encosta(Caixa logo, FrameworkElement elemento)
    {
        // Collapsed or zero-size elements never block the logo, so listing controls that are not
        // shown costs nothing.
        if (!elemento.IsVisible || elemento.ActualWidth <= 0 || elemento.ActualHeight <= 0)
            return false;
        // Requires the element to be inside Tela. Otherwise TransformToAncestor throws, and
        // AtualizarLogoEvento then hides the logo.
        var caixa = elemento.TransformToAncestor(Tela).TransformBounds(
            new Rect(0, 0, elemento.ActualWidth, elemento.ActualHeight));
        return logo.Sobrepoe(new Caixa(caixa.X, caixa.Y, caixa.Width, caixa.Height), 12);
    }

    /// <summary>Para saber se a tela do convidado está em pé.</summary>
    internal bool TelaDoConvidadoEmPe => TelaEmPe;

    /// <summary>Tamanho da tela do convidado, no desenho.</summary>
    internal (double Largura, double Altura) TamanhoDesenhoTela
        => (Tela.Width, Tela.Height);

    /// <summary>
    /// Mostra a tela do convidado exatamente como ficaria, com o rascunho do editor,
    /// para escolher as configurações vendo a cada mudança. O operador pode abrir e
    /// fechar o quanto quiser; ao fechar, a tela volta ao que era. Devolve o retrato
    /// da tela para mostrar na janela do editor.
    /// </summary>
    internal async Task<BitmapSource?> MostrarPreviaAsync(TelaPrevia tela, ConfigEvento rascunho, bool emPe, int larguraImagem)
    {
        // Returns null without touching the screen while a guest session runs or when no event is
        // loaded.
        if (_sessaoEmAndamento || Evento is not { } evento) return null;

        // EncerrarPrevia increments this counter, so a mismatch after any await means the preview
        // was closed or superseded meanwhile.
        var geracao = _geracaoPrevia;

        // Uses the first active template, falling back to the first template of any kind. The
        // choice list holds the active templates, or that fallback alone when none is active.
        var arte = evento.ArtesAtivas.FirstOrDefault() ?? evento.Artes.FirstOrDefault();
        var artes = evento.ArtesAtivas.ToList();
        if (artes.Count == 0 && arte != null) artes.Add(arte);
        BitmapSource? previaArte = null;
        if (tela == TelaPrevia.EscolhaModelo)
        {
            // Awaited one at a time before the choice screen is built; the returned images are not
            // kept here.
            foreach (var a in artes)
                await PreviaAsync(evento, a);
        }
        else if (arte != null && tela is TelaPrevia.Enfeitar or TelaPrevia.Final or TelaPrevia.QrCode)
        {
            previaArte = await PreviaAsync(evento, arte);
        }
        // Rechecked after the awaits, because the editor may have closed, a session may have
        // started, or the event may have changed.
        if (geracao != _geracaoPrevia || _sessaoEmAndamento || !ReferenceEquals(evento, Evento))
            return null; // sessão começou ou a troca ficou para trás
        // Só a primeira prévia guarda a tela de antes, para onde o fechamento volta.
        if (!_previaAtiva)
        {
            _telaAntesPrevia = _telaAtual;
            _liveViewAntesPrevia = CamadaLiveView.Visibility;
            _previaAtiva = true;
            PararAnimacao();
            Log.Info("Prévia do editor das telas aberta.");
        }
        // _previaEmPe is null after a close, so the first preview always resizes the screen,
        // whatever orientation it asks for.
        if (_previaEmPe != emPe)
        {
            _previaEmPe = emPe;
            AjustarTamanhoTela();
        }
        // The draft is applied before LimparPrevia resets what the previous step left, so each
        // step starts from the same base.
        AplicarEvento(rascunho);
        LimparPrevia();
        // layout is null when the event has no template, and the steps below then use their
        // fallbacks.
        var layout = arte?.CalcularLayout();
        switch (tela)
        {
            case TelaPrevia.Inicio:
                if (rascunho.LiveViewNaTelaInicial)
                    MostrarFotoExemploNoLiveView(rascunho, Tela.Width / Tela.Height);
                BlocoTocar.Visibility = Visibility.Visible;
                ImgFundoInicio.Visibility = Visibility.Visible;
                MostrarSomente(PainelInicio);
                break;
            case TelaPrevia.Termo:
                PrepararTermo(rascunho);
                MostrarSomente(PainelTermo);
                break;
            case TelaPrevia.Cadastro:
                MontarCadastroExemplo(rascunho);
                MostrarSomente(PainelCadastro);
                break;
            case TelaPrevia.EscolhaModelo:
                // This await can outlast a close, so the generation and the preview state are
                // checked again before any panel is shown.
                await MontarEscolhaModelosAsync(evento, artes, _ => { });
                // Se o operador fechou o editor enquanto isso, a tela do convidado
                // continua valendo e não pode virar uma tela de verdade escondida.
                if (geracao != _geracaoPrevia || !_previaAtiva || _sessaoEmAndamento) return null;
                MostrarSomente(PainelEscolha);
                break;
            case TelaPrevia.Contagem:
            case TelaPrevia.Sorria:
                MontarContagemExemplo(evento, arte!, layout, rascunho, tela == TelaPrevia.Sorria);
                MostrarSomente(PainelCaptura);
                break;
            case TelaPrevia.Revisao:
                ImgRevisao.Source = FotoExemplo(rascunho.TipoExemplo);
                AplicarTransformacoes(ImgRevisao, rascunho.EspelharFoto);
                // Clearing the animation is needed because a running animation overrides the local
                // value; the bar then stays at the fixed 0.6.
                EscalaBarraRevisao.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                EscalaBarraRevisao.ScaleX = 0.6;
                AjustarMolduraLiveView(layout?.ProporcaoFoto() ?? 1.5);
                BtnRepetir.Visibility = rascunho.MostrarBotaoRepetir ? Visibility.Visible : Visibility.Collapsed;
                MostrarSomente(PainelRevisao);
                break;
            case TelaPrevia.Processando:
                TxtPreparando.Text = rascunho.Textos.Preparando;
                MostrarSomente(PainelProcessando);
                break;
            case TelaPrevia.Enfeitar:
                PrepararTelaEnfeites(previaArte, rascunho);
                MostrarSomente(PainelEnfeitar);
                break;
            case TelaPrevia.Final:
            case TelaPrevia.QrCode:
                MontarTelaFinalExemplo(previaArte, rascunho, tela == TelaPrevia.QrCode);
                MostrarSomente(PainelFinal);
                break;
            case TelaPrevia.Email:
                MontarEmailExemplo(rascunho);
                MostrarSomente(PainelCadastro);
                break;
            case TelaPrevia.Aviso:
                TxtMensagem.Text = rascunho.Textos.CameraIndisponivel;
                MostrarSomente(PainelMensagem);
                break;
        }
        // Awaiting an empty call at Loaded priority lets pending layout and rendering run, so the
        // capture shows the built step.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        // A close during that wait discards the result.
        if (geracao != _geracaoPrevia) return null;
        // Forces layout so the element bounds read by the logo check are current.
        Raiz.UpdateLayout();
        AtualizarLogoEvento();
        return CapturarTelaConvidado(larguraImagem);
    }

    /// <summary>Fecha a prévia do editor e volta a tela do convidado ao que era.</summary>
    internal void EncerrarPrevia()
    {
        // Incremented even when no preview is active, so a preview still awaiting its template
        // images returns null instead of opening.
        _geracaoPrevia++; // prévia pedida há pouco que ainda não terminou
        if (!_previaAtiva) return;
        _previaAtiva = false;
        try
        {
            LimparPrevia();
            ImgRevisao.Source = null;
            ImgFolha.Source = null;
            ImgQr.Source = null;
            ImgEnfeiteBase.Source = null;
            CanvasEnfeites.Children.Clear();
            ListaModelos.Items.Clear();
            ImgLiveView.Source = null;
            TxtStatusImpressao.Visibility = Visibility.Collapsed;
            // Clearing the orientation before resizing means the next preview resizes again.
            _previaEmPe = null;
            AjustarTamanhoTela();
            AplicarEvento(null);
            // A camada da câmera volta a aparecer só se a visita de antes estava nela.
            CamadaLiveView.Visibility = _liveViewAntesPrevia;
            // Falls back to PainelInicio when no earlier screen was recorded.
            MostrarSomente(_telaAntesPrevia ?? PainelInicio);
            AtualizarIndicadores();
            Log.Info("Prévia do editor das telas fechada; tela do convidado como antes.");
        }
        catch (Exception ex)
        {
            // On failure it falls back to MostrarInicio. A second failure is only logged, so
            // closing never throws.
            Log.Erro("Falha ao fechar a prévia do editor das telas; voltando à tela inicial.", ex);
            try { MostrarInicio(); }
            catch (Exception ex2) { Log.Erro("Falha ao voltar à tela inicial depois da prévia.", ex2); }
        }
    }

    /// <summary>Desfaz o que a última prévia deixou na tela.</summary>
    private void LimparPrevia()
    {
        // Clearing these makes ArteAoVivoAtiva false until a step prepares the live template
        // again.
        _arteAoVivo = null;
        _fotosDaSessao = null;
        UsarArteAoVivo(false);
        EsconderSorria();
        // Undoes step-specific changes: Sorria collapses the countdown block, and QrCode shows the
        // large QR and hides the sheet frame. The camera layer is switched off so only steps that
        // call MostrarFotoExemploNoLiveView show it.
        BlocoContagem.Visibility = Visibility.Visible;
        PainelCopias.Visibility = Visibility.Collapsed;
        PainelQrGrande.Visibility = Visibility.Collapsed;
        MolduraFolha.Visibility = Visibility.Visible;
        CamadaAnimacao.Visibility = Visibility.Collapsed;
        CamadaLiveView.Visibility = Visibility.Collapsed;
    }

    /// <summary>Monta a tela de contagem de exemplo (e, com <paramref name="sorria"/>, a frase por cima).</summary>
    private void MontarContagemExemplo(Evento evento, ArteEvento arte, Core.Layout.LayoutFolha? layout, ConfigEvento config, bool sorria)
    {
        // At least one photo, and three when there is no layout; for example, FotosPorSessao of 0
        // gives 1.
        var n = Math.Max(1, layout?.FotosPorSessao ?? 3);
        PrepararTelaCaptura(evento, config, n);
        MostrarFotoExemploNoLiveView(config, layout?.ProporcaoFoto() ?? 1.5);
        // The "photo 1 of n" text appears only when n is above 1; with a single photo it is empty.
        TxtFotoDeTotal.Text = n > 1 ? config.Textos.FotoDeTotalFormatado(1, n) : "";
        EtiquetaFoto.Visibility = Visibility.Visible;
        // A jagged array of n null slots, so every hole other than the current pose shows its
        // numbered placeholder.
        var exemplo = new byte[n][];
        AtualizarMiniaturas(config, exemplo, n);
        BtnCancelarCaptura.Visibility = config.OcultarBotaoCancelar ? Visibility.Collapsed : Visibility.Visible;
        if (config.LiveViewNaArte && arte != null)
        {
            // PrepararArteAoVivo sets the live template only when it has holes and its image
            // loads. Otherwise MostrarPoseNaArte falls back to the simple frame.
            PrepararArteAoVivo(evento, arte, config, exemplo);
            MostrarPoseNaArte(1, config);
        }
        // The countdown digit is capped at 3: a 10-second pose shows 3, and a 2-second pose shows
        // 2.
        TxtContagem.Text = Math.Min(3, config.SegundosDaPose(1)).ToString();
        AtualizarAnel(0.6);
        if (sorria)
        {
            BlocoContagem.Visibility = Visibility.Collapsed;
            // The smile step prefers an image when one is set, and shows the text otherwise.
            var mostrarImagem = ImgSorria.Source != null;
            ImgSorria.Visibility = mostrarImagem ? Visibility.Visible : Visibility.Collapsed;
            TxtSorria.Visibility = mostrarImagem ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>Traz a foto de exemplo que as telas de câmera e revisão usam.</summary>
    private void MostrarFotoExemploNoLiveView(ConfigEvento config, double proporcao)
    {
        // FotoExemplo caches per rotation and type, so repeated previews reuse the same bitmap.
        ImgLiveView.Source = FotoExemplo(config.TipoExemplo);
        AplicarTransformacoes(ImgLiveView, config.EspelharTela);
        AjustarMolduraLiveView(proporcao);
        CamadaLiveView.Visibility = Visibility.Visible;
    }

    /// <summary>Prepara a tela final de exemplo (e, com <paramref name="qr"/>, o QR code).</summary>
    private void MontarTelaFinalExemplo(BitmapSource? previaArte, ConfigEvento config, bool qr)
    {
        ImgFolha.Source = previaArte;
        // The emoji button shows only when emojis are enabled and at least one emoji is separated
        // from the configured string.
        BtnEmojis.Visibility = config.EnfeitarComEmojis && Core.Layout.Emojis.Separar(config.Emojis).Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BtnImprimir.Visibility = config.BotaoImprimirLigado ? Visibility.Visible : Visibility.Collapsed;
        BtnQrCode.Visibility = config.QrLigado ? Visibility.Visible : Visibility.Collapsed;
        BtnEmail.Visibility = PodeMandarEmail(config, 0)
            ? Visibility.Visible : Visibility.Collapsed;
        BtnEmail.Content = config.Textos.EmailBotao;
        BlocoSemInternet.Visibility = Visibility.Collapsed;
        BlocoQrLocal.Visibility = Visibility.Collapsed;
        TxtStatusImpressao.Text = config.Textos.Imprimindo;
        TxtStatusImpressao.Visibility = config.UsaImpressao ? Visibility.Visible : Visibility.Collapsed;
        BarraTempoFinal.Visibility = config.SegundosTelaFinal > 0 ? Visibility.Visible : Visibility.Collapsed;
        // As on the review step, the animation is cleared so the fixed 0.7 holds.
        EscalaTempoFinal.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        EscalaTempoFinal.ScaleX = 0.7;
        OrganizarTelaFinal();
        if (qr)
        {
            // The QR image is built from a fixed sample text.
            ImgQr.Source = Decodificador.Abrir(Cabine.Core.Compartilhar.GeradorQr.Png("IxtaLia: exemplo de QR code", 20), 0);
            PrepararWifi();
            PainelQrGrande.Visibility = Visibility.Visible;
            // The large QR replaces the sheet frame; LimparPrevia reverses this on the next
            // preview.
            MolduraFolha.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Foto de mentira para as telas de câmera; mostra como vai ficar a foto tirada.</summary>
    private BitmapSource FotoExemplo(Core.Layout.TipoExemplo tipo)
    {
        // Normalises any rotation into the range 0 to 359, so -90 becomes 270 and 450 becomes 90.
        // Anything that is not a right angle becomes 0.
        var rotacao = ((Config.RotacaoCamera % 360) + 360) % 360;
        if (rotacao is not (90 or 180 or 270)) rotacao = 0;
        // The cache is reused only when both the rotation and the sample type match.
        if (_fotoExemplo is ({ } rot, var t, var img) && rot == rotacao && t == tipo) return img;
        BitmapSource? bmp = null;
        try
        {
            // Generated at 1500x1000 for 0 or 180 degrees and at 1000x1500 otherwise, then turned
            // by the complement angle; a rotation of 90 turns it by 270.
            var paisagem = rotacao is 0 or 180;
            using var exemplo = Core.Layout.FotosExemplo.Gerar(tipo, 1,
                largura: paisagem ? 1500 : 1000, altura: paisagem ? 1000 : 1500);
            using var girada = Core.Layout.Imagens.Girar(exemplo, (360 - rotacao) % 360);
            bmp = Decodificador.Abrir(Core.Layout.Imagens.ParaJpeg(girada, 88, 300));
        }
        catch (Exception ex) { Log.Aviso("Não foi possível preparar a foto de exemplo da prévia.", ex); }
        // A failed attempt is cached as well, so the same rotation and type are not retried.
        _fotoExemplo = (rotacao, tipo, bmp);
        return bmp!;
    }

    // ------------------------------------------------------------------
    // Captura = o que o convidado vê (a prévia do editor usa a mesma).
    // ------------------------------------------------------------------
    /// <summary>
    /// Captura a tela do convidado: o fundo da janela (preto se não houver)
    /// e a tela por cima.
    /// </summary>
    internal BitmapSource? CapturarTelaConvidado(int larguraImagem)
    {
        try
        {
            Raiz.UpdateLayout();
            var largura = Tela.Width;
            var altura = Tela.Height;
            // The requested width, at least 100, is divided by Tela's longest side. A 1080x1920
            // screen asked for 480 gets a scale of 0.25 and a 270x480 bitmap, when this is below
            // the upper cap.
            var escala = Math.Min(1.5, Math.Max(100, larguraImagem) / Math.Max(largura, altura));
            // The DPI is multiplied by the scale so that Tela's device-independent units fill the
            // smaller pixel grid. Each side is at least 1 pixel.
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Round(largura * escala)),
                Math.Max(1, (int)Math.Round(altura * escala)), 96d * escala, 96d * escala, PixelFormats.Pbgra32);
            // The window background is drawn first, or black when it has none, so Tela is captured
            // over what the guest actually sees.
            var fundo = new DrawingVisual();
            using (var dc = fundo.RenderOpen())
                dc.DrawRectangle(Raiz.Background ?? Brushes.Black, null, new Rect(0, 0, largura, altura));
            bitmap.Render(fundo);
            bitmap.Render(Tela);
            // Freezing makes the bitmap immutable, so the editor window can use it freely.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) { Log.Aviso("Não foi possível capturar a prévia da tela do convidado.", ex); return null; }
    }

    // ------------------------------------------------------------------
    // Modelos com espaços (tela grande): arte de fundo + buracos.
    // ------------------------------------------------------------------
    /// <summary>Prepara a imagem de fundo e os furos do modelo selecionado.</summary>
    private void PrepararArteAoVivo(Evento evento, ArteEvento arte, ConfigEvento config, byte[]?[] fotos)
    {
        // Keeps the caller's array reference; MostrarPoseNaArte reads the photos from it.
        _fotosDaSessao = fotos;
        _arteAoVivo = null;
        _imagemArteAoVivo = null;
        // Without holes or without a size, nothing is set, so ArteAoVivoAtiva stays false.
        if (arte.Buracos.Count == 0 || arte.LarguraArte <= 0 || arte.AlturaArte <= 0) return;
        try
        {
            _imagemArteAoVivo = Decodificador.AbrirArquivo(_contexto.Repositorio.CaminhoArte(evento, arte));
            // The template is marked live only once its image has decoded.
            if (_imagemArteAoVivo != null) _arteAoVivo = arte;
        }
        catch (Exception ex) { Log.Aviso("Não foi possível preparar a arte ao vivo; usando o quadro simples.", ex); }
    }

    private bool ArteAoVivoAtiva => _arteAoVivo != null && _imagemArteAoVivo != null;

    /// <summary>
    /// Monta as miniaturas dentro dos furos. O furo da vez mostra a câmera ao
    /// vivo; os outros, a foto já tirada.
    /// </summary>
    private void MostrarPoseNaArte(int numero, ConfigEvento config)
    {
        if (!ArteAoVivoAtiva) { UsarArteAoVivo(false); return; }
        try
        {
            var arte = _arteAoVivo!;
            ArteAoVivo.Width = arte.LarguraArte;
            ArteAoVivo.Height = arte.AlturaArte;
            ImgArteAoVivo.Source = _imagemArteAoVivo;
            BuracosAoVivo.Children.Clear();
            _imgPoseAoVivo = null;
            // Gives the pose number for each hole index, so several holes may show the same pose.
            var poses = arte.PosesDosBuracos();
            for (var i = 0; i < arte.Buracos.Count; i++)
            {
                var buraco = arte.Buracos[i];
                var pose = poses[i];
                var caixa = new Border
                {
                    Width = buraco.Largura, Height = buraco.Altura, ClipToBounds = true,
                    Background = new SolidColorBrush(Color.FromRgb(16, 20, 28))
                };
                Canvas.SetLeft(caixa, buraco.X);
                Canvas.SetTop(caixa, buraco.Y);
                var interior = new Grid { RenderTransformOrigin = new Point(0.5, 0.5) };
                var ajuste = arte.Ajuste;
                // The zoom is applied only above 1.001, skipping transforms that would barely
                // change anything.
                if (ajuste.Zoom > 1.001)
                    interior.RenderTransform = new ScaleTransform(ajuste.Zoom, ajuste.Zoom);
                // The hole for the current pose shows the same source as ImgLiveView and is kept
                // in _imgPoseAoVivo.
                if (pose == numero)
                {
                    _imgPoseAoVivo = new Image
                    {
                        Stretch = Stretch.UniformToFill,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Source = ImgLiveView.Source
                    };
                    AplicarTransformacoes(_imgPoseAoVivo, config.EspelharTela);
                    interior.Children.Add(_imgPoseAoVivo);
                }
                else if (_fotosDaSessao != null && pose - 1 < _fotosDaSessao.Length
                         && _fotosDaSessao[pose - 1] is { } jpeg)
                {
                    var img = new Image
                    {
                        Stretch = Stretch.UniformToFill,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Source = Decodificador.Abrir(jpeg, Math.Max(1200, LadoTelaPx / 2))
                    };
                    AplicarTransformacoes(img, config.EspelharFoto);
                    interior.Children.Add(img);
                }
                else
                    // O buraco sem foto mostra o número da pose.
                    interior.Children.Add(new TextBlock
                    {
                        Text = "Foto " + pose, Foreground = Brushes.White, Opacity = 0.35,
                        FontFamily = (FontFamily)FindResource("FonteTitulo"),
                        FontSize = Math.Max(18, Math.Min(buraco.Largura * 0.16, buraco.Altura * 0.2)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    });
                caixa.Child = interior;
                BuracosAoVivo.Children.Add(caixa);
            }
            // Records the pose, sizes the card and switches to the live template. It also hides
            // the thumbnail strip, which the holes replace, and places the countdown in the
            // current hole.
            _poseAoVivo = numero;
            AjustarTamanhoArteAoVivo(arte);
            UsarArteAoVivo(true);
            MiniaturasCaptura.Visibility = Visibility.Collapsed;
            PosicionarContagemNoBuraco(numero);
        }
        catch (Exception ex)
        {
            // Clearing _arteAoVivo makes later calls fall back to the simple frame instead of
            // retrying.
            Log.Aviso("Falha ao montar a arte ao vivo; usando o quadro simples.", ex);
            _arteAoVivo = null;
            UsarArteAoVivo(false);
        }
    }

    /// <summary>
    /// Dá o tamanho do cartão. A mesma regra serve à contagem e à pose de
    /// exemplo do editor, para as duas ficarem iguais.
    /// </summary>
    private void AjustarTamanhoArteAoVivo(ArteEvento arte)
    {
        // Reserves at least 86 for the photo label, plus 52 more. A 100-high label gives 152,
        // which is taken from both the top and the bottom, so a 1920-high screen leaves at most
        // 1586.
        var reservado = Math.Max(86, EtiquetaFoto.ActualHeight);
        var altura = 36 + reservado + 16;
        // The cast to double keeps the width-to-height ratio from being cut by integer division.
        var (w, h) = EncaixarLongeDoCancelar(
            (double)arte.LarguraArte / arte.AlturaArte,
            Math.Max(1, Tela.Width - 120 - 30),
            Math.Max(1, Tela.Height - altura * 2 - 30), 30);
        CaixaArteAoVivo.Width = w;
        CaixaArteAoVivo.Height = h;
    }
}
