/*
 * Drives a Nikon camera over PTP. EhDaMarca and Aceita pick the device, and Preparar resets
 * per-connection state and drains the event queue. The other overrides read and change settings,
 * run live view and take shots. Disparar fires the shot, polls Pronta until the camera stops
 * reporting busy, collects new object handles from the camera's event queue and downloads the
 * first JPEG among them. Shots from the camera's own button come through FotoDoBotao on the same
 * event path. Each path reads the event queue to empty it, so old handles are not taken for the
 * new photo.
 */
namespace Cabine.App.Camera;

using Cabine.Core.Camera;
using Cabine.Core.Config;
using Cabine.Core.Infra;

/// <summary>
/// A Nikon no cabo USB (PTP, extensão Nikon): imagem ao vivo, foco e disparo pelo app,
/// além da troca de ajustes que a câmera aceitar.
/// </summary>
public sealed class CameraNikon : CameraPtp
{
    private const ushort DispararNaMemoria = 0x90C0, LerEventos = 0x90C7, Pronta = 0x90C8;
    private const ushort LigarImagemAoVivo = 0x9201, DesligarImagemAoVivo = 0x9202, ImagemAoVivo = 0x9203;
    private const ushort DestinoGravacao = 0xD10B;
    private const ushort RespostaParametroInvalido = 0x201D;
    private const ushort RespostaNaoFocou = 0xA002;
    private const ushort RespostaSemImagemAoVivo = 0xA00B;
    // Handle da foto que ficou na memória da câmera.
    private const uint ObjetoDaMemoria = 0xFFFF0001;

    // Em câmeras mais antigas o comando de disparar não aceita a opção de foco.
    private bool _disparoSemParametro;
    // Para não repetir o mesmo aviso a cada toque na tela.
    private ushort _ultimaFalhaAoVivo;
    // As propriedades que esta câmera diz que tem.
    private HashSet<ushort> _propriedades = new();

    public CameraNikon(ConfigCabine config) : base(config, "Nikon") { }

    protected override string AvisoModoErrado =>
        "A Nikon apareceu, mas não aceitou o controle pelo cabo. Desligue e ligue a câmera e feche o NX Tether, o Camera Control Pro e outros programas da Nikon.";

