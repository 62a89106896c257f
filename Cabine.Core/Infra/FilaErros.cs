/*
 * The disk queue of logged errors waiting to go to the licence server (erros_pendentes.json). An
 * error that repeats while still queued is counted on its entry instead of queued again, and the
 * queue keeps only the newest entries. EnviarAsync posts one batch to /lic/erros with the licence
 * token and the computer's data, and removes the batch only when the server accepted it.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Cabine.Core.Infra;

/// <summary>Fila em disco dos erros que ainda não foram para o servidor.</summary>
public sealed class FilaErros
{
    /// <summary>Quantos erros a fila guarda; os mais antigos saem primeiro.</summary>
    private const int Maximo = 200;

    /// <summary>Erros por envio.</summary>
    private const int PorEnvio = 20;

    private static readonly JsonSerializerOptions OpcoesEnvio = new(JsonSerializerDefaults.Web);

    private readonly string _arquivo;
    private readonly object _trava = new();
    private readonly List<ErroPendente> _erros;

    /// <summary>Abre a fila gravada no arquivo (vazia quando ele não existe).</summary>
    public FilaErros(string arquivo)
    {
        _arquivo = arquivo;
        _erros = ArquivoJson.Carregar(arquivo, () => new List<ErroPendente>());
    }

    /// <summary>Erros na fila.</summary>
    public int Pendentes
    {
        get
        {
            lock (_trava)
            {
                return _erros.Count;
            }
        }
    }

    /// <summary>Põe o erro na fila e grava; um erro igual que ainda espera só ganha mais uma vez.</summary>
    public void Registrar(string mensagem, Exception? erro, string tipo)
    {
        string texto = Limpar(mensagem, 500);
        string? detalhe = erro?.ToString();
        if (detalhe?.Length > 4000)
        {
            detalhe = detalhe[..4000];
        }

        lock (_trava)
        {
            ErroPendente? igual = _erros.Find(e => e.Tipo == tipo && e.Mensagem == texto && e.Detalhe == detalhe);
            if (igual is not null)
            {
                igual.Vezes++;
                igual.Ultima = DateTime.UtcNow;
            }
            else
            {
                _erros.Add(new ErroPendente { Tipo = tipo, Mensagem = texto, Detalhe = detalhe });
                if (_erros.Count > Maximo)
                {
                    _erros.RemoveRange(0, _erros.Count - Maximo);
                }
            }

            ArquivoJson.Salvar(_arquivo, _erros);
        }
    }

    /// <summary>
    /// Manda os erros mais antigos (um lote) ao servidor; true quando ele aceitou ou não havia nada.
    /// Só tira da fila o que foi aceito.
    /// </summary>
    public async Task<bool> EnviarAsync(HttpClient http, string servidor, string? token, DadosDoComputador computador, CancellationToken ct)
    {
        List<ErroPendente> lote;
        lock (_trava)
        {
            lote = _erros.Take(PorEnvio).ToList();
        }

        if (lote.Count == 0)
        {
            return true;
        }

        try
        {
            using HttpResponseMessage resposta = await http.PostAsJsonAsync(
                $"{servidor.TrimEnd('/')}/lic/erros", new { token, computador, erros = lote }, OpcoesEnvio, ct);
            if (!resposta.IsSuccessStatusCode)
            {
                return false;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            return false;
        }

        lock (_trava)
        {
            _erros.RemoveAll(lote.Contains);
            ArquivoJson.Salvar(_arquivo, _erros);
        }

        return true;
    }

    /// <summary>Texto numa linha só (quebras e controles viram espaço), cortado em <paramref name="maximo"/> caracteres.</summary>
    public static string Limpar(string texto, int maximo)
    {
        var limpo = new StringBuilder(Math.Min(texto.Length, maximo + 1));
        bool espaco = false;
        foreach (char c in texto.Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                espaco = true;
                continue;
            }

            if (espaco && limpo.Length > 0)
            {
                limpo.Append(' ');
            }

            espaco = false;
            limpo.Append(c);
            if (limpo.Length > maximo)
            {
                break;
            }
        }

        return limpo.Length > maximo ? limpo.ToString(0, maximo - 1) + "…" : limpo.ToString();
    }
}

/// <summary>Um erro na fila de envio.</summary>
public sealed class ErroPendente
{
    /// <summary>Quando aconteceu a primeira vez (UTC).</summary>
    public DateTime Quando { get; set; } = DateTime.UtcNow;

    /// <summary>Quando aconteceu a última vez (UTC).</summary>
    public DateTime Ultima { get; set; } = DateTime.UtcNow;

    /// <summary>Quantas vezes aconteceu enquanto esperava.</summary>
    public int Vezes { get; set; } = 1;

    public string Tipo { get; set; } = "erro";

    public string Mensagem { get; set; } = "";

    /// <summary>A exceção, quando houve.</summary>
    public string? Detalhe { get; set; }
}
