/*
 * The on-disk queue of e-mail requests of an event: one JSON file per request under
 * Envios/Emails in the event folder, named after the session and the address, so the same request
 * is never queued twice. A session takes at most three requests. A request waits until its
 * session's photo reaches the cloud and expires after seven days.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Cabine.Core.Infra;

namespace Cabine.Core.Compartilhar;

/// <summary>A fila dos pedidos de e-mail de um evento, em Envios/Emails.</summary>
public static class FilaEmails
{
    /// <summary>Pedidos por sessão (o mesmo limite do botão E-mail da tela final).</summary>
    private const int MaxPorSessao = 3;
    /// <summary>Depois disso sem a foto subir, o pedido é abandonado.</summary>
    private static readonly TimeSpan Validade = TimeSpan.FromDays(7);

    private static string Pasta(string pastaEvento) => Path.Combine(pastaEvento, "Envios", "Emails");

    /// <summary>
    /// Põe o pedido na fila; false quando o mesmo endereço já pediu a foto dessa sessão ou a sessão já tem
    /// o máximo de pedidos.
    /// </summary>
    public static bool Adicionar(string pastaEvento, string sessao, string codigo, string email, DateTime? agora)
    {
        string pasta = Pasta(pastaEvento);
        string arquivo = Path.Combine(pasta, sessao + "_" + Resumo(email) + ".json");
        if (File.Exists(arquivo)) return false;
        if (Directory.Exists(pasta) && Directory.EnumerateFiles(pasta, sessao + "_*.json").Count() >= MaxPorSessao) return false;
        ArquivoJson.Salvar(arquivo, new PedidoEmail { Sessao = sessao, Codigo = codigo, Email = email, CriadoEm = agora ?? DateTime.Now });
        return true;
    }

    /// <summary>Os arquivos dos pedidos na fila do evento, do mais antigo ao mais novo.</summary>
    public static List<string> Pedidos(string pastaEvento)
    {
        string pasta = Pasta(pastaEvento);
        if (!Directory.Exists(pasta)) return new List<string>();
        return Directory.GetFiles(pasta, "*.json").OrderBy(File.GetLastWriteTimeUtc).ToList();
    }

    /// <summary>
    /// Lê um pedido. Null com <paramref name="ilegivel"/> verdadeiro: não deu para ler agora (arquivo em uso);
    /// null sem ele: o arquivo sumiu ou não é um pedido.
    /// </summary>
    public static PedidoEmail? Ler(string arquivo, out bool ilegivel)
    {
        ilegivel = false;
        string texto;
        try
        {
            texto = File.ReadAllText(arquivo);
        }
        catch (Exception erro) when (erro is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            ilegivel = true;
            return null;
        }
        try
        {
            var pedido = JsonSerializer.Deserialize<PedidoEmail>(texto, ArquivoJson.Opcoes);
            return pedido == null || pedido.Sessao.Length == 0 || pedido.Codigo.Length == 0 || pedido.Email.Length == 0 ? null : pedido;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Tira o pedido da fila.</summary>
    public static void Remover(string arquivo)
    {
        try { File.Delete(arquivo); }
        catch (Exception erro) when (erro is IOException or UnauthorizedAccessException)
        {
            Log.Aviso("E-mail da foto: não foi possível tirar o pedido da fila.", erro);
        }
    }

    /// <summary>Quantos pedidos o evento tem na fila.</summary>
    public static int Contar(string pastaEvento)
    {
        string pasta = Pasta(pastaEvento);
        return Directory.Exists(pasta) ? Directory.EnumerateFiles(pasta, "*.json").Count() : 0;
    }

    /// <summary>Se o pedido passou de 7 dias sem a foto da sessão subir.</summary>
    public static bool Vencido(PedidoEmail pedido, DateTime agora) => agora - pedido.CriadoEm > Validade;

    /// <summary>
    /// O que fazer depois da resposta da nuvem: 2xx saiu; 429 e 503 pausam os e-mails; sem resposta, 401,
    /// 403, 408 e os demais 5xx tentam de novo; os outros 4xx são recusa definitiva.
    /// </summary>
    public static AcaoEmail AcaoDaResposta(int status) => status switch
    {
        >= 200 and < 300 => AcaoEmail.Saiu,
        429 or 503 => AcaoEmail.Pausa,
        401 or 403 or 408 => AcaoEmail.TentarDepois,
        >= 400 and < 500 => AcaoEmail.Sai,
        _ => AcaoEmail.TentarDepois,
    };

    /// <summary>Um resumo curto do endereço para o nome do arquivo (o endereço não vai no nome).</summary>
    private static string Resumo(string email)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..12];
}
