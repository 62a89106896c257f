/*
 * Lays out the end-of-session screen, animates a border gradient, watches printer paper-out
 * transitions and picks one operator warning. OrganizarTelaFinal sizes the decision buttons from
 * screen orientation and how many are visible, shrinks them together when the stack is too tall,
 * and then places the frame, status text and QR blocks around the panel. AoMudarStatusImpressora
 * keeps the previous paper state and the time paper ran out in shared fields, decides on recovery
 * whether to reset the roll count and save the config, and then calls AtualizarIndicadores.
 * AtualizarIndicadores shows only the highest-priority warning and colors the camera and printer
 * lights.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cabine.App.Camera;
using Cabine.App.Impressao;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;

namespace Cabine.App;

/// <summary>
/// Janela principal da cabine.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Anima a luz do contorno ("luz passando") usada pelos layouts.</summary>
    private void IniciarBrilhoContorno()
    {
        // The pivot (0.5, 0.5) is in relative coordinates, so the gradient turns around the centre
        // of whatever the brush paints.
        var rotacao = new System.Windows.Media.RotateTransform(0, 0.5, 0.5);
        var pincel = new System.Windows.Media.LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0.5),
            EndPoint = new System.Windows.Point(1, 0.5),
            RelativeTransform = rotacao
        };
        // The stops mirror each other around the bright stop at 0.5, with dark ends, so turning
        // the gradient moves a light band around the outline.
        pincel.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(20, 110, 99), 0.0));
        pincel.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(41, 178, 160), 0.32));
        pincel.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(232, 255, 251), 0.50));
        pincel.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(41, 178, 160), 0.68));
        pincel.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(20, 110, 99), 1.0));

        // One full turn every 4 seconds, repeated with no end.
        var animacao = new System.Windows.Media.Animation.DoubleAnimation(0, 360, System.TimeSpan.FromSeconds(4))
        {
            RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
        };
        // Caps this animation at 30 frames per second.
        System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(animacao, 30);
        rotacao.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, animacao);

        // Storing the brush under this resource key hands the same rotating brush to every element
        // that looks the key up.
        Resources["ContornoLayout"] = pincel;
    }

    /// <summary>
    /// Botões de decisão do final da sessão (Refazer, Emojis, Imprimir, QR, E-mail e Concluir) em um
    /// painel único alinhado à borda escolhida na configuração, mais a moldura da folha, o status da
    /// impressão e os QR codes. Em pé os tamanhos mudam, e o painel encolhe quando não cabe na altura.
    /// </summary>
    private void OrganizarTelaFinal()
    {
        bool aEsquerda = Config.BotoesFinaisNaEsquerda;
        bool emPe = TelaEmPe;
        Button[] decisao = [BtnRefazer, BtnEmojis, BtnImprimir, BtnQrCode, BtnEmail, BtnConcluir];
        // Compact sizes apply when the emoji button is visible or at least five decision buttons
        // are shown; for example, landscape compact gives width 104, font 22 and gap 8.
        bool compacto = BtnEmojis.Visibility == Visibility.Visible ||
            decisao.Count(b => b.Visibility == Visibility.Visible) >= 5;
        double larguraPadrao = emPe ? 150 : (compacto ? 104 : 128);
        double fontePadrao = emPe ? 30 : (compacto ? 22 : 26);
        double intervaloPadrao = emPe ? 26 : (compacto ? 8 : 12);

        // The floor of 1 keeps (itensVisiveis - 1) from going negative when every button is
        // hidden.
        int itensVisiveis = Math.Max(1, decisao.Count(b => b.Visibility == Visibility.Visible));
        double alturaDisponivel = Tela.Height - 80 - 110;
        if (ModoEspelho)
        {
            alturaDisponivel = Math.Min(alturaDisponivel, Tela.Height * 0.42);
        }
        // Each button counts as its width plus 16 plus 1.4 times the font size. Example:
        // landscape, not compact, 4 buttons gives 4 × (128 + 16 + 36.4) + 3 × 12 = 757.6.
        double alturaNecessaria = itensVisiveis * (larguraPadrao + 16 + fontePadrao * 1.4) + (itensVisiveis - 1) * intervaloPadrao;
        // The alturaDisponivel > 0 check avoids a zero or negative scale factor on very short screens.
        if (alturaNecessaria > alturaDisponivel && alturaDisponivel > 0)
        {
            // reduz largura, fonte e intervalo juntos
            double fator = Math.Max(90.0 / larguraPadrao, alturaDisponivel / alturaNecessaria);
            larguraPadrao *= fator;
            fontePadrao = Math.Max(16, fontePadrao * fator);
            intervaloPadrao *= fator;
        }

        // The last visible button gets no bottom gap so the stack ends flush. If none is visible
        // this is null, no button matches, and every button gets the gap.
        Button ultimo = decisao.LastOrDefault(b => b.Visibility == Visibility.Visible)!;
        bool galeriaDominante = BlocoSemInternet.Visibility == Visibility.Visible;
        foreach (Button botao in decisao)
        {
            botao.Width = larguraPadrao;
            botao.FontSize = fontePadrao;
            botao.Margin = botao == ultimo ? new Thickness(0) : new Thickness(0, 0, 0, intervaloPadrao);
        }

        double espaco = emPe ? 30 : 60;
        ControlesFinal.Orientation = Orientation.Vertical;
        ControlesFinal.HorizontalAlignment = aEsquerda ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        ControlesFinal.VerticalAlignment = VerticalAlignment.Center;
        ControlesFinal.Margin = aEsquerda ? new Thickness(espaco, 40, 0, 40) : new Thickness(0, 40, espaco, 40);
        // On the panel side the frame keeps at least 200 (portrait) or 250 (landscape), or the
        // panel width plus its offset plus 50 if that is larger.
        double margemComPainel = Math.Max(emPe ? 200 : 250, espaco + larguraPadrao + 50);
        // Upright outside mirror mode, the side without the panel needs only 40.
        double margemSemPainel = emPe && !ModoEspelho ? 40 : margemComPainel;
        // When the no-internet block is visible the frame starts lower to leave room above it.
        double topoMoldura = galeriaDominante ? (emPe ? 210 : 150) : 50;
        MolduraFolha.Margin = aEsquerda
            ? new Thickness(margemComPainel, topoMoldura, margemSemPainel, 50)
            : new Thickness(margemSemPainel, topoMoldura, margemComPainel, 50);
        TxtSemInternet.MaxWidth = Math.Max(300, Tela.Width - 260);
        // Example: landscape, width 128, offset 60 gives 2 × (60 + 64) − 20 = 228, which is kept
        // under 240 and then raised to 120 if that is larger.
        double folgaBaixo = Math.Max(120, Math.Min(240, 2 * (espaco + larguraPadrao / 2) - 20));
        TxtStatusImpressao.Width = folgaBaixo;
        CanvasStatusImpressao.Margin = new Thickness(0, 18, 0, 0);
        // Shifting left by half the difference centres the wider text under the button column.
        Canvas.SetLeft(TxtStatusImpressao, (larguraPadrao - folgaBaixo) / 2);
        Canvas.SetTop(TxtStatusImpressao, 0);

        bool comQrLocal = BlocoQrLocal.Visibility == Visibility.Visible;
        // The photo QR is drawn smaller when the local QR block is shown beside it.
        ImgQr.Width = ImgQr.Height = comQrLocal ? (emPe ? 300 : 260) : (emPe ? 560 : 460);
        ImgQrLocal.Width = ImgQrLocal.Height = emPe ? 460 : 420;
        BlocoQrLocal.Margin = emPe ? new Thickness(0, 0, 0, 50) : new Thickness(0, 0, 70, 0);
        TxtPassoLocal.MaxWidth = emPe ? Math.Max(300, Tela.Width - 160) : 480;
        TxtPassoFoto.MaxWidth = comQrLocal
            ? (emPe ? Math.Max(300, Tela.Width - 160) : 360)
            : (emPe ? Math.Max(300, Tela.Width - 160) : 560);
        ImgQrWifi.Width = ImgQrWifi.Height = emPe ? 360 : 300;
        ImgQrGaleria.Width = ImgQrGaleria.Height = emPe ? 560 : 460;
        LinhaQrs.Orientation = emPe ? Orientation.Vertical : Orientation.Horizontal;
        BlocoWifi.Margin = emPe ? new Thickness(0, 0, 0, 50) : new Thickness(0, 0, 70, 0);
        TxtWifi.MaxWidth = emPe ? Math.Max(300, Tela.Width - 160) : 420;
        TxtLeiaQr.MaxWidth = Math.Max(300, Math.Min(1400, Tela.Width - 120));

        CaixaLinhaQrs.MaxWidth = Math.Max(300, Tela.Width - 80);
        CaixaLinhaQrs.MaxHeight = Math.Max(300, Tela.Height - 320);
    }

    /// <summary>Atualiza o indicador de status da impressora e registra a transição "sem papel" para saber quando o rolo foi trocado.</summary>
    private void AoMudarStatusImpressora(StatusImpressora status)
    {
        // The timestamp is set only on entering paper-out, so repeated paper-out statuses keep the
        // original start time.
        if (status.SemPapel && !_impressoraEstavaSemPapel)
        {
            _semPapelDesde = DateTime.UtcNow;
            Log.Aviso("Impressora sem papel (ou problema no papel/fita).");
        }
        // Recovery also requires Ok, so a printer that leaves paper-out for another error does not
        // count as refilled.
        if (_impressoraEstavaSemPapel && !status.SemPapel && status.Ok)
        {
            // Só zera a contagem do rolo se ficou "sem papel" por um tempo (troca de verdade) ou se o
            // rolo já estava no fim; um engasgo rápido não conta como papel trocado.
            DateTime inicio = _semPapelDesde ?? (DateTime.UtcNow - TempoMinimoTrocaRolo);
            ConfigPapel papel = Config.Papel;
            // The roll counts as near its end when the remaining prints are at or below the larger
            // of the warning level and a tenth of capacity. For example, capacity 400 and warning
            // 30 give a threshold of 40.
            bool roloNoFim = papel.Restantes <= Math.Max(papel.AvisarQuandoRestar, papel.Capacidade / 10);
            if ((DateTime.UtcNow - inicio) >= TempoMinimoTrocaRolo || roloNoFim)
            {
                Config.Papel.RegistrarTroca();
                _contexto.SalvarConfig();
                Log.Info("Papel trocado (a impressora saiu de \"sem papel\"): contagem do rolo zerada.");
            }
            else
            {
                Log.Info("Problema no papel/fita resolvido rápido; contagem do rolo mantida.");
            }
            // Cleared so the next outage measures its own duration.
            _semPapelDesde = null;
        }
        // Updated only after both checks, because they compare the new status with the previous
        // one. Another error after paper-out keeps the paper-out state until the printer is ok.
        _impressoraEstavaSemPapel = status.SemPapel || (_impressoraEstavaSemPapel && !status.Ok);
        AtualizarIndicadores();
    }

    /// <summary>Atualiza o resumo e as luzinhas de status de câmera/impressora.</summary>
    private void AtualizarIndicadores()
    {
        string? aviso = null;
        ConferirDisco(Evento, false);
        // The branches are in priority order and the first match wins.
        if (Evento == null)
        {
            aviso = "Nenhum evento ativo. Segure a engrenagem no canto inferior direito (com o dedo ou o mouse) ou aperte F12.";
        }
        else if (_falhaGravacao != null)
        {
            aviso = _falhaGravacao;
        }
        else if (Camera.Estado != EstadoCamera.Pronta || (Camera is CameraCanon or CameraPtp && Camera.Aviso != null))
        {
            aviso = $"Câmera: {Camera.Aviso ?? "desconectada"}";
        }
        else if (!_contexto.Impressao.UltimoStatus.Ok && Evento.Config.UsaImpressao)
        {
            aviso = _contexto.Impressao.UltimoStatus.SemPapel
                ? "Impressora sem papel. As fotos esperam na fila e saem depois da troca."
                : "A impressora precisa de atenção. Os detalhes estão no painel (engrenagem).";
        }
        else if (_avisoDisco != null)
        {
            aviso = _avisoDisco;
        }
        else if (PapelAcabando && PapelRestante > 0 && Evento.Config.UsaImpressao)
        {
            // When PapelDaDnp is true the approximate wording is dropped and a source note is
            // added.
            aviso = $"Papel acabando: restam {(PapelDaDnp ? "" : "cerca de ")}{Plural.Impressoes(PapelRestante)}{(PapelDaDnp ? " (lido da DNP)" : "")}.";
        }
        else if (Camera is CameraWebcam && Camera.Aviso != null)
        {
            aviso = $"Câmera: {Camera.Aviso}";
        }
        AtualizarAvisoSemPapel();
        // Durante a prévia do espelho o aviso some para ela aparecer inteira.
        if (_previaAtiva)
        {
            aviso = null;
        }
        TxtAvisoOperador.Text = aviso ?? "";
        AvisoOperador.Visibility = aviso == null ? Visibility.Collapsed : Visibility.Visible;

        // A simulated camera is always orange whatever its state. Green needs a ready,
        // non-simulated camera, and anything else is red.
        LuzCamera.Fill = Camera.Estado == EstadoCamera.Pronta && Camera is not CameraSimulada
            ? Brushes.LimeGreen
            : (Camera is CameraSimulada ? Brushes.Orange : Brushes.Red);
        LuzCamera.ToolTip = Camera.Aviso ?? Camera.Nome;
        StatusImpressora status = _contexto.Impressao.UltimoStatus;
        // Gray only when an event explicitly disables printing. With no event, null == false is
        // false, so the light follows the printer status.
        LuzImpressora.Fill = Evento?.Config.UsaImpressao == false ? Brushes.Gray : (status.Ok ? Brushes.LimeGreen : Brushes.Red);
    }
}
