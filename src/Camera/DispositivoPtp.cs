/*
 * Opens a camera through Windows Portable Devices and exchanges picture-transfer operations with
 * it in three ways: a bare command, a command followed by a chunked read, or a command followed by
 * a single write. Every exchange goes through Enviar, which sends a values packet built by
 * NovoValores and Parametros, releases that packet and turns a negative result into a
 * COMException. Reads and writes open a transfer whose context string is carried into each data
 * step and into the closing command sent by Terminar, and that closing response becomes the
 * RespostaPtp. Listar works without an open instance, asking the device manager for ids, names and
 * manufacturers. Dispose closes the shared device once, after which every command fails.
 */
using System.Runtime.CompilerServices;
using System.IO;
using System.Runtime.InteropServices;
using Cabine.Core.Camera;

namespace Cabine.App.Camera;

/// <summary>Liga ao aparelho pela rota do Windows para câmeras e celulares e troca comandos com ele.</summary>
public sealed class DispositivoPtp : IDisposable
{
    /// <summary>
    /// CategoriaMtp groups the operation packet keys and is also the value sent under
    /// ComandoCategoria; CategoriaComando groups the command header keys; Cliente groups the client
    /// description keys passed to Open.
    /// </summary>
    private static readonly Guid CategoriaMtp = new("4d545058-1a2e-4106-a357-771e0819fc56");
    private static readonly Guid CategoriaComando = new("f0422a9c-5dc8-4440-b5bd-5df28835658a");
    private static readonly Guid Cliente = new("204d9f0c-2292-4080-9f42-40664e70f859");

    /// <summary>
    /// A GUID followed by a number, passed by reference as the key of every value read or written
    /// through the COM interfaces below.
    /// </summary>
    private readonly struct ChavePropriedade(Guid formato, uint id)
    {
        public readonly Guid Formato = formato;
        public readonly uint Id = id;
    }

    // O comando do aparelho.
    private static readonly ChavePropriedade ComandoCategoria = new(CategoriaComando, 1001);
    private static readonly ChavePropriedade ComandoId = new(CategoriaComando, 1002);
    private static readonly ChavePropriedade ComandoResultado = new(CategoriaComando, 1003);
    // O pacote da operação.
    private static readonly ChavePropriedade CodigoOperacao = new(CategoriaMtp, 1001);
    private static readonly ChavePropriedade ParametrosOperacao = new(CategoriaMtp, 1002);
    private static readonly ChavePropriedade CodigoResposta = new(CategoriaMtp, 1003);
    private static readonly ChavePropriedade ParametrosResposta = new(CategoriaMtp, 1004);
    /// <summary>
    /// The context string returned when a transfer starts; it must be sent unchanged with every
    /// data step and with the closing command so they all belong to the same transfer.
    /// </summary>
    private static readonly ChavePropriedade ContextoTransferencia = new(CategoriaMtp, 1006);
    private static readonly ChavePropriedade TamanhoTotal = new(CategoriaMtp, 1007);
    /// <summary>
    /// BytesParaLer is the size asked for in one read step, while BytesLidos is what the response
    /// reports as actually read.
    /// </summary>
    private static readonly ChavePropriedade BytesParaLer = new(CategoriaMtp, 1008);
    private static readonly ChavePropriedade BytesLidos = new(CategoriaMtp, 1009);
    private static readonly ChavePropriedade BytesParaEscrever = new(CategoriaMtp, 1010);
    private static readonly ChavePropriedade DadosTransferencia = new(CategoriaMtp, 1012);
    private static readonly ChavePropriedade TamanhoIdeal = new(CategoriaMtp, 1013);

    // Os comandos da categoria MTP do Windows.
    private const uint SemDados = 12, ComDadosParaLer = 13, ComDadosParaEscrever = 14;
    /// <summary>
    /// A read or write runs in this order: a start command (ComDadosParaLer or
    /// ComDadosParaEscrever), then LerDados or EscreverDados steps, then FimTransferencia.
    /// </summary>
    private const uint LerDados = 15, EscreverDados = 16, FimTransferencia = 17;
    /// <summary>
    /// 268435456 bytes; caps both a declared transfer size and a read of unknown size.
    /// </summary>
    private const int MaiorLeitura = 256 * 1024 * 1024;

