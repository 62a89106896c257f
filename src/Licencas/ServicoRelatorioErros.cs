/*
 * Sends logged errors to the licence server in the background. The constructor subscribes
 * Registrar to Log.ErroRegistrado; Registrar writes each error to the disk queue and wakes the
 * loop started by Iniciar. The loop waits for a wake-up or a timeout, pauses to gather more
 * errors, then sends up to five batches. Dispose unsubscribes and cancels, which ends the loop at
 * its next wait.
 */
using System.IO;
using System.Net.Http;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Licencas;

/// <summary>
/// Envia ao servidor os erros que o programa registrou e que ainda não
/// seguiram, sem depender de alguém pedir o relatório de suporte.
///
/// A fila fica em disco (FilaErros), porque estes são exatamente os erros que acontecem
/// quando a rede não está boa.
/// </summary>
internal sealed class ServicoRelatorioErros : IDisposable
{
    private readonly Func<ConfigCabine> _config;
    private readonly FilaErros _fila;
    private readonly DadosDoComputador _pc;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly CancellationTokenSource _parar = new();
    /// <summary>
    /// The count starts at zero, and Registrar releases it only when it is zero, so a burst of
    /// errors causes a single wake-up.
    /// </summary>
    private readonly SemaphoreSlim _acordar = new(0);

    public ServicoRelatorioErros(Func<ConfigCabine> config, string pastaDados, string maquina)
    {
        _config = config;
        _fila = new FilaErros(Path.Combine(pastaDados, "erros_pendentes.json"));
        _pc = new DadosDoComputador(ServicoAtualizacao.VersaoAtual.ToString(3),
            Environment.MachineName, Environment.OSVersion.VersionString, maquina);
        Log.ErroRegistrado += Registrar;
    }

    /// <summary>Erros na fila de envio.</summary>
    public int Pendentes => _fila.Pendentes;

    /// <summary>
    /// Ligado por variável de ambiente no teste do relatório: encurta as esperas
    /// e deixa o envio acontecer mesmo durante o auto-teste.
    /// </summary>
    private static bool EnviarNoAutoTeste =>
        Environment.GetEnvironmentVariable("CABINE_TESTE_RELATORIO") == "1";

    public void Iniciar()
    {
        // Each call starts another loop, and the task is not awaited.
        _ = Task.Run(async () =>
        {
            // The first pass waits 60 seconds (3 in the report test); after each send the wait is
            // 5 minutes, whether or not an error woke the loop.
            var espera = TimeSpan.FromSeconds(EnviarNoAutoTeste ? 3 : 60);
            while (!_parar.IsCancellationRequested)
            {
                try
                {
                    // This returns on a wake-up or when the time runs out, and either way a send
                    // follows. Cancellation from Dispose throws here and ends the loop.
                    await _acordar.WaitAsync(espera, _parar.Token);
                    // Agrupar o que a rodada trouxe: um erro que se repete não manda
                    // uma mensagem por evento ao mesmo tempo.
                    await Task.Delay(TimeSpan.FromSeconds(EnviarNoAutoTeste ? 1 : 20), _parar.Token);
                }
                catch (OperationCanceledException) { break; }
                espera = TimeSpan.FromMinutes(5);
                await EnviarAsync();
            }
        });
    }

    private async Task EnviarAsync()
    {
        var config = _config();
        // Só envia com o relatório ligado, e no auto-teste só quando o teste
        // do relatório pediu.
        if (!config.EnviarRelatorioErros ||
            (MainWindow.AutoTeste != null && !EnviarNoAutoTeste)) return;
        // When EnderecoSeguro does not accept the configured server, the built-in default address
        // is used.
        var servidor = ServicoLicenca.EnderecoSeguro(config.ServidorLicencas, out _)
            ?? "https://fotos.ixtalia.example";
        // Até cinco rodadas por vez, parando na primeira que falhar.
        for (var vez = 0; vez < 5 && _fila.Pendentes > 0 && !_parar.IsCancellationRequested; vez++)
            if (!await _fila.EnviarAsync(_http, servidor, config.LicencaToken, _pc, _parar.Token)) break;
    }

    private void Registrar(string mensagem, Exception? erro)
    {
        // Com o relatório desligado, nada entra na fila.
        if (!_config().EnviarRelatorioErros) return;
        _fila.Registrar(mensagem, erro, "erro");
        if (_acordar.CurrentCount == 0) _acordar.Release();
    }

    public void Dispose()
    {
        Log.ErroRegistrado -= Registrar;
        _parar.Cancel();
        _http.Dispose();
    }
}
