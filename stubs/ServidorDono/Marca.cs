/*
 * Stand-in for the cloud's client customisation link (the owner's routes under api/marca, known by
 * the bearer token, and the client's public file route). Everything lives under marca/<code>/:
 *   link.json      the link: account, validity (60 days), the link it replaces, the applied version;
 *   pedido.json    what the booth asked for when creating it;
 *   atuais/<slot>  the booth's current files, uploaded at creation (with <slot>.nome, the file name);
 *   proposta.json  what the client saved on the link's page: versao, enviada, enviado, observacoes,
 *                  aparencia (values), textos and arquivos ({slot: {tipo}}), with the files in v<versao>/<slot>.
 *                  The client's page writes these; here whoever plays the client puts them there.
 *   POST   api/marca                     creates a link: {codigo, link, validade}.
 *   PUT    api/marca/{codigo}/arq/{vaga} stores a current file of the booth.
 *   GET    api/marca/{codigo}            the client's proposal (version 0 while there is none).
 *   GET    api/marca/{codigo}/arq/{vaga}?v=N and marca/{codigo}/arq/{vaga}?v=N   a proposal file.
 *   POST   api/marca/{codigo}/aplicada   records that the proposal was applied.
 *   DELETE api/marca/{codigo}            deletes the link and all it holds.
 * Another account's link answers 403; a link expired more than 7 days ago answers 410.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ServidorDono;

public static partial class Servidor
{
    static partial void MapearMarca(WebApplication app, string pasta)
    {
        string pastaMarca = Path.Combine(pasta, "marca");
        string PastaLink(string codigo) => Path.Combine(pastaMarca, codigo);

        JsonObject? LerJson(string arquivo)
            => File.Exists(arquivo) ? JsonNode.Parse(File.ReadAllText(arquivo)) as JsonObject : null;

        // O link de quem pede, ou a resposta de erro (inexistente, de outra conta, vencido há mais de 7 dias).
        (JsonObject? link, IResult? erro) Abrir(string codigo, string? conta)
        {
            if (!NomeSeguro(codigo) || LerJson(Path.Combine(PastaLink(codigo), "link.json")) is not { } link)
                return (null, Erro("Link não encontrado.", 404));
            if (conta != null && link["conta"]?.GetValue<string>() != conta)
                return (null, Erro("Este link é de outra conta.", 403));
            if (DateTime.UtcNow > link["validade"]!.GetValue<DateTime>().AddDays(7))
                return (null, Erro("O link venceu há mais de 7 dias.", 410));
            return (link, null);
        }

        app.MapPost("/api/marca", async (HttpRequest pedido) =>
        {
            if (Conta(pedido) is not { } conta) return Erro("Sem licença.", 401);
            JsonObject? dados;
            try { dados = await JsonNode.ParseAsync(pedido.Body) as JsonObject; }
            catch (JsonException) { dados = null; }
            if (dados is null) return Erro("Pedido inválido.", 400);
            string codigo = RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyz23456789", 10);
            var validade = DateTime.UtcNow.AddDays(60);
            string? substitui = dados["substitui"]?.GetValue<string>();
            Directory.CreateDirectory(PastaLink(codigo));
            await File.WriteAllTextAsync(Path.Combine(PastaLink(codigo), "pedido.json"), dados.ToJsonString());
            await File.WriteAllTextAsync(Path.Combine(PastaLink(codigo), "link.json"), new JsonObject
            {
                ["conta"] = conta, ["codigo"] = codigo, ["criadoEm"] = DateTime.UtcNow, ["validade"] = validade,
                ["substitui"] = substitui, ["versaoAplicada"] = 0,
            }.ToJsonString());
            // O link antigo fica travado: quem abrir vê que há um novo.
            if (substitui != null && Abrir(substitui, conta).link is { } antigo)
            {
                antigo["substituidoPor"] = codigo;
                await File.WriteAllTextAsync(Path.Combine(PastaLink(substitui), "link.json"), antigo.ToJsonString());
            }
            return Results.Json(new
            {
                codigo,
                link = $"http://localhost:{pedido.Host.Port}/marca/{codigo}",
                validade = validade.ToString("o"),
            });
        });

        app.MapPut("/api/marca/{codigo}/arq/{vaga}", async (string codigo, string vaga, HttpRequest pedido) =>
        {
            if (Conta(pedido) is not { } conta) return Erro("Sem licença.", 401);
            var (_, erro) = Abrir(codigo, conta);
            if (erro != null) return erro;
            if (!NomeSeguro(vaga)) return Erro("Vaga inválida.", 400);
            if (pedido.ContentLength > 15L * 1024 * 1024) return Erro("Arquivo grande demais.", 413);
            string atuais = Path.Combine(PastaLink(codigo), "atuais");
            Directory.CreateDirectory(atuais);
            await using (var destino = File.Create(Path.Combine(atuais, vaga)))
                await pedido.Body.CopyToAsync(destino);
            await File.WriteAllTextAsync(Path.Combine(atuais, vaga + ".nome"), Uri.UnescapeDataString(pedido.Headers["x-nome"].ToString()));
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/marca/{codigo}", (string codigo, HttpRequest pedido) =>
        {
            if (Conta(pedido) is not { } conta) return Erro("Sem licença.", 401);
            var (link, erro) = Abrir(codigo, conta);
            if (erro != null) return erro;
            var proposta = LerJson(Path.Combine(PastaLink(codigo), "proposta.json")) ?? new JsonObject();
            int versao = proposta["versao"]?.GetValue<int>() ?? 0;
            return Results.Json(new JsonObject
            {
                ["codigo"] = codigo,
                ["versao"] = versao,
                ["enviada"] = proposta["enviada"]?.GetValue<bool>() ?? false,
                ["enviado"] = proposta["enviado"]?.DeepClone(),
                ["aplicada"] = versao > 0 && link!["versaoAplicada"]!.GetValue<int>() >= versao,
                ["vencido"] = DateTime.UtcNow > link!["validade"]!.GetValue<DateTime>(),
                ["observacoes"] = proposta["observacoes"]?.DeepClone(),
                ["aparencia"] = proposta["aparencia"]?.DeepClone() ?? new JsonObject(),
                ["textos"] = proposta["textos"]?.DeepClone() ?? new JsonObject(),
                ["arquivos"] = proposta["arquivos"]?.DeepClone() ?? new JsonObject(),
            });
        });

        // Um arquivo da proposta, numa versão dada; a rota do dono pede a licença, a da pessoa não.
        IResult Arquivo(string codigo, string vaga, int? v, string? conta)
        {
            var (_, erro) = Abrir(codigo, conta);
            if (erro != null) return erro;
            string arquivo = Path.Combine(PastaLink(codigo), "v" + (v ?? 0), vaga);
            return NomeSeguro(vaga) && File.Exists(arquivo)
                ? Results.File(File.ReadAllBytes(arquivo), "application/octet-stream")
                : Erro("Arquivo não encontrado.", 404);
        }

        app.MapGet("/api/marca/{codigo}/arq/{vaga}", (string codigo, string vaga, int? v, HttpRequest pedido) =>
            Conta(pedido) is { } conta ? Arquivo(codigo, vaga, v, conta) : Erro("Sem licença.", 401));

        app.MapGet("/marca/{codigo}/arq/{vaga}", (string codigo, string vaga, int? v) => Arquivo(codigo, vaga, v, null));

        app.MapPost("/api/marca/{codigo}/aplicada", async (string codigo, HttpRequest pedido) =>
        {
            if (Conta(pedido) is not { } conta) return Erro("Sem licença.", 401);
            var (link, erro) = Abrir(codigo, conta);
            if (erro != null) return erro;
            link!["versaoAplicada"] = LerJson(Path.Combine(PastaLink(codigo), "proposta.json"))?["versao"]?.GetValue<int>() ?? 0;
            await File.WriteAllTextAsync(Path.Combine(PastaLink(codigo), "link.json"), link.ToJsonString());
            return Results.Json(new { ok = true });
        });

        app.MapDelete("/api/marca/{codigo}", (string codigo, HttpRequest pedido) =>
        {
            if (Conta(pedido) is not { } conta) return Erro("Sem licença.", 401);
            if (!NomeSeguro(codigo) || !Directory.Exists(PastaLink(codigo))) return Erro("Link não encontrado.", 404);
            if (LerJson(Path.Combine(PastaLink(codigo), "link.json"))?["conta"]?.GetValue<string>() != conta)
                return Erro("Este link é de outra conta.", 403);
            Directory.Delete(PastaLink(codigo), recursive: true);
            return Results.Json(new { ok = true });
        });
    }
}