    /// <summary>
    /// Null before a successful Open and after Dispose; Enviar checks it before every command.
    /// </summary>
    private IPortableDevice? _dispositivo;

    /// <summary>Abre o aparelho para falar a linguajem da câmera.</summary>
    public DispositivoPtp(string id)
    {
        // Id is set first and keeps the string given, while _dispositivo is only set once Open
        // succeeds.
        Id = id;
        IPortableDeviceValues valores = NovoValores();
        valores.SetStringValue(new ChavePropriedade(Cliente, 2), "IxtaLia");
        valores.SetUnsignedIntegerValue(new ChavePropriedade(Cliente, 3), 1); // versão principal
        valores.SetUnsignedIntegerValue(new ChavePropriedade(Cliente, 4), 0); // versão secundária
        valores.SetUnsignedIntegerValue(new ChavePropriedade(Cliente, 5), 0); // revisão
        // Client value under key 8 is 131072.
        valores.SetUnsignedIntegerValue(new ChavePropriedade(Cliente, 8), 128 * 1024);
        try
        {
            var d = (IPortableDevice)Activator.CreateInstance(
                Type.GetTypeFromCLSID(new Guid("f7c0039a-4762-488a-b4b3-760ef9a1ba9b"))!)!;
            // If Open fails the new device object is released before the exception leaves the
            // constructor, so nothing stays held.
            try { d.Open(id, valores); }
            catch { Marshal.ReleaseComObject(d); throw; }
            // Reached only after Open returned without error.
            _dispositivo = d;
        }
        finally { Marshal.ReleaseComObject(valores); }
    }

    /// <summary>O nome do aparelho no Windows.</summary>
    public string Id { get; }

    /// <summary>Os aparelhos ligados que sabem falar a linguajem da câmera, pela sua conta.</summary>
    /// <remarks>A contagem é perguntada duas vezes: a página pede o tamanho da lista com quantidade zero, por imposição do próprio Windows.</remarks>
    public static List<DispositivoUsb> Listar()
    {
        var resultado = new List<DispositivoUsb>();
        var gerente = (IPortableDeviceManager)Activator.CreateInstance(
            Type.GetTypeFromCLSID(new Guid("0af10cec-2ecd-4b92-9581-34f6ae0637f3"))!)!;
        try
        {
            // Refreshing first makes devices plugged in since the last call show up in the count.
            gerente.RefreshDeviceList();
            uint quantos = 0;
            gerente.GetDevices(IntPtr.Zero, ref quantos);
            // With no devices, returns the empty list without allocating the pointer block.
            if (quantos == 0) return resultado;
            var ids = new IntPtr[(int)quantos];
            // One pointer-sized slot per device; the second GetDevices call fills each slot with a
            // pointer to an id string.
            var mapa = Marshal.AllocHGlobal(IntPtr.Size * (int)quantos);
            try { gerente.GetDevices(mapa, ref quantos); Marshal.Copy(mapa, ids, 0, (int)quantos); }
            finally { Marshal.FreeHGlobal(mapa); }
            // Take uses the count from the second GetDevices call, so only filled slots are read.
            foreach (IntPtr ponteiro in ids.Take((int)quantos))
            {
                string id = Marshal.PtrToStringUni(ponteiro) ?? "";
                // Each id string handed back by the manager is freed right after it is copied into
                // a managed string.
                Marshal.FreeCoTaskMem(ponteiro);
                // Empty ids are skipped and never reach the result.
                if (id.Length == 0) continue;
                // Passes the id, the friendly name (qual 0) and the manufacturer (qual 1), with
                // empty text where Texto returns null.
                resultado.Add(new DispositivoUsb(id, Texto(gerente, id, 0) ?? "", Texto(gerente, id, 1) ?? ""));
            }
        }
        finally { Marshal.ReleaseComObject(gerente); }
        return resultado;
    }

