/*
 * Handles the photo side of a kiosk session inside the main window: processing photos for review,
 * building the print sheet, the image-use consent prompt, saving files, printing and e-mail
 * requests. Image work runs through SkiaSharp on thread-pool tasks, and results reach the WPF
 * controls only if the review they were made for is still the current one. The consent prompt
 * waits for one of two buttons or a timeout, and each acceptance is appended to a file in the
 * event folder. Printing and e-mail requests share `_contexto`, which enforces the session and
 * event limits, persists the print counters and updates the paper count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SkiaSharp;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Cabine.Core.Efeitos;

namespace Cabine.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Aplica os efeitos e o filtro à foto em segundo plano e mostra o resultado na revisão,
    /// se ela ainda estiver aberta.
    /// </summary>
    private async Task MostrarRevisaoComEfeitosAsync(byte[] foto, FiltroFoto filtro, OpcoesEfeitos efeitos, int versao)
    {
        // Any failure is only logged, so the review keeps whatever image it already shows.
        try
        {
            int rotacao = Config.RotacaoCamera;
            // The segmenter is fetched on the calling thread before the background work starts.
            var ia = _contexto.IaPara(efeitos);

            var prontaComFiltroEfeitos = await Task.Run(() =>
            {
                using var original = Imagens.AbrirFoto(foto, maxLado: 1600, rotacaoGraus: rotacao);
                using var processada = ProcessarComSeguranca(original, efeitos, ia);
                // With no filter the processed bitmap is copied, so `processada` and `comFiltro`
                // are always separate bitmaps and both `using` declarations can dispose their own.
                using var comFiltro = filtro == FiltroFoto.Nenhum ? processada.Copy() : FiltrosFoto.Aplicar(processada, filtro);
                // The result is re-encoded as JPEG and decoded inside the task, so only a finished
                // `BitmapSource` comes back to the UI thread.
                return Decodificador.Abrir(Imagens.ParaJpeg(comFiltro, 92, 300));
            });

            // The caller passes `versao`; if `_versaoRevisao` has moved on or `_respostaRevisao`
            // is null, this result belongs to an old review and is dropped.
            if (versao == _versaoRevisao && _respostaRevisao != null && prontaComFiltroEfeitos != null)
            {
                ImgRevisao.Source = prontaComFiltroEfeitos;
                // Rotation was already applied to the pixels when the photo was opened, so any
                // earlier layout transform is cleared.
                ImgRevisao.LayoutTransform = Transform.Identity;
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao mostrar a revisão com efeito.", ex);
        }
    }

    private async Task MostrarRevisaoProcessadaAsync(Task<byte[]> previaProcessada, int versao)
    {
        try
        {
            // A null JPEG means the preview could not be prepared, for example when
            // `JpegDaRevisao` failed, and the current image is left as it is.
            var jpeg = await previaProcessada;
            if (jpeg == null)
            {
                return;
            }

            // Decoding runs off the UI thread, and the same version check as in
            // `MostrarRevisaoComEfeitosAsync` guards the assignment.
            BitmapSource imagem = await Task.Run(() => Decodificador.Abrir(jpeg));
            if (versao == _versaoRevisao && _respostaRevisao != null && imagem != null)
            {
                ImgRevisao.Source = imagem;
                ImgRevisao.LayoutTransform = Transform.Identity;
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao mostrar a revisão com efeito.", ex);
        }
    }

    /// <summary>
    /// Returns null instead of throwing, so a failed preview never interrupts the session.
    /// </summary>
    private static byte[]? JpegDaRevisao(SKBitmap pronta, FiltroFoto filtro, int lado)
    {
        try
        {
            using var reduzida = Imagens.Reduzir(pronta, lado);
            // Copying when there is no filter keeps `reduzida` and `preview` as distinct bitmaps
            // for their separate disposals.
            using var preview = filtro == FiltroFoto.Nenhum ? reduzida.Copy()
                                                              : FiltrosFoto.Aplicar(reduzida, filtro);
            return Imagens.ParaJpeg(preview, 92, 300);
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao preparar a revisão com efeito.", ex);
            return null;
        }
    }

    /// <summary>
    /// Rotation is fixed at 0, so the `foto` bytes are opened without turning.
    /// </summary>
    private static BitmapSource FotoComFiltro(byte[] foto, FiltroFoto filtro, int tamanho)
    {
        try
        {
            using var bitmap = Imagens.AbrirFoto(foto, maxLado: tamanho, rotacaoGraus: 0);
            using var comFiltro = FiltrosFoto.Aplicar(bitmap, filtro);
            return Decodificador.Abrir(Imagens.ParaJpeg(comFiltro, 95, 300));
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao aplicar o filtro na revisão.", ex);
            // Fallback shows the unfiltered photo at the same size, so the review still has an
            // image.
            return Decodificador.Abrir(foto, tamanho);
        }
    }

    /// <summary>
    /// Longest window side in physical pixels, kept between 1920 and 4096. For example, a 1920×1080
    /// window at DPI scale 1.5 gives max(2880, 1620) = 2880, while a 1280-wide window at scale 1 is
    /// raised to 1920.
    /// </summary>
    private int LadoTelaPx
    {
        get
        {
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                return (int)Math.Clamp(Math.Max(ActualWidth * dpi.DpiScaleX, ActualHeight * dpi.DpiScaleY), 1920, 4096);
            }
            catch
            {
                // Used when the DPI cannot be read, for instance before the window is part of a
                // visual tree.
                return 2560;
            }
        }
    }

    /// <summary>
    /// Returns the whole sheet as JPEG at 95 and a crop with one copy at 90. When `prontas` is
    /// given, `fotos` and `rotacao` are ignored and the method takes ownership of those bitmaps:
    /// they are disposed here even if opening the art fails.
    /// </summary>
    private static (byte[] Folha, byte[]? Recorte) MontarFolha(string caminhoArte, LayoutFolha layout, byte[][] fotos,
        int rotacao, bool espelhar, AjusteFoto ajuste, FiltroFoto filtro,
        SKBitmap[]? prontas = null, ConteudoQr? qr = null)
    {
        // Every bitmap that enters this list is disposed in the outer finally, whether it was
        // passed in or opened here.
        var bitmapsFoto = new List<SKBitmap>();
        if (prontas != null)
        {
            bitmapsFoto.AddRange(prontas); // já vêm processadas em segundo plano
        }

        try
        {
            using var arte = Imagens.AbrirArquivo(caminhoArte)
                ?? throw new InvalidDataException($"A arte {caminhoArte} não pôde ser aberta.");
            if (prontas == null)
            {
                foreach (var foto in fotos)
                {
                    // Photos opened here are capped at 2400 px on the longest side, the same cap
                    // `ProcessarFotoAsync` uses for pre-processed photos.
                    bitmapsFoto.Add(Imagens.AbrirFoto(foto, maxLado: 2400, rotacaoGraus: rotacao));
                }
            }
            var montada = Montador.Montar(layout, arte, bitmapsFoto, espelhar, ajuste, filtro, qr);
            try
            {
                // The crop is encoded before `montada` is disposed, because it is derived from the
                // assembled sheet.
                using var recorte = Montador.RecortarUmaCopia(montada, layout);
                return (Imagens.ParaJpeg(montada, 95, 300),
                        Imagens.ParaJpeg(recorte, 90, 300));
            }
            finally
            {
                montada.Dispose();
            }
        }
        finally
        {
            foreach (var bitmap in bitmapsFoto)
            {
                bitmap.Dispose();
            }
        }
    }

    /// <summary>
    /// The caller owns the returned bitmap. Cancellation is checked before each stage, and on
    /// cancellation or failure the current bitmap is disposed before the exception propagates.
    /// </summary>
    private async Task<SKBitmap> ProcessarFotoAsync(byte[] foto, int rotacao, OpcoesEfeitos efeitos,
        CancellationToken cancelamento, Action<SKBitmap>? aoFicarPronta = null)
    {
        cancelamento.ThrowIfCancellationRequested();
        var bitmap = await Task.Run(() => Imagens.AbrirFoto(foto, maxLado: 2400, rotacaoGraus: rotacao));
        try
        {
            cancelamento.ThrowIfCancellationRequested();
            if (efeitos.Algum)
            {
                var original = bitmap;
                // `ProcessarComSeguranca` always returns a separate bitmap, so the original can be
                // disposed right after.
                bitmap = await Task.Run(() => ProcessarComSeguranca(original, efeitos, _contexto.IaPara(efeitos)));
                original.Dispose();
            }

            cancelamento.ThrowIfCancellationRequested();
            if (aoFicarPronta != null)
            {
                // The callback gets the same bitmap that is returned, so it must not dispose or
                // keep it. Its failures are only logged and do not cancel the photo.
                var pronta = bitmap;
                try
                {
                    await Task.Run(() => aoFicarPronta(pronta));
                }
                catch (Exception ex)
                {
                    Log.Aviso("Falha ao preparar a prévia da foto processada.", ex);
                }
            }
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>Descarta as fotos já processadas quando a sessão aborta.</summary>
    private static void DescartarResultados(IEnumerable<Task<SKBitmap>> tarefas)
    {
        foreach (var tarefa in tarefas)
        {
            // Null entries are skipped. Tasks still running are handled when they finish, so
            // results that complete after an abort are disposed too.
            tarefa?.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    t.Result.Dispose();
                }
                else
                {
                    // Reading `Exception` marks a faulted task's error as observed, so it is not
                    // raised later as an unobserved task exception. Canceled tasks have none.
                    _ = t.Exception;
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Returns true only when the guest taps accept. Tapping decline or letting the time run out
    /// gives false. If `cancelamento` fires, an `OperationCanceledException` is thrown instead.
    /// </summary>
    private async Task<bool> PedirTermoAsync(ConfigEvento config, CancellationToken cancelamento)
    {
        // Asynchronous continuations keep the rest of this method from running inside the button's
        // click handler.
        var resposta = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void aceito(object s, RoutedEventArgs e) => resposta.TrySetResult(true);
        void naoAceito(object s, RoutedEventArgs e) => resposta.TrySetResult(false);

        PrepararTermo(config);
        BtnTermoAceito.Click += aceito;
        BtnTermoNaoAceito.Click += naoAceito;
        CamadaLiveView.Visibility = Visibility.Collapsed;
        MostrarSomente(PainelTermo);
        try
        {
            // Waits at least 20 seconds: `SegundosInatividade` = 10 gives 20 s, while 60 gives 60
            // s. Cancelling the token also ends this delay.
            var tempo = Task.Delay(TimeSpan.FromSeconds(Math.Max(20, config.SegundosInatividade)), cancelamento);
            if (await Task.WhenAny(resposta.Task, tempo) != resposta.Task) // Ninguém respondeu: volta ao início sem sessão
            {
                // Separates cancellation from a real timeout, because both end the delay task.
                cancelamento.ThrowIfCancellationRequested();
                Log.Info("Ninguém respondeu o termo de uso de imagem; voltando ao início.");
                return false;
            }

            bool aceitou = await resposta.Task;
            Log.Info(aceitou ? "Termo de uso de imagem aceito." : "Termo de uso de imagem não aceito: nenhuma foto foi tirada.");
            return aceitou;
        }
        finally
        {
            // Handlers are removed on every exit path, so a later prompt's clicks cannot complete
            // this already finished `resposta`.
            BtnTermoAceito.Click -= aceito;
            BtnTermoNaoAceito.Click -= naoAceito;
        }
    }

    private void PrepararTermo(ConfigEvento config)
    {
        TxtTermoTitulo.Text = config.Textos.TermoTitulo;
        TxtTermo.Text = TermoImagem.Texto(config);
        BtnTermoAceito.Content = config.Textos.TermoAceito;
        BtnTermoNaoAceito.Content = config.Textos.TermoNaoAceito;
        TxtTermo.FontSize = TelaEmPe ? 38 : 34;
        TxtTermo.LineHeight = TxtTermo.FontSize * 1.45;
        // Width of the text box stays between 400 and 1300: a screen 1080 wide gives 960, one 1920
        // wide gives 1300, and one 480 wide still gives 400.
        CaixaTermo.MaxWidth = Math.Max(400, Math.Min(Tela.Width - 120, 1300));
    }

    /// <summary>
    /// O aceite fica registrado: o texto do termo (guardado uma vez por versão) com data e hora de cada aceite.
    /// Não trava a sessão: se o disco falhar, tira-se a foto igual e a falha vai para o log.
    /// </summary>
    private void RegistrarTermoAceito(Evento evento, string sessao, DateTime aceitoEm)
    {
        try
        {
            string texto = TermoImagem.Texto(evento.Config);
            // The id is the first 12 hex characters of the SHA-256 of the UTF-8 text, so identical
            // text always maps to the same `termo_` file and a changed text gets a new one.
            string id = Convert.ToHexString(System.Security.Cryptography.SHA256
                .HashData(Encoding.UTF8.GetBytes(texto)))[..12];
            string pasta = _contexto.Repositorio.Pasta(evento);
            Directory.CreateDirectory(pasta);

            string arquivoTermo = Path.Combine(pasta, $"termo_{id}.txt");
            if (!File.Exists(arquivoTermo))
            {
                File.WriteAllText(arquivoTermo, texto, Encoding.UTF8);
            }

            string csv = Path.Combine(pasta, "termos_aceitos.csv");
            string linha = $"{aceitoEm:yyyy-MM-dd};{aceitoEm:HH:mm:ss};{sessao};{id}{Environment.NewLine}";
            // The header line `data;hora;sessao;termo` is written only when the CSV does not exist
            // yet. Each later acceptance adds one semicolon-separated line with date, time,
            // session and text id.
            File.AppendAllText(csv,
                (File.Exists(csv) ? "" : "data;hora;sessao;termo" + Environment.NewLine) + linha, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível guardar o aceite do termo de uso de imagem.", ex);
        }
    }

    // O efeito nunca pode empurrar a sessão para Erro: cai para a foto original em caso de falha.
    private static SKBitmap ProcessarComSeguranca(SKBitmap foto, OpcoesEfeitos efeitos, SegmentadorPessoas ia)
    {
        try
        {
            // On success the processor's result is returned as is.
            return ProcessadorFoto.Processar(foto, efeitos, ia);
        }
        catch (Exception ex)
        {
            Log.Erro("Falha nos efeitos da foto; segue sem efeito.", ex);
            // A copy, not the input itself, so callers can dispose input and result independently.
            return foto.Copy();
        }
    }

    private string SalvarOriginal(Evento evento, string sessao, int numero, byte[] foto)
    {
        // The original is saved under the event's originals folder with a name from
        // `NomesArquivo`.
        string caminho = NomesArquivo.CaminhoLivre(Path.Combine(_contexto.Repositorio.PastaOriginais(evento),
            NomesArquivo.Original(sessao, numero)));
        // The write is started but not awaited, so the returned path may not exist on disk yet.
        // `Descartar` waits for this.
        GravarArquivoAsync(caminho, foto);
        return caminho;
    }

    /// <summary>
    /// Checks run in a fixed order: disk full first, then a file held by another program, and
    /// finally the inaccessible-folder message, which also covers any error raised by these checks.
    /// </summary>
    private static string MotivoFalhaGravacao(Exception ex, string caminho)
    {
        if (DiscoCheio(ex))
        {
            return "As fotos NÃO estão sendo salvas: o disco está cheio. Libere espaço ou troque a pasta dos eventos no painel.";
        }

        try
        {
            bool pastaExiste = Directory.Exists(Path.GetDirectoryName(caminho));
            bool arquivoExiste = File.Exists(caminho);
            // Access denied counts as "in use" only when the target already exists, and only when
            // the folder is still there. A missing folder points to a removed drive.
            if (pastaExiste && (ArquivoEmUso(ex) || (ex is UnauthorizedAccessException && arquivoExiste)))
            {
                // An existing file means `GravarSeguro` failed at the replace step, so the earlier
                // complete version is still on disk.
                return arquivoExiste
                    ? "Uma foto não pôde ser regravada: o arquivo está aberto em outro programa (visualizador de fotos ou antivírus?). A versão anterior continua salva."
                    : "Uma foto não foi salva: o arquivo está preso por outro programa (visualizador de fotos ou antivírus?). Confira a pasta do evento.";
            }
        }
        catch
        {
        }

        return "As fotos NÃO estão sendo salvas: a pasta do evento não está acessível (pendrive ou HD externo retirado?).";
    }

    /// <summary>
    /// The cast to uint lets the HResult be compared against hex literals above `int.MaxValue`.
    /// </summary>
    private static bool ArquivoEmUso(Exception ex) => ex is IOException io
        && (uint)io.HResult is 0x80070020 or 0x80070021; // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION

    /// <summary>
    /// Data is written to `caminho + ".gravando"` and then moved over the target, so an existing
    /// photo is only replaced by a file that was fully written.
    /// </summary>
    private static void GravarSeguro(string caminho, byte[] dados)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        string temp = caminho + ".gravando";
        try
        {
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(dados, 0, dados.Length);
                fs.Flush(true); // no pendrive, Flush() sozinho pode deixar o JPEG cortado em queda de energia
            }
            try
            {
                // The move overwrites an existing target.
                File.Move(temp, caminho, true);
            }
            catch (IOException) when (File.Exists(caminho))
            {
                // If the move fails while the target exists, the target is overwritten by copying
                // instead, and the temporary file is then removed.
                File.Copy(temp, caminho, true);
                File.Delete(temp);
            }
        }
        catch
        {
            // On any failure the temporary file is deleted and the original exception is rethrown
            // for `MotivoFalhaGravacao` to classify.
            try { File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Same test as `ArquivoEmUso`, but comparing as int through `unchecked` casts.
    /// </summary>
    private static bool DiscoCheio(Exception ex) => ex is IOException io
        && (io.HResult == unchecked((int)0x80070070) || io.HResult == unchecked((int)0x80070027)); // ERROR_DISK_FULL, ERROR_HANDLE_DISK_FULL

    private void Descartar(Evento evento, string caminhoOriginal)
    {
        // Runs as a fire-and-forget task, and errors are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                // GravarAsync e Descartar rodam em paralelo: só mover depois que o original foi gravado.
                for (int i = 0; i < 20 && !File.Exists(caminhoOriginal); i++)
                {
                    // 20 tries × 100 ms gives the pending write about 2 seconds to create the
                    // file. If it still does not exist, nothing is moved.
                    await Task.Delay(100);
                }
                if (File.Exists(caminhoOriginal))
                {
                    // Keeps the file name, placed in the event's discarded folder and passed
                    // through `NomesArquivo.CaminhoLivre`.
                    string destino = NomesArquivo.CaminhoLivre(Path.Combine(_contexto.Repositorio.PastaDescartadas(evento),
                        Path.GetFileName(caminhoOriginal)));
                    File.Move(caminhoOriginal, destino);
                }
            }
            catch (Exception ex)
            {
                Log.Aviso("Não foi possível mover " + caminhoOriginal + " para Descartadas.", ex);
            }
        });
    }

    private void RegistrarEnvioPendente(Evento evento, string sessao, string codigo, string caminhoFoto)
    {
        try
        {
            var pedido = new { Sessao = sessao, Codigo = codigo, Arquivo = caminhoFoto, CriadoEm = DateTime.Now };
            // One JSON request per session, named after the session id, under `Envios/Pendentes`
            // in the event folder. A failure is only logged.
            ArquivoJson.Salvar(Path.Combine(Path.Combine(_contexto.Repositorio.Pasta(evento), "Envios", "Pendentes"),
                sessao + ".json"), pedido);
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível registrar o envio pendente.", ex);
        }
    }

    private static string? EmailDoCadastro(ConfigCadastro config, RespostaCadastro? resposta)
    {
        // Gives null when e-mail delivery is off in the form, there is no answer, or the address
        // is invalid. Otherwise it gives the normalized address.
        if (!config.MandarFotoPorEmail || resposta == null || !CadastroConvidado.EmailValido(resposta.Email))
        {
            return null;
        }
        return CadastroConvidado.NormalizarEmail(resposta.Email);
    }

    /// <summary>
    /// At most 3 requests: `jaPedidos` of 0, 1 or 2 allows another one, and 3 refuses.
    /// </summary>
    private bool PodeMandarEmail(ConfigEvento config, int jaPedidos) =>
        !_semFotoDigital && config.EmailLigado && _contexto.Nuvem.Ativa && jaPedidos < 3;

    // true se entrou na fila agora.
    private bool PedirFotoPorEmail(Evento evento, string sessao, string codigo, string email, string origem)
    {
        // Self-test runs never queue e-mails.
        if (AutoTeste != null)
        {
            return false;
        }
        try
        {
            if (!_contexto.Nuvem.Ativa || !evento.Config.EntregaDigital)
            {
                return false;
            }
            // `FilaEmails.Adicionar` returns false for a repeated request or when the session
            // limit is reached, and that result is passed on unchanged.
            bool novo = FilaEmails.Adicionar(_contexto.Repositorio.Pasta(evento), sessao, codigo, email, null);
            Log.Info(novo ? $"Sessão {sessao}: e-mail da foto na fila ({origem})."
                          : $"Sessão {sessao}: e-mail da foto não entrou na fila (repetido ou limite da sessão).");
            return novo;
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível pôr o e-mail da foto na fila.", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns the number of copies actually queued, which can be fewer than requested or 0.
    /// </summary>
    private int Imprimir(Evento evento, ArteEvento arte, byte[] folha, string sessao, int copias, int jaImpressasNaSessao)
    {
        if (AutoTeste != null)
        {
            Log.Info("Autoteste: impressão da sessão " + sessao + " não enviada.");
            return 0;
        }

        var config = evento.Config;
        // Copies left for this session, never negative. For example, `MaxCopiasPorSessao` = 2 with
        // 1 already printed leaves 1.
        int permitido = Math.Max(0, config.MaxCopiasPorSessao - jaImpressasNaSessao);
        // An event limit of 0 means no event-wide cap.
        if (config.MaxImpressoesEvento > 0)
        {
            // Also capped by what the event has left: with `MaxImpressoesEvento` = 100 and 100
            // already printed, `permitido` becomes 0 and nothing is queued.
            permitido = Math.Min(permitido, Math.Max(0, config.MaxImpressoesEvento - _contexto.Estado.TotalImpressoes));
        }
        copias = Math.Min(copias, permitido);
        if (copias <= 0)
        {
            return 0;
        }

        // Counters are updated only after the job is queued, then persisted, and the paper count
        // is updated last.
        _contexto.Impressao.Enfileirar(new TrabalhoImpressao(folha, arte.Formato, copias, "Cabine " + sessao));
        _contexto.Estado.ContarImpressoes(copias);
        _contexto.SalvarEstado();
        ContarPapel(copias);
        return copias;
    }

    internal void ContarPapel(int folhas)
    {
        // The sheet count since the last paper change is saved at once, so it survives a restart.
        Config.Papel.FolhasDesdeTroca += folhas;
        _contexto.SalvarConfig();
        DescontarLeituraDnp(folhas);
        if (PapelAcabando)
        {
            Log.Aviso($"Papel acabando: restam {PapelRestante} impressão(ões){(PapelDaDnp ? " (DNP)" : " (contagem do programa)")}.");
        }
    }

    private string TextoImpressao(ConfigEvento config, ArteEvento arte) =>
        ImpressaoSaiAgora(arte) ? config.Textos.Imprimindo : config.Textos.ImpressaoAguardando;

    private bool ImpressaoSaiAgora(ArteEvento arte)
    {
        // The job is treated as printing now only if the last printer status is OK and, for
        // formats with the two-inch cut, `TirinhaGarantida` confirms it.
        var leitura = _contexto.Impressao.UltimoStatus;
        return leitura.Ok
            && (!Formatos.UsaCorteDuasPolegadas(arte.Formato) || _contexto.Impressao.TirinhaGarantida());
    }

    /// <summary>
    /// Uses the same limit arithmetic as `Imprimir` but queues nothing, so it can be checked before
    /// offering copies.
    /// </summary>
    private int CopiasDisponiveis(Evento evento, int jaImpressasNaSessao)
    {
        var config = evento.Config;
        int permitido = Math.Max(0, config.MaxCopiasPorSessao - jaImpressasNaSessao);
        if (config.MaxImpressoesEvento > 0)
        {
            permitido = Math.Min(permitido, Math.Max(0, config.MaxImpressoesEvento - _contexto.Estado.TotalImpressoes));
        }
        return permitido;
    }
}
