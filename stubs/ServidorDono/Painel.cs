/*
 * Stand-in for the owner's online panel and the update server.
 * Panel: POST api/status stores each status a booth sends (one line per status in
 * painel/<booth>.jsonl, the booth known by its bearer token); a status less than five seconds
 * after the previous one of the same booth gets 429 with the seconds to wait. POST api/diagnostico
 * stores the report and answers a support code.
 * Update server: GET/HEAD atualizacao/<file> serves the files placed in the data folder's
 * atualizacao/ (versao.json and the installers it names).
 */
using System.Security.Cryptography;
using System.Text;

namespace ServidorDono;

public static partial class Servidor
{
    static partial void MapearPainel(WebApplication app, string pasta)
    {
        string pastaPainel = Path.Combine(pasta, "painel");
        string pastaAtualizacao = Path.Combine(pasta, "atualizacao");

        // A cabine é conhecida pelo token do cabeçalho Authorization.
        string? Cabine(HttpRequest pedido)
        {
            string cabecalho = pedido.Headers.Authorization.ToString();
            if (!cabecalho.StartsWith("Bearer ", StringComparison.Ordinal) || cabecalho.Length <= 7)
                return null;
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cabecalho[7..].Trim())))[..16];
        }

        app.MapPost("/api/status", async (HttpRequest pedido) =>
        {
            if (Cabine(pedido) is not { } cabine)
                return Results.Json(new { erro = "Sem licença." }, statusCode: StatusCodes.Status401Unauthorized);
            string arquivo = Path.Combine(pastaPainel, cabine + ".jsonl");
            if (File.Exists(arquivo) && DateTime.UtcNow - File.GetLastWriteTimeUtc(arquivo) < TimeSpan.FromSeconds(5))
                return Results.Json(new { erro = "Status demais.", esperar = 30 }, statusCode: StatusCodes.Status429TooManyRequests);
            using var leitor = new StreamReader(pedido.Body);
            string corpo = (await leitor.ReadToEndAsync()).ReplaceLineEndings(" ");
            Directory.CreateDirectory(pastaPainel);
            await File.AppendAllTextAsync(arquivo, corpo + "\n");
            return Results.Json(new { ok = true });
        });

        app.MapPost("/api/diagnostico", async (HttpRequest pedido) =>
        {
            if (Cabine(pedido) is not { } cabine)
                return Results.Json(new { erro = "Sem licença." }, statusCode: StatusCodes.Status401Unauthorized);
            using var leitor = new StreamReader(pedido.Body);
            string corpo = await leitor.ReadToEndAsync();
            string codigo = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            Directory.CreateDirectory(Path.Combine(pastaPainel, cabine));
            await File.WriteAllTextAsync(Path.Combine(pastaPainel, cabine, $"diagnostico-{codigo}.json"), corpo);
            return Results.Json(new { codigo, validoAte = DateTime.UtcNow.AddDays(7) });
        });

        app.MapMethods("/atualizacao/{arquivo}", [HttpMethods.Get, HttpMethods.Head], (string arquivo) =>
        {
            string caminho = Path.Combine(pastaAtualizacao, Path.GetFileName(arquivo));
            return File.Exists(caminho)
                ? Results.File(caminho, caminho.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream")
                : Results.NotFound();
        });
    }
}
