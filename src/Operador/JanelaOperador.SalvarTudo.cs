/*
 * Copies the operator's screen choices into the shared configuration and the current event, then
 * persists both. Combo selections are read by index into parallel lookup arrays. Values already
 * bound to Config are cleaned and clamped into fixed ranges. The event is saved first, then the
 * global configuration, and CarregarEvento runs last.
 */
using System.Windows;
using System.Windows.Controls;
using Cabine.App.Infra;
using Cabine.Core.Config;
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.App.Operador;

public partial class JanelaOperador : Window
{
    // ------------------------------------------- Coleta e persistência ---

    private void SalvarTudo()
    {
        // Hardware / câmera e tela
        Config.Camera = CmbTipoCamera.SelectedIndex switch { 1 => TipoCamera.Webcam, 2 => TipoCamera.Simulada, 3 => TipoCamera.Nikon, 4 => TipoCamera.Sony, _ => TipoCamera.Canon };
        SalvarWebcamEscolhida();
        if (CmbResolucaoWebcam.SelectedIndex >= 0 && CmbResolucaoWebcam.SelectedIndex < ResolucoesWebcam.Length)
        {
            var resolucao = ResolucoesWebcam[CmbResolucaoWebcam.SelectedIndex].Valor;
            // A selected entry whose value is 0 never replaces a stored Foto_Alta. For example, a
            // stored Foto_Alta with the 0 entry selected leaves Foto_Alta in place.
            if (resolucao != 0 || Config.ResolucaoWebcam != ResolucaoWebcam.Foto_Alta)
                Config.ResolucaoWebcam = resolucao;
        }
        if (CmbFrequenciaWebcam.SelectedIndex >= 0 && CmbFrequenciaWebcam.SelectedIndex < FrequenciasWebcam.Length)
            Config.WebcamFrequenciaRede = FrequenciasWebcam[CmbFrequenciaWebcam.SelectedIndex].Valor;
        // Math.Max maps "no selection" (-1) to the first entry of each lookup array.
        Config.RotacaoCamera = Rotacoes[Math.Max(0, CmbRotacaoCamera.SelectedIndex)];
        Config.RotacaoTela = Rotacoes[Math.Max(0, CmbRotacaoTela.SelectedIndex)];
        Config.LiveViewIso = IsosLiveView[Math.Max(0, CmbIsoLiveView.SelectedIndex)].Valor;
        Config.LiveViewTv = VelocidadesLiveView[Math.Max(0, CmbTvLiveView.SelectedIndex)].Valor;
        // The combo's Tag holds the detected monitors in item order, so the selected index picks
        // the device. Without a matching list or selection, Monitor keeps its previous value.
        if (CmbMonitor.Tag is List<(string rotulo, string device)> monitoresDetectados
            && CmbMonitor.SelectedIndex >= 0
            && CmbMonitor.SelectedIndex < monitoresDetectados.Count)
        {
            Config.Monitor = monitoresDetectados[CmbMonitor.SelectedIndex].device;
        }

        // PIN e papel
        Config.Pin = new string((Config.Pin ?? "").Where(char.IsDigit).ToArray());
        // Out-of-range counts are pulled to the nearest bound, so 0 becomes 1 and 9000 becomes
        // 5000.
        Config.Papel.Capacidade = Math.Clamp(Config.Papel.Capacidade, 1, 5000);
        Config.Papel.AvisarQuandoRestar = Math.Clamp(Config.Papel.AvisarQuandoRestar, 0, 1000);
        // Blank or whitespace-only addresses are stored as null rather than as an empty string.
        Config.EnderecoSite = string.IsNullOrWhiteSpace(Config.EnderecoSite) ? null : Config.EnderecoSite.Trim();

        // Evento (layout, fluxo, efeitos)
        if (_contexto.Evento is { } ev)
        {
            // Countdowns under 3 seconds are raised to 3, so 1 becomes 3.
            ev.Config.SegundosAntesPrimeiraFoto = Math.Clamp(ev.Config.SegundosAntesPrimeiraFoto, 3, 60);
            ev.Config.SegundosAntesDemaisFotos = Math.Clamp(ev.Config.SegundosAntesDemaisFotos, 3, 60);
            ev.Config.SegundosRevisao = Math.Clamp(ev.Config.SegundosRevisao, 0, 60);
            ev.Config.SegundosTelaFinal = Math.Clamp(ev.Config.SegundosTelaFinal, 0, 600);
            ev.Config.SegundosInatividade = Math.Clamp(ev.Config.SegundosInatividade, 10, 600);
            ev.Config.AntecipacaoDisparoMs = Math.Clamp(ev.Config.AntecipacaoDisparoMs, 0, 2000);
            ev.Config.CopiasPadrao = Math.Clamp(ev.Config.CopiasPadrao, 1, 10);
            ev.Config.MaxCopiasPorSessao = Math.Clamp(ev.Config.MaxCopiasPorSessao, 1, 20);
            // Only negative values are corrected here, since this limit has no upper bound.
            ev.Config.MaxImpressoesEvento = Math.Max(0, ev.Config.MaxImpressoesEvento);
            ev.Config.SegundosEnfeitar = Math.Clamp(ev.Config.SegundosEnfeitar, 10, 300);
            // The combo index is cast straight to the enum, so the item order must match the
            // enum's order.
            if (CmbTipoExemplo.SelectedIndex >= 0) ev.Config.TipoExemplo = (TipoExemplo)CmbTipoExemplo.SelectedIndex;
            if (CmbFiltro.SelectedIndex >= 0) ev.Config.Filtro = (FiltroFoto)CmbFiltro.SelectedIndex;
            if (CmbFundoFoto.SelectedIndex >= 0)
                ev.Config.Fundo = FundoDoIndice(CmbFundoFoto.SelectedIndex);
            // O efeito artístico não é mais configurável — mantém a chave em 0.
            ev.Config.Efeito = EfeitoArtistico.Nenhum;
            _contexto.SalvarEvento();
        }

        // Inicialização com o Windows
        Sistema.IniciarComWindows(Config.IniciarComWindows);

        _contexto.SalvarConfig();
        _contexto.CarregarEvento();
        Log.Info("Configurações salvas pelo operador.");
    }
}
