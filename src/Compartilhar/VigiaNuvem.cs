/*
 * Keeps a station's view of whether its cloud service can be reached, using a background loop that
 * pings every 20 seconds, or after 5 seconds following a first failure. The loop and the "test
 * now" button both feed Registrar, which stores reachability, round-trip time, clock drift and the
 * time of the check, then calls Avisar. Avisar raises Mudou only when the "out" verdict flips. A
 * simulated outage is only an in-memory UTC deadline that Fora checks directly. Call Iniciar once
 * to start the loop; Dispose stops it and drops subscribers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cabine.Core.Infra;

namespace Cabine.App.Compartilhar;

/// <summary>
/// O "termômetro" da internet da estação: confere sozinho, de tempos em tempos, se há como falar
/// com a nuvem — e guarda o resultado para quem mostra o estado e para o botão "testar agora".
/// Não guarda nada em arquivo — se o programa fechar, recomeça.
/// </summary>
/// <remarks>
/// Fora do ar = duas conferências seguidas com resposta negativa; depois de uma negativa, a próxima
/// vem mais cedo. Com a nuvem desligada, não confere: a contagem de falhas zera (fora do ar vira
/// falso) e alcançável vira desconhecido.
/// </remarks>
internal sealed class VigiaNuvem : IDisposable
{
    /// <summary>De quanto em quanto tempo confere sozinho.</summary>
    public static readonly TimeSpan Intervalo = TimeSpan.FromSeconds(20);

    /// <summary>Depois de uma resposta negativa, confere de novo em menos tempo.</summary>
    private static readonly TimeSpan IntervaloDepoisDeFalha = TimeSpan.FromSeconds(5);

    /// <summary>Limite de uma conferência.</summary>
    private static readonly TimeSpan LimitePing = TimeSpan.FromSeconds(8);

    private readonly ServicoNuvem _nuvem;
    private readonly CancellationTokenSource _parar = new();
    /// <summary>
    /// Starts at zero, so the loop's timed wait always runs the full interval unless something
    /// releases it or the loop is cancelled.
    /// </summary>
    private readonly SemaphoreSlim _acordar = new(0);

    /// <summary>
    /// Counts consecutive failed checks; Fora needs at least 2. A success or a disabled cloud
    /// resets it.
    /// </summary>
    private int _falhasSeguidas;
    /// <summary>
    /// Holds the last verdict Avisar announced, starting false, so Mudou fires only on a change and
    /// never for a first "not out".
    /// </summary>
    private bool _foraAntes;
    private DateTime _simularAte = DateTime.MinValue; // Horário UTC até quando o "internet fora" está simulado (nada é gravado).

    public VigiaNuvem(ServicoNuvem nuvem) => _nuvem = nuvem;

    /// <summary>Se a última conferência chegou à nuvem; <c>null</c> antes da 1ª ou com a nuvem desligada.</summary>
    public bool? Alcancavel { get; private set; }

    /// <summary>O tempo da viagem da última conferência; <c>null</c> = não mediu.</summary>
    public TimeSpan? UltimoTempo { get; private set; }

    /// <summary>A diferença do relógio da estação para o da nuvem.</summary>
    public TimeSpan? DiferencaRelogio { get; private set; }

    /// <summary>Quando fez a última conferência válida (hora local); <c>null</c> = ainda não conferiu.</summary>
    public DateTime? UltimaConferencia { get; private set; }

    /// <summary>Se o "internet fora" está simulado agora (simulação de queda).</summary>
    public bool SimulandoQueda => DateTime.UtcNow < _simularAte;

    /// <summary>Até quando a simulação vale (hora local); <c>null</c> = sem simulação.</summary>
    public DateTime? SimulacaoAte => SimulandoQueda ? _simularAte.ToLocalTime() : null;

    /// <summary>Se a tela final deve virar para a rede do equipamento — "<em>a internet está fora</em>".</summary>
    public bool Fora => SimulandoQueda || (_nuvem.Ativa && _falhasSeguidas >= 2);

    /// <summary>Saiu ou voltou de &quot;<em>a internet está fora</em>&quot; (de verdade ou simulação).</summary>
    public event Action<bool>? Mudou;

    /// <summary>Começa a conferir em segundo plano (a primeira conferência depois de 3 s).</summary>
    public void Iniciar() => _ = Task.Run(LaçoAsync);

    /// <summary>Finge que a nuvem caiu por um tempo — para a equipe ver a tela final inteira sem desligar nada. Só na memória (nada é gravado).</summary>
    public void SimularQueda(TimeSpan duracao)
    {
        // A second call replaces the deadline, so it can extend or shorten the simulation. A zero
        // or negative duration never makes SimulandoQueda true.
        _simularAte = DateTime.UtcNow + duracao;
        Log.Info($"Simulação de queda da internet ligada até {_simularAte.ToLocalTime():HH:mm:ss} (nada é gravado).");
        Avisar();
    }

    /// <summary>Desliga a simulação de queda e volta ao normal.</summary>
    public void PararSimulacao()
    {
        // A simulation that has already expired still holds a deadline, so it is cleared and
        // logged here. Avisar stays silent if the verdict is unchanged.
        if (_simularAte == DateTime.MinValue) return;
        _simularAte = DateTime.MinValue;
        Log.Info("Simulação de queda da internet desligada.");
        Avisar();
    }

    /// <summary>Confere agora e já espera o resultado (o botão "Testar agora").</summary>
    public async Task<ResultadoPing> ConferirAgoraAsync(CancellationToken ct = default)
    {
        try
        {
            // Unlike the loop, this does not check _nuvem.Ativa first.
            var r = await _nuvem.PingAsync(LimitePing, ct);
            Registrar(r);
            return r;
        }
        catch (Exception ex)
        {
            Log.Aviso("Vigia da nuvem: falha ao conferir.", ex);
            // An exception, including cancellation through ct, returns a non-Ok result without
            // going through Registrar. The failure count and Alcancavel stay as they were.
            return new ResultadoPing(false, 0, TimeSpan.Zero, null);
        }
    }

    private async Task LaçoAsync()
    {
        try { await Task.Delay(TimeSpan.FromSeconds(3), _parar.Token); }
        catch (OperationCanceledException) { return; }

        while (!_parar.IsCancellationRequested)
        {
            var espera = Intervalo;
            try
            {
                if (_nuvem.Ativa)
                {
                    var r = await _nuvem.PingAsync(LimitePing, _parar.Token);
                    Registrar(r);
                    // Example: the first failure raises the count to 1, so the next check comes
                    // after 5 s. The second failure raises it to 2, which means out, so the wait
                    // goes back to 20 s.
                    if (!r.Ok && _falhasSeguidas < 2) espera = IntervaloDepoisDeFalha;
                }
                else
                {
                    _falhasSeguidas = 0; // Nuvem desligada: um soluço velho não pode contar quando ela voltar.
                    Alcancavel = null;
                    Avisar(); // Fora do ar vira falso agora, não na próxima conferência.
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log.Aviso("Vigia da nuvem: falha inesperada; confere de novo daqui a pouco.", ex); }

            try
            {
                // WaitAsync returns false on timeout. That timeout is what lets an expired
                // simulation be noticed and announced.
                if (!await _acordar.WaitAsync(espera, _parar.Token)) Avisar(); // Passou o intervalo: reavalia (a simulação pode ter vencido).
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Registrar(ResultadoPing resultado)
    {
        // Results with status -1 leave every property and the failure count untouched.
        if (resultado.Status == -1) return; // Não houve conferência de fato: nada a dizer.

        UltimaConferencia = DateTime.Now;
        if (resultado.HoraNuvem is { } horaNuvem)
            DiferencaRelogio = DateTimeOffset.UtcNow - (horaNuvem + resultado.Tempo / 2); // A viagem contada pela metade.

        if (resultado.Ok)
        {
            _falhasSeguidas = 0;
            Alcancavel = true;
            UltimoTempo = resultado.Tempo;
        }
        else
        {
            // The cap of 10 keeps the counter bounded; any value of 2 or more counts as out.
            _falhasSeguidas = Math.Min(_falhasSeguidas + 1, 10);
            Alcancavel = false;
        }
        Avisar();
    }

    private void Avisar()
    {
        var fora = Fora;
        if (fora == _foraAntes) return;
        _foraAntes = fora;
        Log.Info(fora
            ? (SimulandoQueda
                ? "Contingência: simulando a nuvem fora."
                : "Contingência: a nuvem não responde; a tela final mostra o Wi-Fi do equipamento e o QR local.")
            : "Contingência: a nuvem voltou; a tela final volta ao normal.");
        // Handlers run on whichever thread called Avisar: the loop's pool thread or the caller of
        // SimularQueda, PararSimulacao or ConferirAgoraAsync. Their exceptions are logged so the
        // loop keeps running.
        try { Mudou?.Invoke(fora); }
        catch (Exception ex) { Log.Aviso("Vigia da nuvem: falha ao avisar a mudança.", ex); }
    }

    public void Dispose()
    {
        // Cancelling ends the pending delay, ping or wait, and the loop leaves through its break
        // paths. Clearing Mudou afterwards stops late notifications.
        _parar.Cancel();
        Mudou = null;
    }
}
