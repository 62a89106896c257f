/*
 * Declares the camera library's native functions and decides which copy of its file gets loaded.
 * ConfigurarPasta stores the chosen folder and registers a resolver once per process. The resolver
 * tries PastasCandidatas in order, keeps the first handle that loads and records its path, which
 * VersaoCarregada, CarregadoDeOutroPrograma and PrecisaReiniciar then read. Because the handle is
 * cached, a folder chosen after the first native call only takes effect on the next run. The rest
 * names the library's numeric error, property, command and event codes and turns error codes into
 * messages for staff.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Cabine.App.Camera;

/// <summary>
/// P/Invoke da Canon EDSDK (EDSDK.dll). Lista aqui apenas as funções que o app usa.
/// </summary>
internal static class Edsdk
{
    /// <summary>
    /// The resolver compares incoming library names to this one case-insensitively, so every import
    /// below goes through it.
    /// </summary>
    public const string Dll = "EDSDK.dll";

    /// <summary>Resolve o EDSDK.dll para o caminho configurado. Chamar antes das chamadas Edsdk.</summary>
    public static void ConfigurarPasta(string? pasta)
    {
        // Blank or whitespace input clears the choice, which leaves the app's own folder as the
        // only candidate. The folder is updated on every call, but once a handle is cached the
        // resolver no longer reads it.
        _pastaDll = string.IsNullOrWhiteSpace(pasta) ? null : pasta;
        // SetDllImportResolver throws if a resolver is already set for the assembly, so repeat
        // calls stop here after updating the folder.
        if (_resolvedorRegistrado) return;
        _resolvedorRegistrado = true;

        NativeLibrary.SetDllImportResolver(typeof(Edsdk).Assembly, (nome, assembly, caminho) =>
        {
            // Returning zero for any other library hands it back to the runtime's default search.
            if (!string.Equals(nome, Dll, StringComparison.OrdinalIgnoreCase)) return IntPtr.Zero;
            // Later resolutions reuse the cached handle, so every import binds to the same loaded
            // copy and the origin is logged only once.
            if (_ponteiroCarregado != IntPtr.Zero) return _ponteiroCarregado;
            foreach (var pasta in PastasCandidatas())
            {
                var arquivo = Path.Combine(pasta, Dll);
                // A file that exists but fails to load, for example one built for another
                // architecture, is skipped and the next folder is tried.
                if (File.Exists(arquivo) && NativeLibrary.TryLoad(arquivo, out var lib))
                {
                    _ponteiroCarregado = lib;
                    CaminhoCarregado = arquivo;
                    RegistrarOrigem(arquivo);
                    return lib;
                }
            }
            // With no candidate loaded, zero lets the runtime's default search try instead, and
            // CaminhoCarregado stays null in that case.
            return IntPtr.Zero;
        });
    }

    private static string? _pastaDll;
    private static bool _resolvedorRegistrado;
    /// <summary>
    /// Stays zero until a copy loads; once it is nonzero, it short-circuits every later resolution.
    /// </summary>
    private static IntPtr _ponteiroCarregado;
    /// <summary>
    /// Limits the other-program warning to one per process.
    /// </summary>
    private static bool _avisouOutroPrograma;

    /// <summary>Arquivo de verdade que o SDK carregou.</summary>
    public static string? CaminhoCarregado { get; private set; }

    /// <summary>Versão do arquivo carregado, como registrada nele mesmo.</summary>
    public static string? VersaoCarregada => VersaoDll(CaminhoCarregado);

    /// <summary>Verdadeiro quando o arquivo carregado veio da pasta de outro programa instalado que usa o SDK.</summary>
    public static bool CarregadoDeOutroPrograma =>
        CaminhoCarregado is not null && EhDeOutroPrograma(CaminhoCarregado);

    /// <summary>Registra no log a versão do arquivo e a pasta de origem, uma vez por execução.</summary>
    private static void RegistrarOrigem(string arquivo)
    {
        // Every logging failure is swallowed, so logging can never make the library load fail
        // while the resolver is running.
        try
        {
            Cabine.Core.Infra.Log.Info($"Arquivos da Canon carregados de {arquivo} (versão {VersaoDll(arquivo) ?? "desconhecida"}).");
            if (EhDeOutroPrograma(arquivo) && !_avisouOutroPrograma)
            {
                _avisouOutroPrograma = true;
                Cabine.Core.Infra.Log.Aviso(
                    "Usando os arquivos da Canon de outro programa instalado. Instale a versão do IxtaLia.");
            }
        }
        catch { }
    }

    /// <summary>
    /// Versão do EDSDK.dll. Quando o arquivo não traz versão, cai para a data do arquivo e o tamanho.
    /// </summary>
    public static string? VersaoDll(string? caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return null;
        // Any error reading the file gives null instead of an exception, so screens that show the
        // version just show nothing.
        try
        {
            // FileVersion is read from the file's embedded version resource and is empty when the
            // file carries none.
            var v = System.Diagnostics.FileVersionInfo.GetVersionInfo(caminho).FileVersion;
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            var f = new FileInfo(caminho);
            // Without version text, a file of 1,536,000 bytes is described by its last-write date
            // as dd/MM/yyyy and "1500 KB", because the division truncates. A missing file gives
            // null.
            return f.Exists ? $"arquivo de {f.LastWriteTime:dd/MM/yyyy}, {f.Length / 1024} KB" : null;
        }
        catch { return null; }
    }

    /// <summary>Versão do SDK em disco, mesmo antes de a câmera ser carregada; para a tela e o suporte.</summary>
    public static string? VersaoDll() =>
        VersaoDll(CaminhoCarregado ?? (DllEncontrada(out var c) ? c : null));

    /// <summary>
    /// Diz se esse caminho do EDSDK.dll está na pasta de outro programa instalado.
    /// </summary>
    public static bool EhDeOutroPrograma(string caminho)
    {
        try
        {
            // Both sides go through MesmaPasta, so a relative path or a trailing separator doesn't
            // break the comparison.
            var pasta = MesmaPasta(Path.GetDirectoryName(Path.GetFullPath(caminho)) ?? "");
            // The app's own folder never counts as another program's, even when it sits inside a
            // scanned Program Files root.
            if (string.Equals(MesmaPasta(AppContext.BaseDirectory), pasta, StringComparison.OrdinalIgnoreCase)) return false;
            // Only immediate subfolders of the roots count: a file at <root>\X\EDSDK.dll matches,
            // while one at <root>\X\bin\EDSDK.dll doesn't.
            return PastasDeOutrosProgramas().Any(p =>
                string.Equals(MesmaPasta(p), pasta, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>
    /// Diz se o caminho configurado na tela é diferente da pasta do arquivo que o SDK realmente carregou.
    /// </summary>
    public static bool PrecisaReiniciar(string pastaConfigurada)
    {
        try
        {
            // If nothing has loaded yet or no folder is set, there is nothing to compare, so no
            // restart is requested.
            if (CaminhoCarregado is null || string.IsNullOrWhiteSpace(pastaConfigurada)) return false;
            var carregada = MesmaPasta(Path.GetDirectoryName(Path.GetFullPath(CaminhoCarregado)) ?? "");
            // Because the resolver keeps its first handle, a folder that differs from the loaded
            // one only takes effect after the app restarts.
            return !string.Equals(MesmaPasta(pastaConfigurada), carregada, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Expands to an absolute path and strips trailing separators, so "C:\Cabine\" and "C:\Cabine"
    /// compare equal. AppContext.BaseDirectory ends with a separator, so the strip matters.
    /// </summary>
    private static string MesmaPasta(string pasta) =>
        Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>Ordem em que o SDK é procurado: a escolhida na tela de configuração primeiro.</summary>
    public static IEnumerable<string> PastasCandidatas()
    {
        // A blank configured folder is skipped, so the app's own folder becomes the first and only
        // candidate.
        if (!string.IsNullOrWhiteSpace(_pastaDll)) yield return _pastaDll!;
        yield return AppContext.BaseDirectory;
    }

    private static List<string>? _pastasDeOutrosProgramas;
    private static IEnumerable<string> PastasDeOutrosProgramas()
    {
        // The list is built on first use and cached for the whole process, so a program installed
        // afterwards isn't seen until restart.
        if (_pastasDeOutrosProgramas is not null) return _pastasDeOutrosProgramas;
        var lista = new List<string>();
        // Blank special-folder results are dropped, and Distinct removes the duplicate when both
        // roots resolve to the same path.
        foreach (var raiz in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        }.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A listing error in one root throws away that root's results and moves on to the next
            // root.
            try { lista.AddRange(Directory.EnumerateDirectories(raiz!).Where(p => File.Exists(Path.Combine(p, Dll)))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The cache holds the list even when it is empty, so a machine with no other copies
        // doesn't rescan on every check.
        return _pastasDeOutrosProgramas = lista;
    }

    /// <summary>Procura o EDSDK.dll nas pastas candidatas, sem carregá-lo.</summary>
    public static bool DllEncontrada(out string? caminho)
    {
        // Uses the same order as the resolver, so the result is the file the resolver would try
        // first. Whether that file actually loads is not checked here.
        foreach (var pasta in PastasCandidatas())
        {
            if (File.Exists(Path.Combine(pasta, Dll)))
            {
                caminho = Path.Combine(pasta, Dll);
                return true;
            }
        }
        caminho = null;
        return false;
    }

    // Códigos de erro EDS_ERR_* traduzidos para o lojista, em português e sem código técnico,
    // porque o que aparece na tela chega ao atendente e ele não é programador.
    public const uint ErrOk = 0x00000000;
    public const uint ErrInternalError = 0x00000002;
    public const uint ErrDeviceNotFound = 0x00000080;
    public const uint ErrDeviceBusy = 0x00000081;
    public const uint ErrDeviceMemoryFull = 0x00000084;
    public const uint ErrDeviceDialChanged = 0x0000008A;
    public const uint ErrCommPortInUse = 0x000000C0;
    public const uint ErrCommDisconnected = 0x000000C1;
    public const uint ErrCommDeviceIncompatible = 0x000000C2;
    public const uint ErrCommUsbBusErr = 0x000000C4;
    public const uint ErrSessionNotOpen = 0x00002003;
    public const uint ErrObjectNotReady = 0x0000A102;
    public const uint ErrTakePictureAfNg = 0x00008D01;
    public const uint ErrTakePictureMirrorUpNg = 0x00008D03;
    public const uint ErrTakePictureSensorCleaningNg = 0x00008D04;
    public const uint ErrTakePictureNoCardNg = 0x00008D06;
    public const uint ErrTakePictureCardNg = 0x00008D07;
    public const uint ErrTakePictureCardProtectNg = 0x00008D08;
    public const uint ErrTakePictureStroboChargeNg = 0x00008D0A;
    public const uint ErrTakePictureNoLensNg = 0x00008D0B;
    public const uint ErrTakePictureSpecialMovieModeNg = 0x00008D0C;
    public const uint ErrTakePictureLvRelProhibitNg = 0x00008D0D;
    public const uint ErrTakePictureMovieModeNg = 0x00008D0E;
    public const uint ErrTakePictureRetractedLensNg = 0x00008D0F;

    /// <summary>
    /// An unlisted code falls back to its hex value padded to eight digits, so 0x1234 becomes "erro
    /// 0x00001234". Both movie-mode codes share one message.
    /// </summary>
    public static string DescreverErro(uint codigo) => codigo switch
    {
        ErrOk => "ok",
        ErrInternalError => "a câmera não respondeu; desligue e ligue a câmera",
        ErrCommDeviceIncompatible => "este modelo de câmera não é compatível",
        ErrDeviceMemoryFull => "a memória da câmera está cheia; espere um pouco",
        ErrDeviceDialChanged => "o seletor de modos foi girado; deixe em M",
        ErrTakePictureMirrorUpNg => "o espelho da câmera está levantado; desligue a trava do espelho",
        ErrTakePictureSensorCleaningNg => "a câmera está limpando o sensor; espere",
        ErrTakePictureCardProtectNg => "o cartão está travado; destrave a chave do cartão",
        ErrDeviceNotFound => "câmera não encontrada",
        ErrDeviceBusy => "câmera ocupada",
        ErrCommPortInUse => "a câmera está em uso por outro programa (feche os outros programas da câmera)",
        ErrCommDisconnected => "câmera desconectada",
        ErrCommUsbBusErr => "erro no cabo USB",
        ErrSessionNotOpen => "sessão com a câmera não está aberta",
        ErrTakePictureAfNg => "a câmera não conseguiu focar",
        ErrTakePictureNoCardNg => "a câmera pede cartão: coloque um cartão ou ligue 'Disparar sem cartão' no menu da câmera",
        ErrTakePictureCardNg => "problema no cartão de memória",
        ErrTakePictureStroboChargeNg => "o flash ainda está carregando",
        ErrTakePictureNoLensNg => "lente ausente ou recolhida",
        ErrTakePictureSpecialMovieModeNg => "a câmera está em modo vídeo; gire o seletor de modos para M (foto)",
        ErrTakePictureMovieModeNg => "a câmera está em modo vídeo; gire o seletor de modos para M (foto)",
        ErrTakePictureRetractedLensNg => "a lente está recolhida; gire o anel de zoom para abrir a lente",
        ErrTakePictureLvRelProhibitNg => "a câmera não permite fotografar com a imagem ao vivo neste modo",
        _ => $"erro 0x{codigo:X8}"
    };

    /// <summary>
    /// Diz se um erro do SDK é de conexão (cabo, porta USB, câmera sumiu), o mesmo caso do aviso
    /// "a câmera não está mais conectada". Erros de modo, cartão e foco ficam de fora porque a
    /// câmera respondeu e o atendente precisa é resolver o que ela pediu, não reconectar o cabo.
    /// </summary>
    public static bool ErroDeConexao(uint codigo) => codigo switch
    {
        ErrDeviceNotFound => true,
        ErrCommDisconnected => true,
        ErrCommUsbBusErr => true,
        ErrSessionNotOpen => true,
        _ => false
    };

    /// <summary>
    /// Property ids passed as the propriedade argument of EdsGetPropertyData, EdsSetPropertyData
    /// and EdsGetPropertyDesc.
    /// </summary>
    public const uint PropProductName = 0x00000002;
    public const uint PropBatteryLevel = 0x00000008;
    public const uint PropSaveTo = 0x0000000B;
    public const uint PropImageQuality = 0x00000100;
    public const uint PropWhiteBalance = 0x00000106;
    public const uint PropColorTemperature = 0x00000107;
    public const uint PropPictureStyle = 0x00000114;
    public const uint PropAeMode = 0x00000400;
    public const uint PropFixedMovie = 0x01000422;
    public const uint PropExposureCompensation = 0x00000407;
    public const uint PropAeModeSelect = 0x00000436;
    public const uint ModoVideo = 20;
    public const uint ModoFotoNoVideo = 21;
    public const uint PropDriveMode = 0x00000401;   // tipo de disparo (Single, Timer 10s, Timer 2s)
    public const uint PropAFMode = 0x00000404;       // modo de foco (One Shot, AF Servo, Manual)
    public const uint PropTempStatus = 0x01000415;   // temperatura do sensor
    public const uint PropIsoSpeed = 0x00000402;      // sensibilidade
    public const uint PropAv = 0x00000405;            // abertura
    public const uint PropTv = 0x00000406;            // velocidade do obturador
    public const uint PropLensStatus = 0x00000416;    // estado da lente
    public const uint PropEvfOutputDevice = 0x00000500; // para onde a imagem ao vivo vai (2 = PC, 1 = TFT)
    public const uint PropEvfMode = 0x00000501;         // se a imagem ao vivo está ligada
    public const uint SaveToHost = 0x00000002;
    public const uint SaveToBoth = 0x00000003;
    public const uint EvfOutputDevicePc = 0x00000002;
    public const uint EvfOutputDeviceTft = 0x00000001;
    public const uint SaveToCamera = 0x00000001;
    public const uint BateriaNaTomada = 0xFFFFFFFF;

    /// <summary>
    /// Command ids for EdsSendCommand. The int constants that follow are values for its int
    /// parameter.
    /// </summary>
    public const uint CmdTakePicture = 0;
    public const uint CmdExtendShutDownTimer = 1;
    public const uint CmdPressShutterButton = 4;
    public const uint CmdMovieSelectSwOn = 263;
    public const uint CmdMovieSelectSwOff = 264;
    public const uint CmdSetRemoteShootingMode = 271;
    public const int RemoteShootingModeStop = 0;
    public const int RemoteShootingModeStart = 1;
    public const int ShutterOff = 0;
    public const int ShutterHalfway = 1;
    public const int ShutterCompletely = 3;
    /// <summary>
    /// OR-ing adds a high flag bit to the full-press value: 3 | 0x10000 = 0x10003.
    /// </summary>
    public const int ShutterCompletelyNonAf = ShutterCompletely | 0x00010000;

    /// <summary>
    /// Command values for EdsSendStatusCommand.
    /// </summary>
    public const uint StatusUiLock = 0;
    public const uint StatusUiUnlock = 1;

    /// <summary>
    /// Event ids that the handler delegates below receive in their evento argument.
    /// </summary>
    public const uint ObjectEventAll = 0x00000200;
    public const uint ObjectEventDirItemRequestTransfer = 0x00000208;
    public const uint StateEventAll = 0x00000300;
    public const uint StateEventShutdown = 0x00000301;
    public const uint StateEventWillSoonShutDown = 0x00000303;
    public const uint StateEventCaptureError = 0x00000305;
    public const uint StateEventInternalError = 0x00000306;
    public const uint PropertyEventAll = 0x00000100;

    /// <summary>
    /// Callbacks use StdCall to match the library. The marshaler doesn't keep a delegate alive
    /// after registration, so the caller must hold a reference for as long as the camera can call
    /// back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint ObjectEventHandler(uint evento, IntPtr referencia, IntPtr contexto);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint PropertyEventHandler(uint evento, uint propriedade, uint parametro, IntPtr contexto);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate uint StateEventHandler(uint evento, uint parametro, IntPtr contexto);

    /// <summary>
    /// Passed by value to EdsSetCapacity as three consecutive 32-bit ints, so the field order must
    /// not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct EdsCapacity
    {
        public int NumberOfFreeClusters;
        public int BytesPerSector;
        public int Reset;
    }

    /// <summary>
    /// Informação do dispositivo anunciado pela câmera.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct EdsDeviceInfo
    {
        /// <summary>
        /// Marshaled as a fixed inline 256-character ANSI buffer, so the struct size never depends
        /// on the text and longer text is cut off.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string PortName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DeviceDescription;
        public uint DeviceSubType;
        public uint Reserved;
    }

    /// <summary>
    /// Informação devolvida por EdsGetDirectoryItemInfo, em especial o tamanho do arquivo a baixar.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 4)]
    public struct EdsDirectoryItemInfo
    {
        /// <summary>
        /// With Pack = 4, the 4-byte fields follow the 8-byte Size without extra alignment. The
        /// field order and types must match the library's layout, or every later field is read from
        /// the wrong offset.
        /// </summary>
        public ulong Size;
        public int IsFolder;       // BOOL: 1 para pasta, 0 para arquivo
        public uint GroupId;
        public uint Option;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string FileName;
        public uint Format;
        public uint DateTime;
    }

    /// <summary>
    /// EdsPropertyDesc do header: Form (lista/range), Access (read/write/read-only), NumElements e
    /// PropDesc como array fixo de 128 valores.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct EdsPropertyDesc
    {
        public int Form;
        public int Access;
        public int NumElements;
        /// <summary>
        /// Always marshaled as a fixed 128-int inline buffer, whatever NumElements holds.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public int[] PropDesc;
    }

    /// <summary>
    /// Every import returns the library's uint error code, which callers compare with ErrOk or pass
    /// to DescreverErro. The first call binds through the resolver, so ConfigurarPasta must run
    /// before it.
    /// </summary>
    [DllImport(Dll)]
    public static extern uint EdsInitializeSDK();

    [DllImport(Dll)]
    public static extern uint EdsTerminateSDK();

    [DllImport(Dll)]
    public static extern uint EdsGetCameraList(out IntPtr lista);

    [DllImport(Dll)]
    public static extern uint EdsGetChildCount(IntPtr referencia, out int quantidade);

    [DllImport(Dll)]
    public static extern uint EdsGetChildAtIndex(IntPtr referencia, int indice, out IntPtr filho);

    [DllImport(Dll)]
    public static extern uint EdsRelease(IntPtr referencia);

    [DllImport(Dll)]
    public static extern uint EdsGetDeviceInfo(IntPtr camera, out EdsDeviceInfo info);

    [DllImport(Dll)]
    public static extern uint EdsOpenSession(IntPtr camera);

    [DllImport(Dll)]
    public static extern uint EdsCloseSession(IntPtr camera);

    [DllImport(Dll)]
    public static extern uint EdsSendCommand(IntPtr camera, uint comando, int parametro);

    /// <summary>Envia um comando de estado à câmera (por exemplo, travar ou destravar a interface dela).</summary>
    [DllImport(Dll)]
    public static extern uint EdsSendStatusCommand(IntPtr camera, uint comando, int parametro);

    /// <summary>Diz à câmera o quanto de espaço resta no destino das fotos.</summary>
    [DllImport(Dll)]
    public static extern uint EdsSetCapacity(IntPtr camera, EdsCapacity capacidade);

    /// <summary>
    /// The by-ref uint form fits properties whose value is a single 32-bit number.
    /// </summary>
    [DllImport(Dll)]
    public static extern uint EdsSetPropertyData(IntPtr referencia, uint propriedade, int parametro, int tamanho, ref uint dado);

    [DllImport(Dll)]
    public static extern uint EdsGetPropertyData(IntPtr referencia, uint propriedade, int parametro, int tamanho, out uint dado);

    /// <summary>
    /// For values that don't fit a uint, the caller passes its own buffer of tamanho bytes.
    /// </summary>
    [DllImport(Dll)]
    public static extern uint EdsGetPropertyData(IntPtr referencia, uint propriedade, int parametro, int tamanho, IntPtr dado);

    /// <summary>
    /// The delegates passed to these three registration calls are held by native code, so the
    /// keep-alive rule on the delegate types applies to them.
    /// </summary>
    [DllImport(Dll)]
    public static extern uint EdsSetObjectEventHandler(IntPtr camera, uint evento, ObjectEventHandler tratador, IntPtr contexto);

    [DllImport(Dll)]
    public static extern uint EdsSetCameraStateEventHandler(IntPtr camera, uint evento, StateEventHandler tratador, IntPtr contexto);

    [DllImport(Dll)]
    public static extern uint EdsSetPropertyEventHandler(IntPtr camera, uint evento, PropertyEventHandler tratador, IntPtr contexto);

    [DllImport(Dll)]
    public static extern uint EdsGetPropertyDesc(IntPtr referencia, uint propriedade, out EdsPropertyDesc descricao);

    [DllImport(Dll)]
    public static extern uint EdsGetDirectoryItemInfo(IntPtr item, out EdsDirectoryItemInfo info);

    /// <summary>
    /// EdsDownload fills the stream handle created here, and EdsGetPointer and EdsGetLength then
    /// expose its bytes.
    /// </summary>
    [DllImport(Dll)]
    public static extern uint EdsCreateMemoryStream(ulong tamanho, out IntPtr fluxo);

    [DllImport(Dll)]
    public static extern uint EdsGetPointer(IntPtr fluxo, out IntPtr ponteiro);

    [DllImport(Dll)]
    public static extern uint EdsGetLength(IntPtr fluxo, out ulong tamanho);

    [DllImport(Dll)]
    public static extern uint EdsDownload(IntPtr item, ulong tamanho, IntPtr fluxo);

    [DllImport(Dll)]
    public static extern uint EdsDownloadComplete(IntPtr item);

    [DllImport(Dll)]
    public static extern uint EdsDownloadCancel(IntPtr item);

    /// <summary>
    /// The live-view image ref is built over a stream, and EdsDownloadEvfImage fills that ref.
    /// </summary>
    [DllImport(Dll)]
    public static extern uint EdsCreateEvfImageRef(IntPtr fluxo, out IntPtr imagemEvf);

    [DllImport(Dll)]
    public static extern uint EdsDownloadEvfImage(IntPtr camera, IntPtr imagemEvf);
}
