/*
 * Sends JSON messages from the booth to the owner's online panel and runs the periodic health
 * signal that uses them. ClientePainelDono holds one shared HttpClient and turns every outcome
 * into a RespostaPainel, so it never throws for network trouble. ServicoSinalVida runs a
 * background loop that wakes every ten seconds or on request, collects the booth status and posts
 * it when PainelDono allows. It keeps state across rounds: the last attempt, the last accepted
 * signature and a 429 back-off. AvisarEncerramento is a separate, blocking path used on shutdown.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Cabine.App.Licencas;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Infra;

/// <summary>Resposta da nuvem para uma mensagem do programa: quem decide o código HTTP, e não o Windows.</summary>
internal sealed record RespostaPainel(bool Ok, int Status, string? Corpo);

/// <summary>
/// O elo entre o programa e o Painel do Dono: uma mensagem para a nuvem, com a licença desta cabine.
/// Um único cliente parado na vida da janela: cada mensagem abria e fechava o seu, que o Windows deixa
/// guardado uns minutos. Com o laço contínuo do sinal de vida, a fila disso cresceu sem limite enquanto
/// a internet estava fora.
/// </summary>
internal static class ClientePainelDono
{
    /// <summary>
    /// A twenty-second timeout bounds each send, and the send can also end earlier through the
    /// caller's token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// The panel counts as connected once a license token is set; whether the address is usable is
    /// checked later, in PostarAsync.
    /// </summary>
    public static bool Conectada(ConfigCabine config)
        => !string.IsNullOrWhiteSpace(config.LicencaToken);

    public static string? Endereco(ConfigCabine config)
        => ServicoLicenca.EnderecoSeguro(config.EnderecoSite, out _);

    public static async Task<RespostaPainel> PostarAsync(ConfigCabine config, string rota, string json, CancellationToken ct = default)
    {
        var endereco = Endereco(config);
        var token = config.LicencaToken?.Trim();
        // Status -1 means nothing was sent because there is no usable address or token, which
        // keeps it apart from 0, used for network or cancellation failures.
        if (endereco is null || string.IsNullOrEmpty(token))
            return new RespostaPainel(false, -1, null);
        try
        {
            // The slash appended to the base makes the relative route resolve under the base's
            // last path segment instead of replacing it.
            using var pedido = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(endereco + "/"), rota));
            pedido.Content = new StringContent(json, Encoding.UTF8, "application/json");
            pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resposta = await Http.SendAsync(pedido, ct);
            var corpo = await resposta.Content.ReadAsStringAsync(ct);
            // The body is cut to 4000 characters, so a large error page can't grow what callers
            // keep or log.
            return new RespostaPainel(resposta.IsSuccessStatusCode, (int)resposta.StatusCode,
                corpo.Length > 4000 ? corpo[..4000] : corpo);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or InvalidOperationException)
        {
            // Quem só tem o programa não precisa saber da nuvem. InvalidOperationException é a chave
            // ou a forma da URL que a verificação de HTTPS recusou.
            return new RespostaPainel(false, 0, null);
        }
    }
}

/// <summary>
/// O sinal de vida que o programa dá ao Painel do Dono. Um laço parado: no máximo um envio por volta,
/// e nada dispara estes através da rede. As marcas passadas para o programa acordam outro
/// (<see cref="MainWindow.AplicarMarcasDaNuvem"/>), e este não reage a elas, para não arrastar as marcas.
/// </summary>
internal sealed class ServicoSinalVida : IDisposable
{
    /// <summary>Entre uma conferência e a seguinte. O envio de verdade passa por <see cref="PainelDono.DeveEnviar"/>.</summary>
    private static readonly TimeSpan Conferencia = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The config is read through a delegate on every round, so changes made while the program runs
    /// take effect on the next check.
    /// </summary>
    private readonly Func<ConfigCabine> _config;
    private readonly Func<Task<StatusCabine?>> _coletar;
    private readonly CancellationTokenSource _parar = new();
    /// <summary>
    /// Starts at zero, so the loop's wait only ends early after Acordar releases it.
    /// </summary>
    private readonly SemaphoreSlim _acordar = new(0);
    /// <summary>
    /// UTC instant before which no send is attempted, set after a 429 answer.
    /// </summary>
    private DateTime _esperarAte = DateTime.MinValue;
    /// <summary>
    /// Set before each post, so failed sends also count as attempts when PainelDono.DeveEnviar
    /// decides.
    /// </summary>
    private DateTime? _ultimaTentativa;
    /// <summary>
    /// Signature of the last status the cloud accepted, which DeveEnviar uses to tell whether
    /// anything changed.
    /// </summary>
    private string? _assinaturaEnviada;
    /// <summary>
    /// Limits failure logging to the first failure in a run; a success clears it.
    /// </summary>
    private bool _avisouFalha;

    /// <summary>Com a nuvem aceita: enquanto for recente, o painel a estado vivo da tela "Cabine".</summary>
    public DateTime? UltimoEnvioAceito { get; private set; }

    /// <summary>
    /// No auto-teste o programa roda numa máquina de demonstração: por padrão não se manda o sinal de
    /// vida (não estragaria a tela). O próprio auto-teste liga a liga.
    /// </summary>
    private static bool EnviarNoAutoTeste => Environment.GetEnvironmentVariable("CABINE_TESTE_SINAL") == "1";

    public ServicoSinalVida(Func<ConfigCabine> config, Func<Task<StatusCabine?>> coletar)
    {
        _config = config;
        _coletar = coletar;
    }

    /// <summary>
    /// Fire-and-forget; the loop catches its own exceptions, and each call starts another loop over
    /// the same fields.
    /// </summary>
    public void Iniciar() => _ = Task.Run(LaçoAsync);

    /// <summary>Pede uma conferência agora: começa duas operações depois de a câmera ser aberta.</summary>
    public void Acordar()
    {
        try
        {
            // Releasing only at count zero keeps at most one pending wake, so many requests in a
            // row cause a single extra check.
            if (_acordar.CurrentCount == 0) _acordar.Release();
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// A Dispose during the first delay ends the loop before anything is sent.
    /// </summary>
    private async Task LaçoAsync()
    {
        // Os primeiros trinta segundos são os do Windows ganhando velocidade: ninguém decide com a máquina
        // ainda a carregar os serviços.
        try { await Task.Delay(TimeSpan.FromSeconds(EnviarNoAutoTeste ? 4 : 30), _parar.Token); }
        catch (OperationCanceledException) { return; }

        // An unexpected error in one round is logged and the loop keeps going; only cancellation
        // stops it.
        while (!_parar.IsCancellationRequested)
        {
            try { await ConferirAsync(); }
            catch (OperationCanceledException) { break; }
            catch (Exception e) { Log.Aviso("Sinal de vida: falha inesperada (tenta de novo depois).", e); }
            // Returns after ten seconds or at the first Acordar, whichever comes first; which one
            // happened doesn't matter.
            try { await _acordar.WaitAsync(Conferencia, _parar.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ConferirAsync()
    {
        var config = _config();
        // In self-test the signal is skipped unless CABINE_TESTE_SINAL is "1".
        if (!ClientePainelDono.Conectada(config)
            || (MainWindow.AutoTeste is not null && !EnviarNoAutoTeste))
            return;
        // Status is collected every round, even while a 429 back-off is still running.
        var status = await _coletar();
        if (status is null) return;

        var assinatura = PainelDono.Assinatura(status);
        var agora = DateTime.UtcNow;
        if (agora < _esperarAte) return;
        // DeveEnviar gets the time, the last attempt and whether the signature changed since the
        // last accepted send.
        if (!PainelDono.DeveEnviar(agora, _ultimaTentativa, assinatura != _assinaturaEnviada)) return;
        _ultimaTentativa = agora;

        // Uses the stop token, so a Dispose in mid-send ends up as status 0 and the failure branch
        // below.
        var resposta = await ClientePainelDono.PostarAsync(config, "api/status", PainelDono.JsonStatus(status), _parar.Token);
        if (resposta.Ok)
        {
            _assinaturaEnviada = assinatura;
            // Local time, unlike the UTC values the loop compares with.
            UltimoEnvioAceito = DateTime.Now;
            _avisouFalha = false;
            if (MainWindow.AutoTeste is not null)
                Log.Info($"Sinal de vida enviado ({resposta.Status}): câmera {status.Camera}, impressora {status.Impressora}, internet {status.Internet}.");
            return;
        }
        if (resposta.Status == 429)
            _esperarAte = agora.AddSeconds(Math.Max(PainelDono.LerEsperar(resposta.Corpo) ?? 60, 5));
        if (!_avisouFalha)
        {
            _avisouFalha = true;
            Log.Info(resposta.Status == 0
                ? "Sinal de vida: sem internet agora; manda o estado atual quando voltar."
                : $"Sinal de vida: a nuvem respondeu {resposta.Status}; tenta de novo em alguns minutos.");
        }
    }

    /// <summary>
    /// Avisa a nuvem de que o programa está sendo fechado. Sem esta mensagem, a diferença entre o fechamento
    /// feito pelo dono e a queda por falta de luz da sala era o silêncio.
    /// Rápido no comum e nunca trava: o tempo máximo é o da mensagem.
    /// </summary>
    public void AvisarEncerramento(StatusCabine status, TimeSpan limite)
    {
        try
        {
            var config = _config();
            if (status is null || !ClientePainelDono.Conectada(config)
                || (MainWindow.AutoTeste is not null && !EnviarNoAutoTeste))
                return;
            // A copy of the status with Encerrando set; the caller's record is left unchanged.
            var json = PainelDono.JsonStatus(status with { Encerrando = true });
            using var tempo = new CancellationTokenSource(limite);
            // Running the post on the thread pool keeps its continuations off the caller's
            // context, so blocking in Wait below can't deadlock a UI thread.
            var tarefa = Task.Run(() => ClientePainelDono.PostarAsync(config, "api/status", json, tempo.Token));
            // Blocks for at most the limit plus half a second. Result is read only after the task
            // has finished in time.
            if (tarefa.Wait(limite + TimeSpan.FromMilliseconds(500)) && tarefa.Result.Ok)
                Log.Info("Sinal de vida: o Painel do Dono foi avisado de que o programa foi fechado.");
        }
        catch (Exception e)
        {
            Log.Aviso("Sinal de vida: não deu para avisar o fechamento (o programa fecha normalmente).", e);
        }
    }

    /// <summary>
    /// Only cancels: the loop stops at its next await, and a send in progress is cancelled through
    /// the same token.
    /// </summary>
    public void Dispose() => _parar.Cancel();
}