    /// <summary>
    /// qual 0 asks for the friendly name, any other value for the manufacturer; a COMException from
    /// either call gives null, so a device that does not answer is still listed.
    /// </summary>
    private static string? Texto(IPortableDeviceManager gerente, string id, int qual)
    {
        try
        {
            uint tamanho = 0;
            // A null buffer only reports the length needed, in characters.
            if (qual == 0) gerente.GetDeviceFriendlyName(id, IntPtr.Zero, ref tamanho);
            else gerente.GetDeviceManufacturer(id, IntPtr.Zero, ref tamanho);
            if (tamanho == 0) return null;
            // Two bytes per character, since the text is UTF-16; for example a length of 20
            // allocates 40 bytes.
            var buffer = Marshal.AllocHGlobal((int)tamanho * 2);
            try
            {
                if (qual == 0) gerente.GetDeviceFriendlyName(id, buffer, ref tamanho);
                else gerente.GetDeviceManufacturer(id, buffer, ref tamanho);
                // Reads up to the first null character written by the manager.
                return Marshal.PtrToStringUni(buffer);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch (COMException) { return null; }
    }

    /// <summary>Manda um comando sem pedido de texto e sem resposta de texto.</summary>
    public RespostaPtp Comando(ushort operacao, params uint[] parametros)
    {
        // SemDados sends the operation with no data phase, so the result carries an empty data
        // array.
        IPortableDeviceValues r = Enviar(Parametros(SemDados, operacao, parametros));
        try { return new RespostaPtp(Resposta(r), ParametrosDe(r), []); }
        finally { Marshal.ReleaseComObject(r); }
    }

    /// <summary>Manda um comando e recebe uma continuação: arquivo, lista ou texto do aparelho.</summary>
    public RespostaPtp Ler(ushort operacao, params uint[] parametros)
    {
        IPortableDeviceValues r = Enviar(Parametros(ComDadosParaLer, operacao, parametros));
        string contexto; ulong total; uint ideal;
        try
        {
            // Context, declared size and preferred chunk size are read from the start response
            // before it is released.
            r.GetStringValue(in ContextoTransferencia, out contexto);
            total = PegarU64(r, TamanhoTotal);
            ideal = PegarU32(r, TamanhoIdeal);
        }
        finally { Marshal.ReleaseComObject(r); }
        // A declared size above MaiorLeitura closes the transfer before throwing; uint.MaxValue is
        // left through as an unknown size. For example 314572800 bytes is refused, while
        // 4294967295 is read until the camera stops.
        if (total > MaiorLeitura && total != uint.MaxValue) { Terminar(contexto); throw new COMException($"A câmera mandou um tamanho inválido ({total} bytes)."); }
        // A câmera diz o tamanho ideal de cada pedaço; em falta, 256 KiB.
        uint pedido = ideal is >= 4096 and <= 8388608 ? ideal : 256 * 1024;
        // Any size below uint.MaxValue counts as known; the check above already keeps it within
        // MaiorLeitura, so the int cast for the capacity cannot overflow.
        bool comTamanho = total < uint.MaxValue;
        var buffer = new MemoryStream(comTamanho ? (int)total : 1024 * 1024);
        try
        {
            // A declared size of 0 skips reading and goes straight to closing; an unknown size
            // loops until the camera reports zero bytes or the cap is passed.
            while (total > 0 && (!comTamanho || buffer.Length < (long)total))
            {
                // The last step asks only for what remains: with total 600000 and pedido 262144
                // the steps ask 262144, 262144 and then 75712.
                uint quanto = comTamanho ? (uint)Math.Min(pedido, total - (ulong)buffer.Length) : pedido;
                var pacote = NovoValores();
                pacote.SetGuidValue(in ComandoCategoria, CategoriaMtp);
                pacote.SetUnsignedIntegerValue(in ComandoId, LerDados);
                pacote.SetStringValue(in ContextoTransferencia, contexto);
                pacote.SetUnsignedIntegerValue(in BytesParaLer, quanto);
                var novo = new byte[quanto];
                // The empty array of the requested size is sent along as the buffer the step is to
                // fill.
                pacote.SetBufferValue(in DadosTransferencia, novo, quanto);

                IPortableDeviceValues leitura = Enviar(pacote);
                try
                {
                    uint lido = PegarU32(leitura, BytesLidos);
                    // Zero bytes read ends the loop, which is how a read of unknown size finishes.
                    if (lido == 0) break;
                    leitura.GetBufferValue(in DadosTransferencia, out IntPtr dados, out uint cabe);
                    try
                    {
                        // Copies no more than both the reported count and the returned buffer size
                        // allow.
                        int length = (int)Math.Min(lido, cabe);
                        var tomado = new byte[length];
                        Marshal.Copy(dados, tomado, 0, length);
                        buffer.Write(tomado, 0, length);
                    }
                    finally { Marshal.FreeCoTaskMem(dados); }
                    // Only reads of unknown size can pass the cap; the loop stops and the bytes
                    // already gathered are returned.
                    if (buffer.Length > MaiorLeitura) break;
                }
                finally { Marshal.ReleaseComObject(leitura); }
            }
        }
        catch { TerminarSemFalhar(contexto); throw; }
        // The closing response supplies the code and parameters, and the gathered bytes are
        // attached as Dados.
        return Terminar(contexto) with { Dados = buffer.ToArray() };
    }

    /// <summary>Manda um comando com um bloco de dados para a câmera.</summary>
    public RespostaPtp Escrever(ushort operacao, byte[] dados, params uint[] parametros)
    {
        var pacote = Parametros(ComDadosParaEscrever, operacao, parametros);
        // The whole data length is declared in the start command.
        pacote.SetUnsignedLargeIntegerValue(in TamanhoTotal, (ulong)dados.Length);
        IPortableDeviceValues r = Enviar(pacote);
        string contexto;
        try { r.GetStringValue(in ContextoTransferencia, out contexto); }
        finally { Marshal.ReleaseComObject(r); }
        // With an empty array no write step is sent; only the closing command follows.
        if (dados.Length > 0)
        {
            var pedaco = NovoValores();
            pedaco.SetGuidValue(in ComandoCategoria, CategoriaMtp);
            pedaco.SetUnsignedIntegerValue(in ComandoId, EscreverDados);
            pedaco.SetStringValue(in ContextoTransferencia, contexto);
            // The whole array goes in one write step, not in chunks.
            pedaco.SetUnsignedIntegerValue(in BytesParaEscrever, (uint)dados.Length);
            pedaco.SetBufferValue(in DadosTransferencia, dados, (uint)dados.Length);
            // Enviar releases pedaco itself; the step's response is released at once because only
            // the closing response matters.
            try { Marshal.ReleaseComObject(Enviar(pedaco)); }
            catch { TerminarSemFalhar(contexto); throw; }
        }
        return Terminar(contexto);
    }

    /// <summary>
    /// Used inside catch blocks so that a failure while closing does not replace the exception
    /// being rethrown.
    /// </summary>
    private void TerminarSemFalhar(string contexto)
    {
        try { Terminar(contexto); }
        catch (COMException) { /* O aparelho já saiu antes da hora; Terminar já soltou o COM. */ }
    }

    /// <summary>
    /// Sends FimTransferencia for the given context; the RespostaPtp built from this response is
    /// what Comando-style results look like, with empty data.
    /// </summary>
    private RespostaPtp Terminar(string contexto)
    {
        IPortableDeviceValues v = NovoValores();
        v.SetGuidValue(in ComandoCategoria, CategoriaMtp);
        v.SetUnsignedIntegerValue(in ComandoId, FimTransferencia);
        v.SetStringValue(in ContextoTransferencia, contexto);
        IPortableDeviceValues r = Enviar(v);
        try { return new RespostaPtp(Resposta(r), ParametrosDe(r), []); }
        finally { Marshal.ReleaseComObject(r); }
    }

    /// <summary>
    /// Builds the start packet for an operation, with each parameter added as a 32-bit unsigned
    /// value in the order given.
    /// </summary>
    private static IPortableDeviceValues Parametros(uint comando, ushort operacao, uint[] parametros)
    {
        var pacote = NovoValores();
        pacote.SetGuidValue(in ComandoCategoria, CategoriaMtp);
        pacote.SetUnsignedIntegerValue(in ComandoId, comando);
        pacote.SetUnsignedIntegerValue(in CodigoOperacao, operacao);
        var lista = (IPortableDevicePropVariantCollection)Activator.CreateInstance(
            Type.GetTypeFromCLSID(new Guid("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9"))!)!;
        foreach (uint p in parametros)
        {
            var variante = new ValorVariante { Tipo = 19 /* VT_UI4 */, Numero = p }; // o Add copia o valor, não guarda a variante.
            lista.Add(ref variante);
        }
        pacote.SetIPortableDevicePropVariantCollectionValue(in ParametrosOperacao, lista);
        // The local reference to the collection is released once it is stored in the packet.
        Marshal.ReleaseComObject(lista);
        return pacote;
    }

    /// <summary>
    /// Every packet given here is released, whether the command succeeds or fails, so callers must
    /// not use it afterwards.
    /// </summary>
    private IPortableDeviceValues Enviar(IPortableDeviceValues parametros)
    {
        // The field is read once so the null check and the call use the same reference even if
        // Dispose runs meanwhile.
        IPortableDevice? dispositivo = _dispositivo;
        if (dispositivo == null) throw new COMException("A câmera foi fechada.");
        try
        {
            dispositivo.SendCommand(0, parametros, out IPortableDeviceValues resposta);
            // A response without a result value counts as success (0).
            int codigo; try { resposta.GetErrorValue(in ComandoResultado, out codigo); } catch (COMException) { codigo = 0; }
            // A negative result is raised as a COMException carrying that code, after releasing
            // the response.
            if (codigo < 0)
            {
                Marshal.ReleaseComObject(resposta);
                throw new COMException($"O Windows recusou o comando da câmera (0x{codigo:X8}).", codigo);
            }
            return resposta;
        }
        finally { Marshal.ReleaseComObject(parametros); }
    }

    /// <summary>
    /// A missing response code gives 0; only the low 16 bits of the stored value are kept.
    /// </summary>
    private static ushort Resposta(IPortableDeviceValues r)
    {
        try { r.GetUnsignedIntegerValue(in CodigoResposta, out uint codigo); return (ushort)codigo; }
        catch (COMException) { return 0; }
    }

    /// <summary>
    /// A missing parameter list gives an empty array; each entry is read from Numero whatever its
    /// type tag.
    /// </summary>
    private static uint[] ParametrosDe(IPortableDeviceValues r)
    {
        try
        {
            r.GetIPortableDevicePropVariantCollectionValue(in ParametrosResposta, out IPortableDevicePropVariantCollection lista);
            try
            {
                uint quantos = 0; lista.GetCount(ref quantos);
                var valores = new uint[quantos];
                for (uint n = 0; n < quantos; n++) { ValorVariante v = default; lista.GetAt(n, ref v); valores[n] = v.Numero; }
                return valores;
            }
            finally { Marshal.ReleaseComObject(lista); }
        }
        catch (COMException) { return []; }
    }

    /// <summary>
    /// A missing value gives 0, which Ler treats as no preferred chunk size or no bytes read.
    /// </summary>
    private static uint PegarU32(IPortableDeviceValues r, ChavePropriedade chave)
    {
        try { r.GetUnsignedIntegerValue(in chave, out uint valor); return valor; }
        catch (COMException) { return 0; }
    }

    /// <summary>
    /// A missing value gives 0, which Ler treats as an empty transfer.
    /// </summary>
    private static ulong PegarU64(IPortableDeviceValues r, ChavePropriedade chave)
    {
        try { r.GetUnsignedLargeIntegerValue(in chave, out ulong valor); return valor; }
        catch (COMException) { return 0; }
    }

    /// <summary>
    /// Each call creates a new, empty values object that the caller must release or hand to Enviar.
    /// </summary>
    private static IPortableDeviceValues NovoValores() =>
        (IPortableDeviceValues)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("0c15d503-d017-47ce-9016-7b3f978721cc"))!)!;

