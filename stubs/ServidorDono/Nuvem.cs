/*
 * Stand-in for the owner's cloud site, the part the booth's upload service talks to. Each account
 * is known by the bearer token it sends (a short hash of it names its folder under nuvem/).
 *   GET  api/ping                          200 with the server's clock (body and Date header).
 *   PUT  api/eventos/{id}                  stores the event's data (nuvem/<conta>/eventos/<id>/evento.json);
 *                                          403 when the id belongs to another account.
 *   PUT  api/eventos/{id}/fotos/{codigo}   multipart (foto, miniatura, sessao): stores the photo;
 *                                          409 "não cadastrado" for an unknown event, 409 "já usado"
 *                                          when another event holds the code, 413 past 25 MB, 415
 *                                          when the photo is not a whole JPEG.
 *   POST api/email                         {codigo, email}: records the request (nuvem/<conta>/emails/)
 *                                          when the account holds that photo; 404 otherwise.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServidorDono;

public static partial class Servidor
{
    /// <summary>A conta de quem pede, pelo token do cabeçalho Authorization; null sem token.</summary>
    private static string? Conta(HttpRequest pedido)
    {
        string cabecalho = pedido.Headers.Authorization.ToString();
        if (!cabecalho.StartsWith("Bearer ", StringComparison.Ordinal) || cabecalho[7..].Trim().Length == 0)
            return null;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cabecalho[7..].Trim())))[..16];
    }

    /// <summary>Só letras, dígitos e hífen: nada de caminho dentro do nome.</summary>
    private static bool NomeSeguro(string nome) => nome.Length is > 0 and <= 64 && nome.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private static IResult Erro(string mensagem, int status) => Results.Json(new { erro = mensagem }, statusCode: status);

    static partial void MapearNuvem(WebApplication app, string pasta)
    {
        string pastaNuvem = Path.Combine(pasta, "nuvem");
        string PastaConta(string conta) => Path.Combine(pastaNuvem, conta);
        string PastaEvento(string conta, string id) => Path.Combine(PastaConta(conta), "eventos", id);

        // A conta que tem o evento com esse id, se alguma tem.
        string? DonoDoEvento(string id)
            => Directory.Exists(pastaNuvem)
                ? Directory.GetDirectories(pastaNuvem).Select(Path.GetFileName)
                    .FirstOrDefault(c => File.Exists(Path.Combine(PastaEvento(c!, id), "evento.json")))
                : null;

        // O evento da conta que guarda a foto com esse código.
        string? EventoDaFoto(string conta, string codigo)
        {
            string eventos = Path.Combine(PastaConta(conta), "eventos");
            return Directory.Exists(eventos)
                ? Directory.GetDirectories(eventos).Select(Path.GetFileName)
                    .FirstOrDefault(id => File.Exists(Path.Combine(eventos, id!, "fotos", codigo + ".jpg")))
                : null;
        }

        app.MapGet("/api/ping", (HttpRequest pedido) =>
            Conta(pedido) is null ? Erro("Sem credencial.", 401) : Results.Json(new { agora = DateTime.UtcNow.ToString("o") }));

        app.MapPut("/api/eventos/{id}", async (string id, HttpRequest pedido) =>
        {
            if (Conta(pedido) is not { } conta) return Erro("Sem credencial.", 401);
            if (!NomeSeguro(id)) return Erro("Evento inválido.", 400);
            if (DonoDoEvento(id) is { } dono && dono != conta) return Erro("O evento pertence a outra conta.", 403);
            using var leitor = new StreamReader(pedido.Body);
            string corpo = await leitor.ReadToEndAsync();
            JsonObject? dados;
            try { dados = JsonNode.Parse(corpo) as JsonObject; }
            catch (JsonException) { dados = null; }
            if (dados?["nome"] is null) return Erro("Dados do evento incompletos.", 400);
            dados["recebidoEm"] = DateTime.UtcNow.ToString("o");
            Directory.CreateDirectory(PastaEvento(conta, id));
            await File.WriteAllTextAsync(Path.Combine(PastaEvento(conta, id), "evento.json"), dados.ToJsonString());
            return Results.Json(new { ok = true });
        });

        app.MapPut("/api/eventos/{id}/fotos/{codigo}", async (string id, string codigo, HttpRequest pedido) =>
        {
            if (Conta(pedido) is not { } conta) return Erro("Sem credencial.", 401);
            if (!NomeSeguro(id) || !NomeSeguro(codigo)) return Erro("Código inválido.", 400);
            if (!File.Exists(Path.Combine(PastaEvento(conta, id), "evento.json")))
                return DonoDoEvento(id) is null ? Erro("Evento não cadastrado.", 409) : Erro("A foto pertence a outra conta.", 403);
            if (EventoDaFoto(conta, codigo) is { } outro && outro != id) return Erro("Código já usado por outro evento.", 409);
            if (pedido.ContentLength > 25L * 1024 * 1024) return Erro("Foto grande demais.", 413);
            if (!pedido.HasFormContentType) return Erro("Envie a foto em multipart.", 400);
            var formulario = await pedido.ReadFormAsync();
            if (formulario.Files["foto"] is not { } arquivoFoto) return Erro("Falta a foto.", 400);
            byte[] foto = await Ler(arquivoFoto);
            if (foto.Length < 4 || foto[0] != 0xFF || foto[1] != 0xD8 || foto[^2] != 0xFF || foto[^1] != 0xD9)
                return Erro("A foto não é um JPEG completo.", 415);
            string fotos = Path.Combine(PastaEvento(conta, id), "fotos");
            Directory.CreateDirectory(fotos);
            await File.WriteAllBytesAsync(Path.Combine(fotos, codigo + ".jpg"), foto);
            if (formulario.Files["miniatura"] is { } miniatura)
                await File.WriteAllBytesAsync(Path.Combine(fotos, codigo + ".mini.jpg"), await Ler(miniatura));
            await File.WriteAllTextAsync(Path.Combine(fotos, codigo + ".json"), JsonSerializer.Serialize(new
            {
                codigo,
                sessao = formulario["sessao"].ToString(),
                tamanho = foto.Length,
                recebidaEm = DateTime.UtcNow.ToString("o"),
            }));
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/email", async (HttpRequest pedido) =>
        {
            if (Conta(pedido) is not { } conta) return Erro("Sem credencial.", 401);
            JsonObject? dados;
            try { dados = await JsonNode.ParseAsync(pedido.Body) as JsonObject; }
            catch (JsonException) { dados = null; }
            string codigo = dados?["codigo"]?.GetValue<string>() ?? "";
            string email = dados?["email"]?.GetValue<string>() ?? "";
            if (!NomeSeguro(codigo) || !email.Contains('@')) return Erro("Pedido de e-mail inválido.", 400);
            if (EventoDaFoto(conta, codigo) is not { } evento) return Erro("Foto não encontrada.", 404);
            string emails = Path.Combine(PastaConta(conta), "emails");
            Directory.CreateDirectory(emails);
            await File.WriteAllTextAsync(Path.Combine(emails, $"{DateTime.UtcNow.Ticks}-{codigo}.json"),
                JsonSerializer.Serialize(new { codigo, email, evento, recebidoEm = DateTime.UtcNow.ToString("o") }));
            return Results.Json(new { ok = true }, statusCode: 202);
        });
    }

    private static async Task<byte[]> Ler(IFormFile arquivo)
    {
        using var copia = new MemoryStream();
        await arquivo.CopyToAsync(copia);
        return copia.ToArray();
    }
}
