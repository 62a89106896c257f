/*
 * Checks the update server for a newer version of the program and downloads its installer. The
 * server is the licence server's address: atualizacao/versao.json says the version, the release
 * notes and the installer's address (absolute or relative to that file). Iniciar checks two
 * minutes after start and then every six hours; the operator panel can check at any time. The
 * installer only runs through Instalar, and only while no session is running and the cloud has no
 * photos waiting (the guard ContextoCabine gives).
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Licencas;

/// <summary>Atualização do programa: verifica, baixa o instalador e o executa quando pode.</summary>
internal sealed class ServicoAtualizacao : IDisposable
{
    /// <summary>Versão deste programa.</summary>
    public static Version VersaoAtual { get; } =
        typeof(ServicoAtualizacao).Assembly.GetName().Version ?? new Version(0, 0, 0);

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly ConfigCabine _config;
    private readonly Func<bool> _podeInstalar;
    private readonly CancellationTokenSource _parar = new();
    // Uma verificação por vez (a do laço e a do botão do painel).
    private readonly SemaphoreSlim _verificando = new(1, 1);
    private int _sessoes;

    /// <param name="config">Configuração (endereço do servidor de licenças).</param>
    /// <param name="podeInstalar">Se a nuvem deixa instalar agora (nada esperando para subir).</param>
    public ServicoAtualizacao(ConfigCabine config, Func<bool> podeInstalar)
    {
        _config = config;
        _podeInstalar = podeInstalar;
    }

    /// <summary>Frase da última verificação; vazia antes da primeira.</summary>
    public string Situacao { get; private set; } = "";

    /// <summary>Novidades da versão nova.</summary>
    public string? Notas { get; private set; }

    /// <summary>Versão nova encontrada no servidor.</summary>
    public string? VersaoNova { get; private set; }

    /// <summary>Caminho do instalador baixado, pronto para instalar.</summary>
    public string? InstaladorPronto { get; private set; }

    /// <summary>Por que a última instalação não começou.</summary>
    public string? ErroInstalacao { get; private set; }

    /// <summary>A situação mudou (em qualquer thread).</summary>
    public event Action? Mudou;

    public void Iniciar() => _ = Task.Run(async () =>
    {
        TimeSpan espera = TimeSpan.FromMinutes(2);
        while (!_parar.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(espera, _parar.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            espera = TimeSpan.FromHours(6);
            await VerificarAsync(false);
        }
    });

    /// <summary>Uma sessão começou: não instala até ela terminar.</summary>
    public void SessaoComecou() => Interlocked.Increment(ref _sessoes);

    public void SessaoTerminou() => Interlocked.Decrement(ref _sessoes);

    /// <summary>
    /// Lê a versão do servidor e, se for mais nova, baixa o instalador. Só a verificação pedida pelo
    /// operador (<paramref name="manual"/>) troca a frase quando o servidor não responde.
    /// </summary>
    public async Task VerificarAsync(bool manual)
    {
        if (!await _verificando.WaitAsync(0))
        {
            return;
        }

        try
        {
            string servidor = ServicoLicenca.EnderecoSeguro(_config.ServidorLicencas, out _) ?? ServicoLicenca.ServidorPadrao;
            var endereco = new Uri(servidor + "/atualizacao/versao.json");
            using JsonDocument doc = JsonDocument.Parse(await _http.GetStringAsync(endereco, _parar.Token));
            JsonElement raiz = doc.RootElement;
            string? Texto(string nome) => raiz.TryGetProperty(nome, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (!Version.TryParse(Texto("versao"), out Version? versao) || Texto("instalador") is not { Length: > 0 } instalador)
            {
                throw new JsonException("versao.json sem versão ou instalador.");
            }

            if (versao <= VersaoAtual)
            {
                VersaoNova = null;
                Notas = null;
                InstaladorPronto = null;
                Situacao = $"Versão {VersaoAtual.ToString(3)} é a mais recente (verificado às {DateTime.Now:HH:mm}).";
                Mudou?.Invoke();
                return;
            }

            if (VersaoNova == versao.ToString() && InstaladorPronto is not null && File.Exists(InstaladorPronto))
            {
                return;
            }

            VersaoNova = versao.ToString();
            Notas = Texto("notas");
            InstaladorPronto = null;
            Situacao = $"Baixando a versão {VersaoNova}…";
            Mudou?.Invoke();

            var origem = new Uri(endereco, instalador);
            string pasta = Path.Combine(Path.GetTempPath(), "CabineFotos-atualizacao");
            Directory.CreateDirectory(pasta);
            string destino = Path.Combine(pasta, Path.GetFileName(origem.LocalPath));
            using (HttpResponseMessage resposta = await _http.GetAsync(origem, HttpCompletionOption.ResponseHeadersRead, _parar.Token))
            {
                resposta.EnsureSuccessStatusCode();
                await using var arquivo = File.Create(destino + ".baixando");
                await resposta.Content.CopyToAsync(arquivo, _parar.Token);
            }

            File.Move(destino + ".baixando", destino, overwrite: true);
            InstaladorPronto = destino;
            Situacao = $"Versão {VersaoNova} pronta para instalar (esta é a {VersaoAtual.ToString(3)}).";
            Log.Info($"Atualização: versão {VersaoNova} baixada.");
            Mudou?.Invoke();
        }
        catch (OperationCanceledException) when (_parar.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or UriFormatException or UnauthorizedAccessException)
        {
            Log.Aviso("Atualização: não deu para verificar agora.", ex);
            if (manual || InstaladorPronto is null && VersaoNova is not null)
            {
                Situacao = "Não deu para verificar atualizações agora (sem internet ou servidor fora do ar). Tente de novo mais tarde.";
                Mudou?.Invoke();
            }
        }
        finally
        {
            _verificando.Release();
        }
    }

    /// <summary>
    /// Executa o instalador baixado, se nenhuma sessão está em andamento e a nuvem não tem fotos
    /// esperando; senão devolve false com o motivo em <see cref="ErroInstalacao"/>.
    /// </summary>
    public bool Instalar()
    {
        ErroInstalacao = null;
        if (InstaladorPronto is null || !File.Exists(InstaladorPronto))
        {
            ErroInstalacao = "O instalador não está mais baixado. Toque em Verificar atualização.";
            InstaladorPronto = null;
            return false;
        }

        if (Volatile.Read(ref _sessoes) > 0)
        {
            ErroInstalacao = "Há uma sessão em andamento: instale quando a cabine estiver parada.";
            return false;
        }

        if (!_podeInstalar())
        {
            ErroInstalacao = "Ainda há fotos esperando para subir para a nuvem. Deixe a cabine com internet até a fila zerar e instale depois.";
            return false;
        }

        try
        {
            Process.Start(new ProcessStartInfo(InstaladorPronto, "/SILENT") { UseShellExecute = true });
            Log.Info($"Atualização: instalando a versão {VersaoNova}.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Erro("Atualização: o instalador não abriu.", ex);
            ErroInstalacao = $"O instalador não abriu: {ex.Message}";
            return false;
        }
    }

    public void Dispose()
    {
        _parar.Cancel();
        _http.Dispose();
    }
}