    /// <summary>Fecha o aparelho, que sem isso fica trancado para o resto do Windows.</summary>
    public void Dispose()
    {
        // Exchange lets only the first call get the device, so repeated or concurrent Dispose
        // calls close it once.
        IPortableDevice? d = Interlocked.Exchange(ref _dispositivo, null);
        if (d == null) return;
        try { d.Close(); } catch (COMException) { /* O aparelho já saiu da tomada: Close não pode atrapalhar o desligamento. */ }
        Marshal.ReleaseComObject(d);
    }

    /// <summary>
    /// The order of methods in these COM interfaces must follow the native interface exactly, so
    /// none may be moved or removed even if unused here.
    /// </summary>
    [Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143")]
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPortableDeviceValues
    {
        void GetCount(ref uint quantos);
        void GetAt(uint indice, ref ChavePropriedade chave, ref ValorVariante valor);
        void SetValue(in ChavePropriedade chave, ref ValorVariante valor);
        void GetValue(in ChavePropriedade chave, out ValorVariante valor);
        void SetStringValue(in ChavePropriedade chave, [MarshalAs(UnmanagedType.LPWStr)] string valor);
        void GetStringValue(in ChavePropriedade chave, [MarshalAs(UnmanagedType.LPWStr)] out string valor);
        void SetUnsignedIntegerValue(in ChavePropriedade chave, uint valor);
        void GetUnsignedIntegerValue(in ChavePropriedade chave, out uint valor);
        void SetSignedIntegerValue(in ChavePropriedade chave, int valor);
        void GetSignedIntegerValue(in ChavePropriedade chave, out int valor);
        void SetUnsignedLargeIntegerValue(in ChavePropriedade chave, ulong valor);
        void GetUnsignedLargeIntegerValue(in ChavePropriedade chave, out ulong valor);
        void SetSignedLargeIntegerValue(in ChavePropriedade chave, long valor);
        void GetSignedLargeIntegerValue(in ChavePropriedade chave, out long valor);
        void SetFloatValue(in ChavePropriedade chave, float valor);
        void GetFloatValue(in ChavePropriedade chave, out float valor);
        void SetErrorValue(in ChavePropriedade chave, int valor);
        void GetErrorValue(in ChavePropriedade chave, out int valor);
        void SetKeyValue(in ChavePropriedade chave, in ChavePropriedade valor);
        void GetKeyValue(in ChavePropriedade chave, out ChavePropriedade valor);
        void SetBoolValue(in ChavePropriedade chave, int valor);
        void GetBoolValue(in ChavePropriedade chave, out int valor);
        void SetIUnknownValue(in ChavePropriedade chave, [MarshalAs(UnmanagedType.IUnknown)] object valor);
        void GetIUnknownValue(in ChavePropriedade chave, [MarshalAs(UnmanagedType.IUnknown)] out object valor);
        void SetGuidValue(in ChavePropriedade chave, in Guid valor);
        void GetGuidValue(in ChavePropriedade chave, out Guid valor);
        void SetBufferValue(in ChavePropriedade chave, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] valor, uint tamanho);
        void GetBufferValue(in ChavePropriedade chave, out IntPtr valor, out uint tamanho);
        void SetIPortableDeviceValuesValue(in ChavePropriedade chave, IPortableDeviceValues valor);
        void GetIPortableDeviceValuesValue(in ChavePropriedade chave, out IPortableDeviceValues valor);
        void SetIPortableDevicePropVariantCollectionValue(in ChavePropriedade chave, IPortableDevicePropVariantCollection valor);
        void GetIPortableDevicePropVariantCollectionValue(in ChavePropriedade chave, out IPortableDevicePropVariantCollection valor);
    }

