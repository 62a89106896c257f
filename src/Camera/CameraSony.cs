/*
 * Drives a Sony camera in PC Remote mode over PTP by filling in the hooks of CameraPtp. Preparar
 * runs the three Connect steps, requests the settings list between the second and third, and then
 * clears any leftover photo. A shot presses the half and full buttons, releases them, then polls
 * the fixed photo object until a JPEG arrives or 10 s pass; the same poll serves photos taken with
 * the camera's own button. Settings are read in one bulk request and changed by a direct write or,
 * failing that, by stepping the control one notch at a time.
 */
using static System.BitConverter;
using Cabine.Core.Infra;
using Cabine.Core.Config;
using Cabine.Core.Camera;

namespace Cabine.App.Camera;

/// <summary>
/// A Sony pelo protocolo PTP, no modo "PC Remote": a conexão abre em três etapas (Connect), os botões
/// de meio e inteiro são apertados pelo Control Value, a foto tirada e o quadro do ao vivo são lidos
/// de objetos fixos da câmera, e os ajustes vêm todos de uma vez. Foto antiga que ficou esperando na
/// câmera é descartada antes, para não ser entregue no lugar da nova.
/// </summary>
public sealed class CameraSony(ConfigCabine config) : CameraPtp(config, "Sony")
{
    private const ushort Conectar = 0x9201;       // Connect (abre a sessão, em etapas)
    private const ushort InfoExtra = 0x9202;      // InfoExtraPropCodes (vem antes da última etapa)
    private const ushort MudarControle = 0x9205;  // Set Control Device Value
    private const ushort ApertarControle = 0x9207;// Set Control Value
    private const ushort LerTodosAjustes = 0x9209;// Get All DPV
    // os botões: meio (foco) e inteiro (disparo)
    private const ushort BotaoMeio = 0xD2C1, BotaoInteiro = 0xD2C2;
    // estados do botão
    private const ushort Apertado = 2, Solto = 1;
    // os objetos fixos da câmera: a foto tirada e o quadro do ao vivo
    private const uint ObjetoFoto = 0xFFFFC001;
    private const uint ObjetoImagemAoVivo = 0xFFFFC002;

    protected override string AvisoModoErrado =>
        "A Sony apareceu, mas não está no modo de controle pelo computador. Na câmera: Menu › Rede (ou Conexão) › Conexão USB › \"PC Remote\" (ou \"Controle remoto pelo PC\"), e feche o Imaging Edge.";
    // Na Sony a foto não desliga o ao vivo.
    protected override bool FotoDesligaAoVivo => false;

    protected override bool EhDaMarca(DispositivoUsb d) =>
        // pelo nome do fabricante
        d.Fabricante.Contains("Sony", StringComparison.OrdinalIgnoreCase);

    // Aceita a câmera com a extensão da Sony (0x11) que conheça o Connect.
    protected override bool Aceita(InfoPtp info) => info.Extensao == 0x11 && info.Comandos.Contains(Conectar);

    protected override void Preparar(DispositivoPtp d, InfoPtp info)
    {
        // Each Connect step must succeed. LerOk turns a refusal into FalhaCameraException naming
        // the step, so setup stops at the first rejected step.
        LerOk(d.Ler(Conectar, 1, 0, 0), "entrada 1");     // 1ª etapa
        LerOk(d.Ler(Conectar, 2, 0, 0), "entrada 2");     // 2ª etapa
        // The 300 request is tried first and 200 only if it fails. Failing both is only logged,
        // unlike a failed Connect step.
        if (!d.Ler(InfoExtra, 0x012C).Ok && !d.Ler(InfoExtra, 0x00C8).Ok)   // os ajustes (300; senão 200)
            Log.Aviso("Sony: a câmera não mandou a lista de ajustes (segue assim mesmo).");
        LerOk(d.Ler(Conectar, 3, 0, 0), "entrada 3");     // 3ª etapa
        DescartarFotoAntiga(d);   // uma foto deixada na câmera seria entregue no lugar da próxima
    }

    private static void LerOk(RespostaPtp r, string etapa)
    {
        if (!r.Ok) throw new FalhaCameraException(
            $"A Sony recusou a conexão ({etapa}, resposta 0x{r.Codigo:X4}). " +
            "Confira o modo \"PC Remote\" e feche o Imaging Edge.");
    }

    protected override void LigarAoVivo(DispositivoPtp d) { /* o ao vivo já vem ligado no modo PC Remote */ }

    protected override void DesligarAoVivo(DispositivoPtp d) { /* o modo PC Remote segue para as fotos */ }

