/*
 * Runs a cut diagnostic against the photo printer's queues and writes a text report. It picks a
 * local queue with a matching driver that works offline. It converts the two-inch and standard
 * tickets to DEVMODE bytes and finds the byte positions the cut changes; those positions and the
 * two reference arrays drive every later comparison through Descrever. If another matching queue
 * is online, each cut is written as that queue's default and read back, and RestaurarPadrao then
 * puts the earlier default back. Test jobs are sent to the offline copy by several paths, each
 * job's DEVMODE and spool data are read through the spooler and classified, and every test job
 * found is cancelled at the end.
 */
using System.IO;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows.Xps.Serialization;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

/// <summary>
/// Diagnóstico do corte de 2 polegadas na fila da DNP: grava os DEVMODEs em disco, testa o corte no padrão da impressora e manda
/// trabalhos de teste por vários caminhos para uma cópia offline da fila, anotando a configuração que entrou em cada trabalho.
/// </summary>
internal static class VerificacaoCorte
{
    /// <summary>
    /// OpenPrinter takes either a plain queue name or a "queue,Job N" name; LerSpool uses the
    /// second form to open one job's spooled data.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string nome, out nint handle, ref PrinterDefaults padroes);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);

    /// <summary>
    /// DevModeDoTrabalho calls this twice: first with a null buffer to learn the needed size, then
    /// with a buffer of that size.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetJob(nint handle, uint id, uint nivel, nint buffer, uint tamanho, out uint necessario);

    /// <summary>
    /// ReadPrinter returns chunks of the opened job until it fails or reports zero bytes read.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ReadPrinter(nint handle, byte[] buffer, int tamanho, out int lidos);