    [Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3")]
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPortableDevicePropVariantCollection
    {
        void GetCount(ref uint quantos);
        void GetAt(uint indice, ref ValorVariante valor);
        void Add(ref ValorVariante valor);
    }

    /// <summary>
    /// Only Open, SendCommand and Close are called here; the rest hold their places in the
    /// interface order.
    /// </summary>
    [Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c")]
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPortableDevice
    {
        void Open([MarshalAs(UnmanagedType.LPWStr)] string id, IPortableDeviceValues cliente);
        void SendCommand(uint opcoes, IPortableDeviceValues parametros, out IPortableDeviceValues resultado);
        void Content(out nint conteudo);
        void Capabilities(out nint capacidades);
        void Cancel();
        void Close();
    }

    /// <summary>
    /// Each text method takes a null buffer to report the length needed, as Listar and Texto use
    /// it.
    /// </summary>
    [Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40")]
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPortableDeviceManager
    {
        void GetDevices(nint ids, ref uint quantos);
        void RefreshDeviceList();
        void GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string id, nint nome, ref uint tamanho);
        void GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string id, nint descricao, ref uint tamanho);
        void GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string id, nint fabricante, ref uint tamanho);
    }

    /// <summary>
    /// The type tag sits at offset 0 and the value at offset 8; Numero and Ponteiro share the same
    /// bytes, and only Numero is read or written here.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct ValorVariante
    {
        [FieldOffset(0)] public ushort Tipo;
        [FieldOffset(8)] public uint Numero;
        [FieldOffset(8)] public nint Ponteiro;
    }
}
