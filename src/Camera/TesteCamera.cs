/*
 * Runs standalone camera diagnostics, each of which creates the output folder, keeps a text report
 * and returns a process exit code. Every report line is logged and the whole report file is
 * rewritten after each line, so a test that stops midway still leaves everything written so far.
 * The Canon tests point EDSDK at the configured folder before starting the camera. Every camera
 * test calls Iniciar, polls Estado every 250 ms until Pronta or a deadline, then counts live-view
 * frames through the QuadroLiveView event, asks for photos through TirarFotoAsync and disposes the
 * camera at the end. The USB test can skip the camera classes and send commands directly to each
 * listed device through DispositivoPtp. Exit codes are 0 for success and 1 for failure, and the
 * idle test returns 2 when the camera dropped.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Cabine.Core.Camera;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Camera;

/// <summary>
/// Teste para rodar sem o resto do programa (programa.exe --teste-camera): conecta na câmera, lê os ajustes,
/// abre o live view uns segundos e pede uma foto, gravando tudo numa pasta. Serve para conferir se a câmera
/// conecta e para diagnosticar, pela lista dos termos da Canon (os atuais e os aceitos em cada ajuste).
/// Não mexe em nada do estado da câmera além do live view e do que o destino das fotos já faz.
/// </summary>
public static class TesteCamera
{
    /// <summary>Roda o teste e devolve 0 se conectou e tirou foto; caso contrário, 1.</summary>
    public static async Task<int> ExecutarAsync(ConfigCabine config, string pasta)
    {
        // The folder must exist before the first Anotar call, because every call writes the report
        // file into it.
        Directory.CreateDirectory(pasta);
        var relatorio = new StringBuilder();
        var arquivoRelatorio = Path.Combine(pasta, "teste_camera.txt");
        // Appends the line, logs it and rewrites the whole report file. Write errors are swallowed
        // here because the finally block writes the report once more and logs any failure.
        void Anotar(string linha)
        {
            relatorio.AppendLine(linha);
            Log.Info("Teste da câmera: " + linha);
            try { File.WriteAllText(arquivoRelatorio, relatorio.ToString()); } catch { }
        }
        // Takes the reading as a lambda so that an exception while reading records a line with its
        // message instead of ending the test; used for readings that are informative but not
        // required.
        void AnotarLido(Func<string> ler)
        {
            try { Anotar(ler()); }
            catch (Exception ex) { Anotar($"(não deu para ler: {ex.Message})"); }
        }

        // Becomes 0 only after the second photo arrives and live view is turned off, so every
        // early return or exception reports failure.
        int resultado = 1;
        // Created before the try so the finally block can dispose it even when EDSDK setup throws.
        var camera = new CameraCanon(config);
        try
        {
            // Runs before DllEncontrada and Iniciar so both use the configured EDSDK folder.
            Edsdk.ConfigurarPasta(config.PastaEdsdk);
            // A missing DLL is only recorded; the test goes on, and the failure then shows up as a
            // connection timeout.
            Anotar(Edsdk.DllEncontrada(out var dll) ? "EDSDK encontrado: " + dll : "EDSDK NÃO encontrado.");
            AnotarLido(() => "Versão do EDSDK: " + (Edsdk.VersaoDll() ?? "desconhecida"));

            // Iniciar returns before the camera is connected; the loop waits up to 25 s for Estado
            // to reach Pronta.
            camera.Iniciar();
            var limite = DateTime.UtcNow.AddSeconds(25);
            while (camera.Estado != EstadoCamera.Pronta && DateTime.UtcNow < limite)
                await Task.Delay(250);

            // On timeout Aviso holds the camera's own message; resultado is still 1, and the
            // finally block saves the report and disposes the camera.
            if (camera.Estado != EstadoCamera.Pronta)
            {
                Anotar("Câmera não conectou: " + camera.Aviso);
                return resultado;
            }
            Anotar($"Câmera conectada: {camera.Nome} ({ValoresCanon.SituacaoModelo(camera.Nome)}). Aviso: {camera.Aviso ?? "nenhum"}");
            AnotarLido(() => $"EDSDK em uso: {Edsdk.CaminhoCarregado ?? "?"} (versão {Edsdk.VersaoCarregada ?? "desconhecida"}){(Edsdk.CarregadoDeOutroPrograma ? " — arquivos de outro programa instalado" : "")}");

            // Each raw read is text; Interpretar turns a numeric read into "number (meaning)" and
            // passes any other text through unchanged.
            AnotarLido(() => "Onde salva as fotos (SaveTo): " + Interpretar(camera.LerPropriedadeBruta(Edsdk.PropSaveTo), ValoresCanon.DescreverDestino));
            AnotarLido(() => "Qualidade da imagem: " + Interpretar(camera.LerPropriedadeBruta(Edsdk.PropImageQuality), ValoresCanon.DescreverQualidade));
            AnotarLido(() => "Modo de disparo (DriveMode): " + Interpretar(camera.LerPropriedadeBruta(Edsdk.PropDriveMode), ValoresCanon.DescreverModoDisparo));
            // Example: a read of "80" is reported as "80 (80%)", and uint.MaxValue as "4294967295
            // (na tomada)".
            AnotarLido(() => "Bateria: " + Interpretar(camera.LerPropriedadeBruta(Edsdk.PropBatteryLevel),
                v => v == Edsdk.BateriaNaTomada ? "na tomada" : $"{v}%"));

            // Each line shows the current value and at most 40 described options, but the count in
            // parentheses is the full list, so a setting with 60 options shows "(60)" and 40
            // names.
            foreach (var ajuste in await camera.LerAjustesAsync())
            {
                var opcoes = string.Join(", ", ajuste.Opcoes.Take(40).Select(o => ValoresCanon.Descrever(ajuste.Propriedade, o)));
                Anotar($"{ValoresCanon.NomeAjuste(ajuste.Propriedade)}: {ValoresCanon.Descrever(ajuste.Propriedade, ajuste.Atual)}  |  opções ({ajuste.Opcoes.Count}): {opcoes}");
            }

            // Modelos mais novos usam estas propriedades: com a chave foto/vídeo ou o seletor de modos em vídeo,
            // a câmera não tira fotos.
            AnotarLido(() => "Chave foto/vídeo (FixedMovie): " + Interpretar(camera.LerPropriedadeBruta(Edsdk.PropFixedMovie),
                v => v == 1u ? "VÍDEO (a câmera não tira fotos)" : "foto"));
            // The code marks value 20 as the video position; every other value is described by
            // ModoCamera alone.
            AnotarLido(() => "Seletor de modos (AEModeSelect): " + Interpretar(camera.LerPropriedadeBruta(Edsdk.PropAeModeSelect),
                v => ValoresCanon.ModoCamera(v) + (v == Edsdk.ModoVideo ? " — VÍDEO (a câmera não tira fotos)" : "")));

            // Foto SEM live view primeiro, para ver se a câmera dispara sem depender dele; a foto depois do live view
            // abaixo mostra a diferença.
            try
            {
                // This photo has its own 30 s token and its own catch, so a camera that cannot
                // fire without live view still goes on to the live-view part and the final photo.
                using var cancelamentoSem = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var relogioSem = Stopwatch.StartNew();
                var fotoSem = await camera.TirarFotoAsync(cancelamentoSem.Token);
                // MetodoDisparoUsado is read right after the shot, so it describes the method used
                // for this photo.
                Anotar($"Foto SEM live view: OK, {fotoSem.Length / 1024} KB em {relogioSem.Elapsed.TotalSeconds:0.0} s. Forma de disparo: {camera.MetodoDisparoUsado ?? "?"}.");
                await File.WriteAllBytesAsync(Path.Combine(pasta, "foto_sem_liveview.jpg"), fotoSem);
            }
            catch (Exception exSem) { Anotar("Foto SEM live view: falhou (" + exSem.Message + ")."); }

            // Live view: contamos os quadros e guardamos o último.
            int quadros = 0;
            // Stays null if no frame arrives in the window; in that case no liveview.jpg is
            // written.
            byte[]? ultimoQuadro = null;
            // Subscribed before LigarLiveView so the first frame is counted. Interlocked keeps the
            // count correct if frames are raised on another thread, and each frame replaces the
            // previous last frame.
            camera.QuadroLiveView += q => { Interlocked.Increment(ref quadros); ultimoQuadro = q; };
            camera.LigarLiveView();
            // Fixed 5 s window; the rate is quadros / 5.0, so 73 frames are reported as "~14.6 por
            // segundo".
            await Task.Delay(5000);
            Anotar($"Live view: {quadros} quadros em 5 s (~{quadros / 5.0:0.#} por segundo).");
            // Read while live view is on, so it shows where the image is being sent at that
            // moment; the legend for 1, 2 and 3 is fixed text.
            AnotarLido(() => "Saída do live view (EvfOutputDevice): " + camera.LerPropriedadeBruta(Edsdk.PropEvfOutputDevice) + " (2 = computador, 1 = tela da câmera, 3 = os dois)");
            if (ultimoQuadro is not null)
                await File.WriteAllBytesAsync(Path.Combine(pasta, "liveview.jpg"), ultimoQuadro);

            // Foto como na cabine. O prazo cobre o tempo do obturador mais o foco.
            var relogio = Stopwatch.StartNew();
            // Unlike the first photo, this one has no local catch: a failure or timeout goes to
            // the outer catch and resultado stays 1.
            using var cancelamento = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var foto = await camera.TirarFotoAsync(cancelamento.Token);
            // KB comes from integer division, so 5,300,000 bytes are shown as 5175 KB. The time
            // covers everything from the command until the bytes reach the computer.
            Anotar($"Foto recebida: {foto.Length / 1024} KB em {relogio.Elapsed.TotalSeconds:0.0} s (do comando até chegar no computador). Forma de disparo: {camera.MetodoDisparoUsado ?? "?"}.");
            await File.WriteAllBytesAsync(Path.Combine(pasta, "foto.jpg"), foto);

            // Only turned off on the success path; on the other paths Dispose in the finally block
            // ends the session.
            camera.DesligarLiveView();
            resultado = 0;
        }
        catch (Exception ex)
        {
            Anotar("FALHA: " + ex.Message);
            Log.Erro("Teste da câmera falhou.", ex);
        }
        finally
        {
            // Runs on every path, including the early return after a connection timeout. Unlike
            // the writes in Anotar, a failure here is logged.
            try { await File.WriteAllTextAsync(arquivoRelatorio, relatorio.ToString()); } catch (Exception ex) { Log.Aviso("Não foi possível gravar o relatório do teste da câmera.", ex); }
            // Disposed after the report is saved, so the report is already on disk if Dispose
            // throws.
            camera.Dispose();
        }
        return resultado;
    }

    /// <summary>
    /// A non-numeric read skips the meaning function and is returned exactly as read.
    /// </summary>
    static string Interpretar(string bruto, Func<uint, string> significado) =>
        uint.TryParse(bruto, out var numero) ? $"{numero} ({significado(numero)})" : bruto;

    /// <summary>
    /// Teste da webcam (programa.exe --teste-webcam): conecta na câmera que estiver no painel de configurações, deixa a
    /// imagem aberta uns segundos contando os quadros, tira uma foto e grava o que obteve num relatório numa pasta. Serve
    /// de depuração caso alguma câmera não entregue a imagem. Não faz parte do uso normal da cabine.
    /// </summary>
    public static async Task<int> ExecutarWebcamAsync(ConfigCabine config, string pasta)
    {
        // Same report pattern as the Canon test, but without a finally block; the report on disk
        // is whatever Anotar last wrote.
        Directory.CreateDirectory(pasta);
        var relatorio = new StringBuilder();
        var arquivoRelatorio = Path.Combine(pasta, "teste_webcam.txt");
        void Anotar(string linha)
        {
            relatorio.AppendLine(linha);
            Log.Info("Teste da webcam: " + linha);
            try { File.WriteAllText(arquivoRelatorio, relatorio.ToString()); } catch { }
        }

        int resultado = 1;
        try
        {
            // Devices are listed before connecting, so the report shows what was available even
            // when the connection fails.
            var dispositivos = await CameraWebcam.ListarDispositivosAsync();
            Anotar($"Webcams encontradas: {dispositivos.Count}");
            foreach (var d in dispositivos)
                Anotar($"- {d.Rotulo}{(d.Virtual ? " (virtual)" : "")}{(d.Infravermelha ? " (infravermelha)" : "")} | Id: {d.Id}");
            // An empty or whitespace name means automatic choice, and a frequency of 0 means
            // automatic too.
            var marcada = string.IsNullOrWhiteSpace(config.WebcamNome) ? "automática" : config.WebcamNome;
            var redeMarcada = config.WebcamFrequenciaRede == 0 ? "automática" : $"{config.WebcamFrequenciaRede} Hz";
            Anotar($"Escolhida no painel: {marcada}; resolução: {config.ResolucaoWebcam}; frequência da luz: {redeMarcada}.");

            // The using declaration disposes the webcam on every exit from the try block,
            // including the early return and exceptions.
            using var camera = new CameraWebcam(config);
            camera.Iniciar();
            // The webcam gets 20 s to reach Pronta, instead of the 25 s used for the other
            // cameras.
            var limite = DateTime.UtcNow.AddSeconds(20);
            while (camera.Estado != EstadoCamera.Pronta && DateTime.UtcNow < limite)
                await Task.Delay(250);
            if (camera.Estado != EstadoCamera.Pronta)
            {
                Anotar("Webcam não conectou: " + camera.Aviso);
                return resultado;
            }
            Anotar($"Webcam conectada: {camera.Nome}; resolução {camera.Resolucao ?? "?"}. Aviso: {camera.Aviso ?? "nenhum"}");

            int quadros = 0;
            byte[]? ultimoQuadro = null;
            // Same counting as the Canon test: Interlocked for the count, and a reference to the
            // last frame that is overwritten on each frame.
            camera.QuadroLiveView += q => { Interlocked.Increment(ref quadros); ultimoQuadro = q; };
            camera.LigarLiveView();
            await Task.Delay(5000);
            Anotar($"Live view: {quadros} quadros em 5 s (~{quadros / 5.0:0.#} por segundo).");
            if (ultimoQuadro is not null)
                await File.WriteAllBytesAsync(Path.Combine(pasta, "liveview.jpg"), ultimoQuadro);

            var relogio = Stopwatch.StartNew();
            // The webcam photo has a 15 s deadline; a timeout or failure ends in the catch with
            // result 1.
            using var cancelamento = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var foto = await camera.TirarFotoAsync(cancelamento.Token);
            Anotar($"Foto: {foto.Length / 1024} KB em {relogio.Elapsed.TotalSeconds:0.0} s.");
            await File.WriteAllBytesAsync(Path.Combine(pasta, "foto.jpg"), foto);

            camera.DesligarLiveView();
            // Reached only when the photo arrived and was saved.
            resultado = 0;
        }
        catch (Exception ex)
        {
            Anotar("FALHA: " + ex.Message);
            Log.Erro("Teste da webcam falhou.", ex);
        }
        return resultado;
    }

    /// <summary>
    /// Teste em campo, fora do programa mostrado ao visitante, para depurar o cabo com a câmera de verdade conectada:
    /// lista o que o Windows vê no USB e, conforme a marca pedida, só testa a conversa com os aparelhos ("conexao"),
    /// ou abre uma Sony ("sony") ou uma Nikon (qualquer outro valor), liga a imagem ao vivo, tira 3 fotos e mostra o
    /// tamanho de cada uma e quantos quadros vieram.
    /// </summary>
    public static async Task<int> ExecutarUsbAsync(ConfigCabine config, string pasta, string marca)
    {
        // Each report line is prefixed with the local time, so the gaps between photos can be read
        // from the file.
        Directory.CreateDirectory(pasta);
        var relatorio = new StringBuilder();
        void Anotar(string linha)
        {
            relatorio.AppendLine($"{DateTime.Now:HH:mm:ss} {linha}");
            Log.Info("Teste da câmera pelo cabo: " + linha);
            try { File.WriteAllText(Path.Combine(pasta, "teste_camera_usb.txt"), relatorio.ToString()); } catch { }
        }

        try
        {
            // Task.Run moves the blocking enumeration off the calling thread. A failure while
            // listing is only recorded, and the test continues.
            var aparelhos = await Task.Run(DispositivoPtp.Listar);
            Anotar($"Aparelhos que o Windows vê no USB: {aparelhos.Count}");
            foreach (var a in aparelhos) Anotar("- " + a.Nome + " | fabricante: " + a.Fabricante);
        }
        catch (Exception ex) { Anotar("Não deu para listar os aparelhos do USB: " + ex.Message); }

        // "conexao", in any letter case, skips the camera classes entirely and returns the result
        // of TestarConexao.
        if (marca.Equals("conexao", StringComparison.OrdinalIgnoreCase))
            return await Task.Run(() => TestarConexao(Anotar));

        // Every marca other than "sony", including an empty one, opens a Nikon.
        ICamera camera = marca.Equals("sony", StringComparison.OrdinalIgnoreCase) ? new CameraSony(config) : new CameraNikon(config);
        try
        {
            camera.Iniciar();
            var limite = DateTime.UtcNow.AddSeconds(25);
            while (camera.Estado != EstadoCamera.Pronta && DateTime.UtcNow < limite)
                await Task.Delay(250);
            // On timeout the method returns 1; the finally block still disposes the camera.
            if (camera.Estado != EstadoCamera.Pronta)
            {
                Anotar("Câmera não conectou: " + camera.Aviso);
                return 1;
            }
            Anotar("Câmera conectada: " + camera.Nome + ".");

            int quadros = 0;
            byte[]? ultimoQuadro = null;
            camera.QuadroLiveView += q => { Interlocked.Increment(ref quadros); ultimoQuadro = q; };
            camera.LigarLiveView();
            await Task.Delay(5000);
            Anotar($"Imagem ao vivo: {quadros} quadros em 5 s (~{quadros / 5.0:0.#} por segundo).");
            if (ultimoQuadro is not null)
                await File.WriteAllBytesAsync(Path.Combine(pasta, "liveview.jpg"), ultimoQuadro);

            // Three photos in a row, each with its own 30 s token. The first failure leaves the
            // loop for the catch and returns 1, and the photos saved before it stay in the folder.
            for (int i = 1; i <= 3; i++)
            {
                var relogio = Stopwatch.StartNew();
                using var cancelamento = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var foto = await camera.TirarFotoAsync(cancelamento.Token);
                Anotar($"Foto {i}: {foto.Length / 1024} KB em {relogio.Elapsed.TotalSeconds:0.0} s.");
                await File.WriteAllBytesAsync(Path.Combine(pasta, $"foto{i}.jpg"), foto);
            }

            // Waits 2 s with live view still on. quadros is cumulative, so comparing it with the
            // earlier count shows whether frames kept arriving during and after the shots.
            await Task.Delay(2000);
            Anotar($"Imagem ao vivo depois das fotos: {quadros} quadros no total.");
            camera.DesligarLiveView();
            return 0;
        }
        catch (Exception ex)
        {
            Anotar("FALHA: " + ex.Message);
            Log.Erro("Teste da câmera pelo cabo falhou.", ex);
            return 1;
        }
        finally
        {
            // Runs on every exit path, including the timeout return.
            camera.Dispose();
        }
    }

    /// <summary>
    /// Testa a conversa pelo cabo com cada aparelho que o Windows lista, sem mexer na configuração nem no que está
    /// gravado na câmera: pede as informações do aparelho e a lista de memórias (comandos com dados) e tenta abrir a
    /// sessão de novo (comando sem dados). Devolve 0 se algum aparelho respondeu às informações.
    /// </summary>
    static int TestarConexao(Action<string> anotar)
    {
        // Starts at 1 and becomes 0 once any device answers; a device that throws is recorded, and
        // the loop moves on to the next one.
        var devolver = 1;
        // Lists the devices again here, independently of the list already written by the caller.
        foreach (var aparelho in DispositivoPtp.Listar())
        {
            try
            {
                // The using block closes each device at the end of its iteration, and also when a
                // command throws.
                using var d = new DispositivoPtp(aparelho.Id);
                anotar("Aberto: " + aparelho.Nome);

                var info = d.Ler(PtpOperacao.GetDeviceInfo);
                // InfoPtp.Ler parses the returned bytes into manufacturer, model, version, command
                // list and extension.
                var descricao = InfoPtp.Ler(info.Dados);
                anotar($"Informações (comando com dados): resposta 0x{info.Codigo:X4}, {info.Dados.Length} bytes; " +
                       $"fabricante \"{descricao.Fabricante}\", modelo \"{descricao.Modelo}\", versão \"{descricao.Versao}\", {descricao.Comandos.Count} comandos, extensão 0x{descricao.Extensao:X}.");

                var lista = d.Ler(0x1004); // GetStorageIDs
                anotar($"Lista de memórias (comando com dados): resposta 0x{lista.Codigo:X4}, {lista.Dados.Length} bytes.");

                // Sends the open-session command with session 1 while a session is already open;
                // the report text treats 0x201E as the expected answer, and this result never
                // affects devolver.
                var outra = d.Comando(0x1002, 1u); // OpenSession, sessão 1
                anotar($"Comando sem dados (abrir sessão de novo): resposta 0x{outra.Codigo:X4} (0x201E = já aberta, o esperado).");

                // Success needs an Ok answer to the information command and a non-empty command
                // list; a device that answers with no commands does not count.
                if (info.Ok && descricao.Comandos.Count > 0) devolver = 0;
            }
            catch (Exception ex)
            {
                // The exception type name is written next to the message, so failures with the
                // same message can still be told apart.
                anotar($"Falha com {aparelho.Nome}: {ex.GetType().Name}: {ex.Message}");
            }
        }
        anotar(devolver == 0 ? "RESULTADO: a conversa com o aparelho pelo cabo funciona." : "RESULTADO: não deu para conversar com nenhum aparelho.");
        return devolver;
    }

    /// <summary>
    /// Deixa a câmera Canon parada pelos minutos pedidos, só conectada ao programa, sem live view nem foto nenhuma:
    /// anota cada mudança de estado e, de trinta em trinta segundos, o estado atual; no fim tira uma foto para
    /// confirmar que ela ainda responde. Devolve 0 sem quedas, 2 se houve quedas e 1 se falhou.
    /// </summary>
    public static async Task<int> ExecutarParadaAsync(ConfigCabine config, string pasta, int minutos)
    {
        Directory.CreateDirectory(pasta);
        var relatorio = new StringBuilder();
        // Lines are timestamped so that state changes can be matched to when they happened during
        // the wait.
        void Anotar(string linha)
        {
            relatorio.AppendLine($"{DateTime.Now:HH:mm:ss} {linha}");
            Log.Info("Teste da câmera parada: " + linha);
            File.WriteAllText(Path.Combine(pasta, "teste_camera_parada.txt"), relatorio.ToString());
        }

        // Created before the try so the finally block disposes it on every path.
        var camera = new CameraCanon(config);
        try
        {
            Edsdk.ConfigurarPasta(config.PastaEdsdk);
            camera.Iniciar();
            var limite = DateTime.UtcNow.AddSeconds(25);
            while (camera.Estado != EstadoCamera.Pronta && DateTime.UtcNow < limite)
                await Task.Delay(250);
            if (camera.Estado != EstadoCamera.Pronta)
            {
                Anotar("Câmera não conectou: " + camera.Aviso);
                return 1;
            }
            Anotar($"Câmera conectada: {camera.Nome}. Parada por {minutos} min, sem live view e sem fotos.");

            // quedas counts only changes into a state other than Pronta. For example, Pronta to
            // another state and back again writes two lines but counts one drop.
            int quedas = 0;
            var estadoAnterior = camera.Estado;
            // With minutos at 0 or less the wait loop is skipped, and the test goes straight to
            // the final photo.
            var fim = DateTime.UtcNow.AddMinutes(minutos);
            // Starting at the current time makes the first status line appear at once; after that
            // one appears every 30 s.
            var proximaAnotacao = DateTime.UtcNow;
            // Checks the state every 500 ms until the end time.
            while (DateTime.UtcNow < fim)
            {
                if (camera.Estado != estadoAnterior)
                {
                    if (camera.Estado != EstadoCamera.Pronta) quedas++;
                    Anotar($"Estado mudou: {estadoAnterior} -> {camera.Estado} ({camera.Aviso ?? "sem aviso"})");
                    estadoAnterior = camera.Estado;
                }
                if (DateTime.UtcNow >= proximaAnotacao)
                {
                    Anotar($"Estado: {camera.Estado}. Aviso: {camera.Aviso ?? "nenhum"}");
                    proximaAnotacao = DateTime.UtcNow.AddSeconds(30);
                }
                await Task.Delay(500);
            }

            // No fim, uma foto de verdade para confirmar que a câmera ainda responde.
            var relogio = Stopwatch.StartNew();
            using var cancelamento = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // If the camera cannot take this photo after the wait, the exception leads to return 1
            // even when no drop was counted.
            var foto = await camera.TirarFotoAsync(cancelamento.Token);
            await File.WriteAllBytesAsync(Path.Combine(pasta, "foto_depois_de_parada.jpg"), foto);
            Anotar($"Foto depois de {minutos} min parada: OK, {foto.Length / 1024} KB em {relogio.Elapsed.TotalSeconds:0.0} s. Quedas durante a espera: {quedas}.");
            // 2 means the camera dropped at some point during the wait but still took the final
            // photo.
            return quedas == 0 ? 0 : 2;
        }
        catch (Exception ex)
        {
            Anotar("FALHA: " + ex.Message);
            Log.Erro("Teste da câmera parada falhou.", ex);
            return 1;
        }
        finally
        {
            camera.Dispose();
        }
    }
}
