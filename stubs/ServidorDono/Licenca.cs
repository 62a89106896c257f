/*
 * Stand-in for the licence server: every licence action (/lic/entrar, renovar, liberar, aparelhos,
 * liberar-outro) and the cloud policy (/lic/politica) are refused with a message, the way the real
 * server refuses, so no booth is ever licensed here. The error reports the booths send
 * (/lic/erros) are accepted and each one is stored under erros/ in the data folder.
 */
namespace ServidorDono;

public static partial class Servidor
{
    /// <summary>Frase de toda recusa deste servidor.</summary>
    public const string RecusaLicenca = "Servidor de licenças de teste: nenhuma licença é concedida aqui.";

    static partial void MapearLicenca(WebApplication app, string pasta)
    {
        string pastaErros = Path.Combine(pasta, "erros");

        app.MapPost("/lic/erros", async (HttpRequest pedido) =>
        {
            using var leitor = new StreamReader(pedido.Body);
            string corpo = await leitor.ReadToEndAsync();
            Directory.CreateDirectory(pastaErros);
            await File.WriteAllTextAsync(Path.Combine(pastaErros, $"{DateTime.UtcNow.Ticks}-{Guid.NewGuid():N}.json"), corpo);
            return Results.Json(new { ok = true });
        });

        app.MapGet("/lic/politica", () => Results.Json(new { erro = RecusaLicenca }, statusCode: StatusCodes.Status403Forbidden));

        app.MapPost("/lic/{acao}", (string acao) => Results.Json(new { erro = RecusaLicenca }, statusCode: StatusCodes.Status403Forbidden));
    }
}