    protected override byte[]? QuadroAoVivo(DispositivoPtp d)
    {
        // A failed read returns null so the caller can skip this frame. PtpSony.QuadroAoVivo
        // extracts the frame from the returned data.
        var r = d.Ler(PtpProtocolo.GetObject, ObjetoImagemAoVivo);
        return r.Ok ? PtpSony.QuadroAoVivo(r.Dados) : null;
    }

    protected override byte[] Disparar(DispositivoPtp d, CancellationToken cancelamento)
    {
        DescartarFotoAntiga(d);   // uma foto antiga na fila seria tomada pela nova
        try
        {
            // aperta meio (foco), espera, aperta inteiro; no fim solta os dois.
            Apertar(d, BotaoMeio, Apertado); Esperar(300, cancelamento);
            // The 300 ms after the half press gives the camera time to focus. The finally block
            // releases full, then half, even if a wait throws, so no button is left pressed.
            Apertar(d, BotaoInteiro, Apertado); Esperar(200, cancelamento);
        }
        finally
        {
            Apertar(d, BotaoInteiro, Solto);
            Apertar(d, BotaoMeio, Solto);
        }

        // Polls every 100 ms for up to 10 s. FotoPronta returns null while nothing is ready, and
        // it throws if the photo has no JPEG, which also ends the loop.
        var limiteUtc = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < limiteUtc)
        {
            var foto = FotoPronta(d);
            if (foto is not null) return foto;
            Esperar(100, cancelamento);
        }
        // PodeTentarOutroDisparo marks this timeout as one after which another shot may be tried.
        throw new FalhaCameraException(
            "A Sony não mandou a foto. Ela pode não ter focado (confira a luz) ou estar gravando no " +
            "cartão: em \"PC Remote\", deixe \"Destino de gravação\" em \"Só PC\" ou \"PC + Câmera\".")
        { PodeTentarOutroDisparo = true };
    }

    // Foto tirada pelo botão da própria câmera.
    protected override byte[]? FotoDoBotao(DispositivoPtp d) => FotoPronta(d);

    public override bool EhSony => true;

    // Os ajustes da câmera, lidos todos de uma vez (0x9209), na ordem de exibição da Sony.
    protected override IReadOnlyList<DescricaoAjuste> LerAjustes(DispositivoPtp d)
    {
        var r = d.Ler(LerTodosAjustes);
        if (!r.Ok) return [];
        var todos = AjustesPtp.LerTodosSony(r.Dados);
        // Builds the list in the order of ValoresPtp.OrdemSony. A code the camera did not report
        // comes back null from FirstOrDefault and OfType drops it, while reported codes missing
        // from that order are left out.
        return ValoresPtp.OrdemSony.Select(c => todos.FirstOrDefault(a => a.Codigo == c)).OfType<DescricaoAjuste>().ToList();
    }

    private static DescricaoAjuste? Ajuste(DispositivoPtp d, ushort codigo)
    {
        // Fetches every setting to find a single code, so each call inside MudarAjuste is a full
        // bulk read. Returns null when the read fails or the code is absent.
        var r = d.Ler(LerTodosAjustes);
        return r.Ok ? AjustesPtp.LerTodosSony(r.Dados).FirstOrDefault(a => a.Codigo == codigo) : null;
    }

    // Muda um ajuste: escreve o valor; se a câmera não aceitar direto, anda um passo por vez na
    // direção do valor pedido (e inverte uma vez se ele se afastar).
    protected override bool MudarAjuste(DispositivoPtp d, ushort codigo, long valor)
    {
        var atual = Ajuste(d, codigo);
        // A missing or read-only setting fails at once, and a value that already matches succeeds
        // without writing.
        if (atual is null || !atual.PodeMudar) return false;
        if (atual.Atual == valor) return true;
        // The direct write is tried first, and the 250 ms wait lets the camera apply it before the
        // value is read back.
        d.Escrever(MudarControle, AjustesPtp.BytesDoValor(valor, atual.Tipo), new uint[] { codigo });
        Esperar(250, default);
        var depois = Ajuste(d, codigo);
        // Returns true when the value took and false when the read-back failed; any other result
        // falls through to stepping.
        if (depois is null || depois.Atual == valor) return depois is not null;
        // Stepping needs the target's magnitude to measure distance, so without one the change is
        // logged and abandoned.
        var alvo = ValoresPtp.Grandeza(codigo, valor, sony: true); 
        if (alvo is null) { Log.Aviso($"Sony: {ValoresPtp.Nome(codigo, sony: true)} não aceitou {ValoresPtp.Descrever(codigo, valor, sony: true)}."); return false; }
        // dir goes out as a single byte through the control, so -1 is sent as 0xFF. The flag
        // allows only one reversal.
        sbyte dir = 1; bool jaInverteu = false;
        for (int tentativa = 0; tentativa < 40; tentativa++)
        {
            var antes = ValoresPtp.Grandeza(codigo, depois.Atual, sony: true);
            d.Escrever(ApertarControle, [unchecked((byte)dir)], new uint[] { codigo });
            Esperar(180, default);
            depois = Ajuste(d, codigo);
            if (depois is null) return false;
            if (depois.Atual == valor) return true;
            var agora = ValoresPtp.Grandeza(codigo, depois.Atual, sony: true);
            // Stops when either value has no magnitude, or when a step left the value unchanged,
            // as happens at the end of a range.
            if (antes is null || agora is null || agora == antes) break;
            // For example, with a target magnitude of 10 and a current one of 8, suppose the first
            // step lands on 7. The distance grows from 2 to 3, so the direction flips and the next
            // steps go 8, 9, 10. A second move away ends the loop.
            if (Math.Abs(agora.Value - alvo.Value) > Math.Abs(antes.Value - alvo.Value))
            {   // afastou-se do alvo: inverte a direção, uma vez só
                if (jaInverteu) break;
                jaInverteu = true; dir = (sbyte)-dir; continue;
            }
        }
        // Reached after 40 steps, a stall, or a second move away. It logs where the setting ended
        // and reports failure.
        Log.Aviso($"Sony: {ValoresPtp.Nome(codigo, sony: true)} ficou em {ValoresPtp.Descrever(codigo, depois.Atual, sony: true)} (pedido: {ValoresPtp.Descrever(codigo, valor, sony: true)}).");
        return false;
    }

    // Fotos antigas esperando na câmera são descartadas.
    protected override void DescartarFotosAntigas(DispositivoPtp d) => DescartarFotoAntiga(d);

    // A foto pronta na câmera, ou null se ainda não há.
    private static byte[]? FotoPronta(DispositivoPtp d)
    {
        // Checks the flag in the bulk settings first, so no object read is tried while the camera
        // has nothing ready.
        if (!TemFotoNaMemoria(d)) return null;
        if (!d.Ler(PtpProtocolo.GetObjectInfo, ObjetoFoto).Ok) return null;
        var r = d.Ler(PtpProtocolo.GetObject, ObjetoFoto);   // descarrega a foto
        // Data under 1000 bytes counts as not ready rather than as a photo. A JPEG starts with the
        // bytes FF D8; otherwise Ptp.AcharJpeg searches inside the data.
        if (!r.Ok || r.Dados.Length < 1000) return null;
        // Se os dados não começam no JPEG, procura o JPEG dentro deles.
        var jpeg = r.Dados[0] == 0xFF && r.Dados[1] == 0xD8
            ? r.Dados
            : Ptp.AcharJpeg(r.Dados);
        // A missing JPEG throws instead of returning null, so polling in Disparar stops with this
        // message rather than timing out.
        if (jpeg is null)
        {
            Log.Aviso("Sony: a foto veio sem JPEG (a câmera está só em RAW?).");
            throw new FalhaCameraException("A Sony mandou a foto sem JPEG. Na câmera, coloque o formato do arquivo em JPEG (ou RAW + JPEG).");
        }
        return jpeg;
    }

    private static void DescartarFotoAntiga(DispositivoPtp d)
    {
        // Reads and drops up to four leftover photos, checking again before each one. The read
        // results are ignored because the only goal is to empty the queue.
        for (int i = 0; i < 4 && TemFotoNaMemoria(d); i++)
        {
            Log.Info("Sony: descartando uma foto antiga que estava esperando na câmera.");
            d.Ler(PtpProtocolo.GetObjectInfo, ObjetoFoto);
            d.Ler(PtpProtocolo.GetObject, ObjetoFoto);
        }
    }

    /// <summary>
    /// Uses the same bulk read as the settings, and PtpSony.TemFoto finds the photo-ready
    /// indication in that data.
    /// </summary>
    private static bool TemFotoNaMemoria(DispositivoPtp d)
    {
        var prop = d.Ler(LerTodosAjustes);
        return prop.Ok && PtpSony.TemFoto(prop.Dados);
    }

    private static void Apertar(DispositivoPtp d, ushort botao, ushort estado)
    {
        // The state is sent as the bytes from BitConverter.GetBytes. A button that does not
        // respond is only logged, so Disparar still goes on to wait for the photo.
        var r = d.Escrever(ApertarControle, GetBytes(estado), [botao]);
        if (!r.Ok) Log.Aviso($"Sony: o botão 0x{botao:X4} não respondeu (resposta 0x{r.Codigo:X4}).");
    }
}

/// <summary>
/// Uma webcam (ou dispositivo de vídeo) que o sistema enxerga, com o rótulo para a lista e se é
/// virtual ou infravermelha.
/// </summary>
public sealed record WebcamDisponivel(string Id, string Nome, string Rotulo, bool Virtual, bool Infravermelha);