    protected override bool EhDaMarca(DispositivoUsb d) =>
        d.Fabricante.Contains("Nikon", StringComparison.OrdinalIgnoreCase) ||
        d.Nome.StartsWith("Nikon", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A device qualifies when it reports extension id 10 or a Nikon manufacturer string, and it
    /// must also list DispararNaMemoria among its commands.
    /// </summary>
    protected override bool Aceita(InfoPtp info) =>
        (info.Extensao == 10 || info.Fabricante.Contains("Nikon", StringComparison.OrdinalIgnoreCase))
        && info.Comandos.Contains(DispararNaMemoria);

    protected override void Preparar(DispositivoPtp d, InfoPtp info)
    {
        // Reset on each preparation, so a reconnected camera is tried with the focus parameter
        // again.
        _disparoSemParametro = false;
        // Kept for LerAjustes, which skips any code missing from this set.
        _propriedades = info.Propriedades;

        // Pede que a foto fique na memória da câmera, e não no cartão.
        if (_propriedades.Contains(DestinoGravacao))
        {
            // The value is written as a single byte. A failure only logs, and shooting goes on
            // with the camera's own destination.
            var r = d.Escrever(PtpProtocolo.SetDevicePropValue, new byte[] { 1 }, DestinoGravacao);
            if (!r.Ok) Log.Aviso($"Nikon: não deu para gravar a foto na memória da câmera (resposta 0x{r.Codigo:X4}); segue com o cartão.");
        }
        LerEventosNovos(d);  // esvazia a fila antes de começar
    }

    public override bool EhSony => false;

    protected override IReadOnlyList<DescricaoAjuste> LerAjustes(DispositivoPtp d)
    {
        var lista = new List<DescricaoAjuste>();
        // The result follows the order of ValoresPtp.OrdemNikon. Codes the camera lacks are
        // dropped instead of failing.
        foreach (var codigo in ValoresPtp.OrdemNikon)
        {
            // Sem o código 0xD100, a câmera é lida pelo 0x500D no lugar dele.
            var lido = codigo == 0xD100 && !_propriedades.Contains(codigo)
                ? (ushort)0x500D : codigo;
            if (!_propriedades.Contains(lido)) continue;   // a câmera nem tem este ajuste
            var r = d.Ler(PtpProtocolo.GetDevicePropDesc, lido);
            var desc = r.Ok ? AjustesPtp.LerDescricao(r.Dados) : null;
            // A descriptor whose code differs from the one requested is discarded, so a reply
            // never lands under the wrong setting.
            if (desc is not null && desc.Codigo == lido) lista.Add(desc);
        }
        return lista;
    }

    protected override bool MudarAjuste(DispositivoPtp d, ushort codigo, long valor)
    {
        var r = d.Ler(PtpProtocolo.GetDevicePropDesc, codigo);
        var desc = r.Ok ? AjustesPtp.LerDescricao(r.Dados) : null;
        // Read-only settings are refused without a write. Reading the descriptor first also
        // supplies desc.Tipo, which sets the byte width of the written value.
        if (desc is null || !desc.PodeMudar) return false;

        // Only DeviceBusy is retried, every 80 ms for up to 3 s. For example, busy at 0, 80 and
        // 160 ms and then Ok at 240 ms returns true.
        var fim = DateTime.UtcNow.AddSeconds(3);
        while (true)
        {
            var w = d.Escrever(PtpProtocolo.SetDevicePropValue, AjustesPtp.BytesDoValor(valor, desc.Tipo), codigo);
            if (w.Ok) return true;
            if (w.Codigo != PtpProtocolo.DeviceBusy || DateTime.UtcNow > fim)
            {
                Log.Aviso($"Nikon: {ValoresPtp.Nome(codigo)} não mudou (resposta 0x{w.Codigo:X4}).");
                return false;
            }
            Esperar(80);
        }
    }

    protected override void Conferir(DispositivoPtp d) => d.Comando(Pronta);

    /// <summary>Esvazia a fila de eventos da câmera.</summary>
    protected override void DescartarFotosAntigas(DispositivoPtp d) => LerEventosNovos(d);

    protected override void LigarAoVivo(DispositivoPtp d)
    {
        var r = d.Comando(LigarImagemAoVivo);
        // Busy replies are not reported, and a code equal to the last failure is not logged twice.
        // Success resets it to 0, so a failure that comes back after recovering is logged again.
        if (!r.Ok && r.Codigo != PtpProtocolo.DeviceBusy && r.Codigo != _ultimaFalhaAoVivo)
            Log.Aviso($"Nikon: a imagem ao vivo não ligou (resposta 0x{r.Codigo:X4}).");
        _ultimaFalhaAoVivo = r.Ok ? (ushort)0 : r.Codigo;
        // Waits up to 3 s for the camera to stop reporting busy. A not-focused reply during that
        // wait throws.
        EsperarPronta(d, 3000);
    }

    protected override void DesligarAoVivo(DispositivoPtp d) => d.Comando(DesligarImagemAoVivo);

    protected override byte[]? QuadroAoVivo(DispositivoPtp d)
    {
        var r = d.Ler(ImagemAoVivo);
        // When the camera reports live view as off, it is switched back on and this frame is
        // skipped.
        if (r.Codigo == RespostaSemImagemAoVivo) { LigarAoVivo(d); return null; }
        if (!r.Ok) return null;
        return Ptp.AcharJpeg(r.Dados, 0);
    }

    protected override byte[] Disparar(DispositivoPtp d, CancellationToken cancelamento)
    {
        // Drains events first, so the handles collected below belong to this shot.
        LerEventosNovos(d);

        // Manda o disparo com o parâmetro de foco (0xFFFFFFFF); se a câmera recusar, manda sem ele.
        var fim = DateTime.UtcNow.AddSeconds(4);
        RespostaPtp r;
        while (true)
        {
            r = _disparoSemParametro
                ? d.Comando(DispararNaMemoria)
                : d.Comando(DispararNaMemoria, uint.MaxValue);

            if (r.Codigo == RespostaParametroInvalido && !_disparoSemParametro) { _disparoSemParametro = true; continue; }
            if (r.Codigo != PtpProtocolo.DeviceBusy || DateTime.UtcNow > fim) break;
            Esperar(60, cancelamento);
        }

        // Not-focused is checked before the general failure so it gets its own message.
        if (r.Codigo == RespostaNaoFocou)
            throw new FalhaCameraException(
                "A Nikon não conseguiu focar. Confira a luz e a distância, ou use o foco manual.")
            { CodigoErro = r.Codigo };
        if (!r.Ok)
            throw new FalhaCameraException(
                $"A Nikon não disparou (resposta 0x{r.Codigo:X4}). Confira se ela não está ocupada ou sem bateria.")
            { CodigoErro = r.Codigo };

        // Espera a câmera terminar.
        EsperarPronta(d, 15000, cancelamento);

        // O evento da foto pode chegar só alguns instantes depois da câmera ficar pronta.
        var objetos = new List<uint>();
        // Polls every 80 ms for up to 3 s and stops at the first batch of handles. If nothing
        // arrives, ObjetoDaMemoria is tried.
        var limiteEvento = DateTime.UtcNow.AddSeconds(3);
        while (objetos.Count == 0 && DateTime.UtcNow < limiteEvento)
        {
            objetos.AddRange(LerEventosNovos(d));
            if (objetos.Count == 0) Esperar(80, cancelamento);
        }
        // Se nenhum evento chegou, pede a foto que está na memória da câmera.
        if (objetos.Count == 0) objetos.Add(ObjetoDaMemoria);

        // Null means no handle gave a JPEG, for example when the camera saves only RAW.
        return BaixarJpeg(d, objetos) ?? throw new FalhaCameraException(
            "A Nikon tirou a foto, mas não mandou o JPEG. Na câmera, coloque a qualidade da imagem em JPEG (ou RAW + JPEG).");
    }

    // Quem disparou pelo botão da câmera: a foto já entra na fila sozinha.
    protected override byte[]? FotoDoBotao(DispositivoPtp d)
    {
        // Returns null when no new objects were announced; otherwise it downloads the same way
        // Disparar does.
        var objetos = LerEventosNovos(d);
        return objetos.Count == 0 ? null : BaixarJpeg(d, objetos);
    }

    private static byte[]? BaixarJpeg(DispositivoPtp d, List<uint> objetos)
    {
        // Duplicates are removed and handles are tried in order; the first usable JPEG wins.
        // Objects are skipped when their info read fails, the info is under 12 bytes, or the
        // format at offset 4 is not JPEG.
        foreach (var h in objetos.Distinct())
        {
            var info = d.Ler(PtpProtocolo.GetObjectInfo, h);
            if (!info.Ok || info.Dados.Length < 12) continue;
            var formato = Ptp.U16(info.Dados, 4);
            if (formato != PtpProtocolo.FormatoJpeg) { Log.Info($"Nikon: objeto 0x{h:X8} não é JPEG (formato 0x{formato:X4})."); continue; }

            var resposta = d.Ler(PtpProtocolo.GetObject, h);
            // Data of 1000 resposta or less is skipped. Data not starting with FF D8 has its JPEG
            // searched from offset 0.
            if (!resposta.Ok || resposta.Dados.Length <= 1000) continue;
            return resposta.Dados[0] == 0xFF && resposta.Dados[1] == 0xD8 ? resposta.Dados : Ptp.AcharJpeg(resposta.Dados, 0);
        }
        return null;
    }

    /// <summary>Lê os eventos e devolve os handles dos objetos novos que ela avisar.</summary>
    private static List<uint> LerEventosNovos(DispositivoPtp d)
    {
        var r = d.Ler(LerEventos);
        // A failed read gives an empty list, which callers treat as no new photo.
        return r.Ok ? PtpNikon.ObjetosNovos(r.Dados) : new List<uint>();
    }

    private static void EsperarPronta(DispositivoPtp d, int ms, CancellationToken cancelamento = default)
    {
        // Polls every 40 ms and returns on the first non-busy reply, even an error other than
        // not-focused. It returns without error when the time runs out.
        var fim = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < fim)
        {
            var r = d.Comando(Pronta);
            if (r.Codigo != PtpProtocolo.DeviceBusy)
            {
                if (r.Codigo == RespostaNaoFocou)
                    throw new FalhaCameraException(
                        "A Nikon não conseguiu focar. Confira a luz e a distância, ou use o foco manual.")
                    { CodigoErro = r.Codigo };
                return;
            }
            Esperar(40, cancelamento);
        }
    }
}