    /// <param name="pasta">Onde gravar os arquivos e o relatório (criada se não existir).</param>
    /// <param name="jpeg">Uma foto real da cabine, usada nas páginas de teste.</param>
    /// <param name="perfilTirinha">Perfil da tirinha em base64, para testar também por ele.</param>
    public static string Executar(string pasta, string jpeg, string? perfilTirinha = null)
    {
        // The folder is created first because the early exits also write the report through
        // Salvar.
        Directory.CreateDirectory(pasta);
        List<string> linhas = [];
        // Every finding goes both to the report list returned at the end and to the application
        // log, so a run that stops early still leaves a trace.
        void Anotar(string linha)
        {
            linhas.Add(linha);
            Log.Info("Verificação do corte: " + linha);
        }

        using LocalPrintServer servidor = new();
        // The queues are kept in a list so later checks can compare the same objects by reference,
        // and the finally block disposes them together.
        List<PrintQueue> filas = servidor.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local }).ToList();

        // Só conferência: a cópia marcada offline não imprime.
        PrintQueue? offline = filas.FirstOrDefault(f =>
            (f.QueueDriver?.Name ?? "").Contains("DS-RX1", StringComparison.OrdinalIgnoreCase)
            && ReparoImpressora.TrabalhaOffline(f.Name) == true);
        // Without an offline copy the run stops before sending anything, so no test job can reach
        // paper.
        if (offline is null)
        {
            Anotar("Nenhuma cópia da DNP marcada offline: verificação cancelada para não imprimir.");
            return Salvar(pasta, linhas);
        }
        Anotar($"Fila usada (offline, não imprime): {offline.FullName}, porta {offline.QueuePort?.Name}, XPS nativo: {offline.IsXpsDevice}.");

        // True gives the two-inch cut ticket and false the standard one. Both are converted
        // against the same queue, so their DEVMODEs line up byte for byte.
        PrintTicket ticket2 = ServicoImpressao.CriarTicket(offline, true);
        PrintTicket ticketPadrao = ServicoImpressao.CriarTicket(offline, false);
        using PrintTicketConverter conversor = new(offline.Name, PrintTicketConverter.MaxPrintSchemaVersion);
        byte[] dm2 = conversor.ConvertPrintTicketToDevMode(ticket2, BaseDevModeType.UserDefault);
        byte[] dmPadrao = conversor.ConvertPrintTicketToDevMode(ticketPadrao, BaseDevModeType.UserDefault);

        // Only the shared length is compared, so a tail present in only one array is ignored.
        // Example: if the arrays differ only at positions 44 and 212, diferencas is [44, 212] and
        // every later classification looks at just those two offsets.
        List<int> diferencas = Enumerable.Range(0, Math.Min(dm2.Length, dmPadrao.Length))
            .Where(i => dm2[i] != dmPadrao[i]).ToList();
        File.WriteAllBytes(Path.Combine(pasta, "dm_2polegadas.bin"), dm2);
        // Each reference DEVMODE goes through the driver with a zero handle, and the bytes the
        // driver rewrote are counted. A null result is logged and that configuration is skipped.
        foreach ((string nome, byte[] dm) in new (string nome, byte[] dm)[] { ("2 polegadas", dm2), ("padrão", dmPadrao) })
        {
            // Qual DEVMODE o driver devolve depois de receber essa configuração.
            byte[]? processada = PerfisDnp.PassarPeloDriver(nint.Zero, offline.Name, dm);
            if (processada is null)
            {
                Anotar("Driver não processou a configuração " + nome + ".");
                continue;
            }
            File.WriteAllBytes(Path.Combine(pasta, "dm_driver_" + (nome == "padrão" ? "padrao" : "2pol") + ".bin"), processada);
            List<int> mudancas = Enumerable.Range(0, Math.Min(processada.Length, dm.Length)).Where(i => processada[i] != dm[i]).ToList();
            Anotar($"Driver processou {nome}: {processada.Length} bytes, mudou {mudancas.Count} byte(s) " +
                   $"(posições {string.Join(", ", mudancas.Take(30))}).");
        }
        File.WriteAllBytes(Path.Combine(pasta, "dm_padrao.bin"), dmPadrao);
        Anotar($"DEVMODE de referência: {dm2.Length} bytes; o corte muda {diferencas.Count} byte(s) (posições {string.Join(", ", diferencas.Take(12))}).");
        // With no differing byte, Descrever would label every configuration "2 POLEGADAS" because
        // All is true on an empty list. The cuts cannot be told apart, so the run ends here.
        if (diferencas.Count == 0)
        {
            Anotar("O driver não muda nada no DEVMODE com o corte: não dá para conferir por aqui.");
            return Salvar(pasta, linhas);
        }

        // Grava o corte na configuração padrão de uma fila ligada e confere se ficou lá.
        PrintQueue? ligada = filas.FirstOrDefault(f => !ReferenceEquals(f, offline)
            && (f.QueueDriver?.Name ?? "").Contains("DS-RX1", StringComparison.OrdinalIgnoreCase));
        // The online queue is any other matching queue, compared by reference so the offline copy
        // found above is never chosen.
        if (ligada is null)
        {
            Anotar("Nenhuma DNP ligada além da cópia offline: teste do padrão da impressora pulado.");
        }
        else
        {
            // Both are declared outside the try so the finally block can restore and dispose
            // whatever was opened, even when a later step throws.
            PrintQueue? aberta = null;
            PrintTicket? original = null;
            try
            {
                aberta = new PrintQueue(servidor, ligada.Name);
                try
                {
                    using MemoryStream guardado = new();
                    // The current user default is copied to memory before anything changes it. An
                    // empty stream leaves original null, and RestaurarPadrao then writes the
                    // standard cut instead.
                    using (Stream? xml = aberta.UserPrintTicket?.GetXmlStream()) xml?.CopyTo(guardado);
                    if (guardado.Length > 0)
                    {
                        guardado.Position = 0;
                        original = new PrintTicket(guardado);
                    }
                }
                catch (Exception ex) { Anotar("Não foi possível guardar o padrão original da " + aberta.FullName + ": " + ex.Message); }

                // The two-inch cut is written first and the standard cut last, so even before the
                // restore the queue ends on the standard cut when both writes work.
                foreach ((string nome, string corte) in new[] { ("2 polegadas", "CUT_2INCH"), ("padrão", "CUT_STANDARD") })
                {
                    try
                    {
                        // A fresh queue object reads the stored ticket back. The cut counts as
                        // saved only when the write reported success and the cut keyword appears
                        // in the read-back XML.
                        bool gravado = ServicoImpressao.AplicarComoPadrao(aberta, ServicoImpressao.CriarTicket(aberta, corte == "CUT_2INCH"));
                        using PrintQueue confere = new(servidor, aberta.Name);
                        using Stream? xml = confere.UserPrintTicket?.GetXmlStream();
                        bool conferido = xml is not null
                            && new StreamReader(xml).ReadToEnd().Contains(corte, StringComparison.Ordinal);
                        Anotar($"Padrão da {aberta.FullName} com corte {nome}: {(gravado && conferido ? "gravado e conferido" : "FALHOU")}.");
                    }
                    catch (Exception ex) { Anotar($"Padrão da {aberta.FullName} com corte {nome}: FALHOU ({ex.Message})."); }
                }
            }
            catch (Exception ex) { Anotar("Teste do padrão da impressora interrompido: " + ex.Message); }
            finally
            {
                // Devolve à fila o padrão que ela tinha antes do teste.
                RestaurarPadrao(servidor, aberta, original, Anotar);
                aberta?.Dispose();
            }
        }

        // Method 2 replaces the ticket only at this document-sequence level and leaves the other
        // levels as the writer proposes them.
        const PrintTicketLevel NivelEscritor = PrintTicketLevel.FixedDocumentSequencePrintTicket;
        CalibracaoImpressora calibracao = new();
        byte[] foto = File.ReadAllBytes(jpeg);
        // Os trabalhos de teste são apagados da fila ao terminar, para não imprimirem de surpresa.
        List<int> testes = [];
        try
        {
            // Null means no ticket was saved from the printer window, and cases 3 and 4 are then
            // not added.
            PrintTicket? guardado = PerfisDnp.Ticket(offline, perfilTirinha);
            Anotar(guardado is null ? "Sem configuração guardada pela janela da DNP." : "Configuração guardada pela janela: corte " + PerfisDnp.Corte(guardado) + ".");

            // Cada método é um jeito de mandar a página para a mesma fila.
            List<(string nome, int método)> casos =
            [
                ("Cabine verificacao PAGINA", 0),
                ("Cabine verificacao TODOS", 1),
                ("Cabine verificacao TRABALHO", 2),
            ];
            // Os jeitos que usam a configuração da janela só entram quando ela existe.
            if (guardado is not null)
            {
                casos.Add(("Cabine verificacao JANELA", 3));
                casos.Add(("Cabine verificacao GDI", 4));
            }

            // For each case the code snapshots the job ids, sends one page, waits, and takes as
            // its job the id missing from the snapshot.
            foreach ((string nome, int método) in casos)
            {
                List<int> ids = IdsDaFila(offline.Name);
                // The page is laid out with the two-inch ticket; method 3 builds its own page with
                // the saved ticket.
                System.Windows.Media.DrawingVisual pagina = ServicoImpressao.MontarPagina(foto, offline, ticket2, calibracao);
                // The description carries the case name, so each job can be told apart in the
                // queue.
                offline.CurrentJobSettings.Description = nome;
                if (método == 4)
                {
                    // Method 4 decodes the strip profile from base64 and prints through GDI
                    // instead of an XPS writer.
                    ImpressaoGdi.Imprimir(offline.Name, Convert.FromBase64String(perfilTirinha!), foto, nome);
                }
                else if (método == 3)
                {
                    // Method 3 sets the saved ticket as the queue's job ticket and also passes it
                    // to Escrever.
                    offline.CurrentJobSettings.CurrentPrintTicket = guardado!;
                    ServicoImpressao.Escrever(PrintQueue.CreateXpsDocumentWriter(offline), ServicoImpressao.MontarPagina(foto, offline, guardado!, calibracao), guardado!);
                }
                else if (método == 1)
                {
                    // Method 1 sets the ticket on the queue and also returns it for every level
                    // the writer asks about, then gives the queue its ticket back.
                    PrintTicket anterior = offline.CurrentJobSettings.CurrentPrintTicket;
                    offline.CurrentJobSettings.CurrentPrintTicket = ticket2;
                    var escritor = PrintQueue.CreateXpsDocumentWriter(offline);
                    escritor.WritingPrintTicketRequired += delegate (object? a, System.Windows.Documents.Serialization.WritingPrintTicketRequiredEventArgs e) { e.CurrentPrintTicket = ticket2; };
                    escritor.Write(pagina);
                    offline.CurrentJobSettings.CurrentPrintTicket = anterior;
                }
                else if (método == 2)
                {
                    // Method 2 leaves the queue's job ticket unchanged and relies only on the
                    // writer event.
                    var escritor = PrintQueue.CreateXpsDocumentWriter(offline);
                    escritor.WritingPrintTicketRequired += delegate (object? a, System.Windows.Documents.Serialization.WritingPrintTicketRequiredEventArgs e)
                    {
                        if (e.CurrentPrintTicketLevel == NivelEscritor) e.CurrentPrintTicket = ticket2;
                    };
                    escritor.Write(pagina);
                }
                else
                {
                    // Method 0 hands the ticket to Write together with the page.
                    PrintQueue.CreateXpsDocumentWriter(offline).Write(pagina, ticket2);
                }

                // O trabalho pode demorar uns instantes para chegar ao spool.
                Thread.Sleep(1500);
                // Except keeps only the ids that are new since the snapshot. FirstOrDefault yields
                // 0 when nothing arrived, and 0 is treated as a missing job.
                int id = IdsDaFila(offline.Name).Except(ids).FirstOrDefault();
                if (id == 0)
                {
                    Anotar(nome + ": o trabalho não apareceu na fila.");
                    continue;
                }
                testes.Add(id);

                // The job's DEVMODE is judged only on the bytes the cut changes: it matches the
                // two-inch reference, the standard one, or neither.
                byte[]? noTrabalho = DevModeDoTrabalho(offline.Name, id);
                if (noTrabalho is null)
                {
                    Anotar($"{nome}: não foi possível ler a configuração do trabalho {id}.");
                    continue;
                }
                Anotar($"{nome} (trabalho {id}): configuração do trabalho = {Descrever(noTrabalho, 0, diferencas, dm2, dmPadrao)}.");

                byte[]? dados = LerSpool(offline.Name, id);
                if (dados is null) { Anotar(nome + ": não foi possível ler o arquivo do trabalho."); continue; }
                // The file name uses the method number, so each run overwrites the files from
                // spool_0.bin through spool_4.bin.
                File.WriteAllBytes(Path.Combine(pasta, $"spool_{método}.bin"), dados);

                // The queue name in UTF-16 is the search marker, since a DEVMODE begins with the
                // device name in that encoding.
                byte[] nomeFila = System.Text.Encoding.Unicode.GetBytes(offline.Name);
                List<string> diferentes = [];
                // The last occurrence of the marker is taken as the header for the option dump.
                int cabecalho = System.MemoryExtensions.LastIndexOf(dados.AsSpan(), nomeFila);
                if (cabecalho >= 0)
                {
                    // Up to 400 bytes starting 836 past the marker are read as ASCII, with nulls
                    // shown as "|". The text is logged only when it contains CUT, and otherwise
                    // the report says VAZIA.
                    string depois = System.Text.Encoding.ASCII.GetString(dados, Math.Min(cabecalho + 836, dados.Length), Math.Clamp(dados.Length - cabecalho - 836, 0, 400)).Replace('\0', '|');
                    Anotar(nome + ": lista de opções no trabalho: " + (depois.Contains("CUT", StringComparison.Ordinal) ? depois[..Math.Min(depois.Length, 400)] : "VAZIA"));
                    if (cabecalho + 74 < dados.Length)
                        Anotar($"{nome}: marcação do formulário (byte 74) = 0x{dados[cabecalho + 74]:X2}.");
                }

                // Acha em que posições do arquivo do trabalho há uma configuração com o tamanho do DEVMODE de referência.
                for (int i = 0; i + nomeFila.Length < dados.Length; i++)
                {
                    // Each occurrence of the queue name is a candidate start. Candidates too close
                    // to the end are skipped, and each remaining match is classified from its own
                    // start.
                    if (!System.MemoryExtensions.SequenceEqual(dados.AsSpan(i, nomeFila.Length), nomeFila)) continue;
                    if (i + 72 >= dados.Length) continue;
                    if (BitConverter.ToUInt16(dados, i + 68) != BitConverter.ToUInt16(dm2, 68)) continue;
                    diferentes.Add($"posição {i}: {Descrever(dados, i, diferencas, dm2, dmPadrao)}");
                }
                Anotar($"{nome}: arquivo do trabalho com {dados.Length} bytes, {diferentes.Count} configuração(ões) dentro: {string.Join("; ", diferentes)}.");
            }
        }
        finally
        {
            // Each cancel opens the queue with only UsePrinter access. A failure is logged as a
            // warning so the job can be removed by hand.
            foreach (int id in testes)
            {
                try
                {
                    using PrintQueue fila = new(servidor, offline.Name, PrintSystemDesiredAccess.UsePrinter);
                    using PrintSystemJobInfo trabalho = fila.GetJob(id);
                    trabalho.Cancel();
                    Anotar($"Trabalho de teste {id} apagado da fila (não foi impresso).");
                }
                catch (Exception ex) { Anotar($"ATENÇÃO: não consegui apagar o trabalho de teste {id}: {ex.Message}"); }
            }
            // This disposes every enumerated queue, including the offline and online ones taken
            // from the list.
            foreach (PrintQueue f in filas) f.Dispose();
        }

        return Salvar(pasta, linhas);
    }

    // Depois do teste, devolve à fila o padrão original; se ele não foi guardado ou já tinha o corte de 2 polegadas,
    // grava o corte padrão.
    private static void RestaurarPadrao(LocalPrintServer servidor, PrintQueue? ligada, PrintTicket? original, Action<string> anotar)
    {
        // Ligada is null when opening the online queue failed before any default was written, so
        // there is nothing to restore.
        if (ligada is null)
        {
            return;
        }
        try
        {
            // O original só é restaurado se não tiver o corte de 2 polegadas.
            bool manterOriginal = false;
            if (original is not null)
            {
                using Stream xml = original.GetXmlStream();
                // Example: an original whose XML holds CUT_2INCH gives manterOriginal false, so
                // the standard ticket is written in its place.
                manterOriginal = !new StreamReader(xml).ReadToEnd().Contains("CUT_2INCH", StringComparison.Ordinal);
            }
            if (original is not null && manterOriginal) ServicoImpressao.AplicarComoPadrao(ligada, original);
            else ServicoImpressao.AplicarComoPadrao(ligada, ServicoImpressao.CriarTicket(ligada, false));

            using PrintQueue conferir = new(servidor, ligada.Name);
            using Stream? xmlAtual = conferir.UserPrintTicket?.GetXmlStream();
            // A missing ticket also counts as failure, so the warning appears whenever the
            // standard cut cannot be confirmed.
            bool com2Polegadas = xmlAtual is null || new StreamReader(xmlAtual).ReadToEnd().Contains("CUT_2INCH", StringComparison.Ordinal);
            anotar(com2Polegadas
                ? "ATENÇÃO: a DNP ficou com corte de 2 polegadas, volte ao corte padrão no Windows."
                : "Padrão restaurado e conferido (sem corte de 2 polegadas).");
        }
        catch (Exception ex)
        {
            // Any exception from writing or reading back ends up here as a warning in the report
            // and never propagates to Executar.
            anotar("ATENÇÃO: não foi possível conferir o padrão da DNP (" + ex.Message + "). Confira no Windows se o corte está no padrão.");
        }
    }

    /// <summary>
    /// The report file is overwritten on every run, and the same text is returned to the caller.
    /// </summary>
    private static string Salvar(string pasta, List<string> linhas)
    {
        string texto = string.Join(Environment.NewLine, linhas);
        File.WriteAllText(Path.Combine(pasta, "verificacao_corte.txt"), texto, System.Text.Encoding.UTF8);
        return texto;
    }

    /// <summary>
    /// A separate server and queue are opened and refreshed, so the job list is read fresh and does
    /// not depend on the queue objects Executar holds.
    /// </summary>
    private static List<int> IdsDaFila(string nome)
    {
        using LocalPrintServer servidor = new();
        using PrintQueue fila = new(servidor, nome);
        fila.Refresh();
        using PrintJobInfoCollection trabalhos = fila.GetPrintJobInfoCollection();
        return trabalhos.Select(t => t.JobIdentifier).ToList();
    }

    /// <summary>
    /// O DEVMODE gravado no trabalho da fila (JOB_INFO_2).
    /// </summary>
    private static byte[]? DevModeDoTrabalho(string fila, int id)
    {
        PrinterDefaults padroes = new() { DesiredAccess = 0x00000008 };
        if (!OpenPrinter(fila, out nint handle, ref padroes))
        {
            return null;
        }
        try
        {
            // This first call only asks for the size, so its false return is expected and ignored.
            // A zero size means the job could not be read.
            GetJob(handle, (uint)id, 2, nint.Zero, 0, out uint tamanho);
            if (tamanho == 0) return null;
            nint buffer = Marshal.AllocHGlobal((int)tamanho);
            try
            {
                if (!GetJob(handle, (uint)id, 2, buffer, tamanho, out _)) return null;
                // JOB_INFO_2.pDevMode (offset depende da arquitetura).
                int offset = IntPtr.Size + 9 * IntPtr.Size;
                nint ponteiro = Marshal.ReadIntPtr(buffer, offset);
                if (ponteiro == nint.Zero) return null;
                // dmSize + dmDriverExtra.
                int tam = (ushort)Marshal.ReadInt16(ponteiro, 68) + (ushort)Marshal.ReadInt16(ponteiro, 70);
                byte[] dm = new byte[tam];
                // The DEVMODE lies inside the job buffer, so it is copied out before FreeHGlobal
                // releases that buffer.
                Marshal.Copy(ponteiro, dm, 0, tam);
                return dm;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    private static byte[]? LerSpool(string fila, int id)
    {
        PrinterDefaults padroes = new() { DesiredAccess = 0 };
        // The "queue,Job N" form opens that job's spooled data for reading instead of the printer
        // itself.
        if (!OpenPrinter($"{fila},Job {id}", out nint handle, ref padroes))
        {
            Cabine.Core.Infra.Log.Aviso($"Não abriu o trabalho {id} para leitura (erro {Marshal.GetLastWin32Error()}).");
            return null;
        }
        try
        {
            using MemoryStream ms = new();
            // Data is read in 64 KB chunks and appended until ReadPrinter fails or returns zero
            // bytes.
            byte[] bloco = new byte[65536];
            while (ReadPrinter(handle, bloco, bloco.Length, out int lidos) && lidos > 0)
            {
                ms.Write(bloco, 0, lidos);
            }
            return ms.ToArray();
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    // Diz se os bytes que o corte muda, a partir de inicio, batem com o DEVMODE de 2 polegadas, com o padrão ou com nenhum.
    private static string Descrever(byte[] dados, int inicio, List<int> difs, byte[] dm2, byte[] dmPadrao)
    {
        // An offset past the end fails the check, so a truncated copy comes out as "outro".
        // Example: with difs [44, 212], a copy at position 1000 is two-inch only if bytes 1044 and
        // 1212 equal dm2[44] and dm2[212].
        if (difs.All(i => inicio + i < dados.Length && dados[inicio + i] == dm2[i])) return "2 POLEGADAS";
        if (difs.All(i => inicio + i < dados.Length && dados[inicio + i] == dmPadrao[i])) return "padrão";
        return "outro";
    }

    /// <summary>
    /// This mirrors the spooler's PRINTER_DEFAULTS. DataType and DevMode stay zero, and only the
    /// access mask is set by the callers.
    /// </summary>
    private struct PrinterDefaults
    {
        public nint DataType;
        public nint DevMode;
        public uint DesiredAccess;
    }
}
