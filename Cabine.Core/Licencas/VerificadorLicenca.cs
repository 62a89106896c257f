/*
 * Reads and evaluates the licence token the licence server issues. A token is two base64url parts
 * joined by a dot: the JSON contents (chave, maquina, cliente, emitido, validade, usarAte, teste)
 * and an ECDSA P-256 / SHA-256 signature of the first part. Only the server holds the private key;
 * the program carries the public key below and accepts nothing it does not verify. The
 * evaluation uses the later of the current time and the highest date already seen, so turning the
 * computer's clock back does not bring an expired token back.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cabine.Core.Licencas;

/// <summary>Confere a assinatura dos tokens de licença e avalia a licença gravada.</summary>
public static class VerificadorLicenca
{
    // Chave pública do servidor de licenças (SubjectPublicKeyInfo, P-256).
    private const string ChavePublica =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE0bku4yTe029+zHkTZYSaVqaLDInynW3gwT+iRVu6+Ni5eU0Z0Mb0EwfWb8pRCu1ZT8lqEgUBMLIFJdUqhSyuoQ==";

    /// <summary>
    /// Conteúdo do token quando ele é legível, deste computador e assinado pelo servidor; senão null.
    /// </summary>
    public static DadosLicenca? Ler(string? token, string maquina)
    {
        var (dados, falha) = Conferir(token, maquina);
        return falha is null ? dados : null;
    }

    /// <summary>
    /// Avalia o token neste computador. <paramref name="horaNuvem"/>, quando conhecida, vale no lugar de
    /// <paramref name="agora"/>; a <paramref name="maiorDataVista"/> impede o relógio de voltar.
    /// </summary>
    public static AvaliacaoLicenca Avaliar(string? token, string maquina, DateTime agora, DateTime? horaNuvem, DateTime? maiorDataVista)
    {
        var (dados, falha) = Conferir(token, maquina);
        if (falha is not null || dados is null)
        {
            return new AvaliacaoLicenca(falha ?? SituacaoLicenca.Invalida, null, falha switch
            {
                SituacaoLicenca.SemLicenca => "Nenhuma licença neste computador. Entre com a conta da cabine.",
                SituacaoLicenca.OutraMaquina => "A licença gravada é de outro computador. Entre com a conta da cabine neste computador.",
                _ => "A licença gravada não é válida. Entre de novo com a conta da cabine.",
            });
        }

        var d = dados;
        DateTime momento = horaNuvem ?? agora;
        if (maiorDataVista is DateTime vista && vista > momento)
        {
            momento = vista;
        }

        if (momento <= d.Validade && momento <= d.UsarAte)
        {
            return new AvaliacaoLicenca(SituacaoLicenca.Valida, d, d.TesteGratis
                ? $"Teste grátis ativo até {Data(d.Validade)}."
                : $"Licença válida até {Data(d.Validade)}.");
        }

        // Depois do fim do plano o token ainda vale até UsarAte; o teste grátis termina na validade.
        if (!d.TesteGratis && momento <= d.UsarAte)
        {
            return new AvaliacaoLicenca(SituacaoLicenca.Carencia, d,
                $"O plano venceu em {Data(d.Validade)}. A cabine segue liberada até {Data(d.UsarAte)} enquanto a renovação não chega.");
        }

        string mensagem = d.TesteGratis && momento > d.Validade
            ? $"O teste grátis terminou em {Data(d.Validade)}."
            : momento > d.Validade
                ? $"O plano venceu em {Data(d.Validade)}."
                : $"A licença não é renovada desde {Data(d.Emitido)}: conecte o computador à internet para renovar.";
        return new AvaliacaoLicenca(SituacaoLicenca.Vencida, d, mensagem);
    }

    /// <summary>
    /// A maior data vista depois desta avaliação: avança até agora quando há um token deste computador,
    /// nunca volta.
    /// </summary>
    public static DateTime? NovaMaiorDataVista(AvaliacaoLicenca avaliacao, DateTime agora, DateTime? maiorAtual)
    {
        if (avaliacao.Dados is null)
        {
            return maiorAtual;
        }

        return maiorAtual is DateTime antes && antes >= agora ? antes : agora;
    }

    private static string Data(DateTime utc) => utc.ToLocalTime().ToString("dd/MM/yyyy");

    // Null na situação quando o token passa em tudo. A máquina é conferida antes da assinatura para
    // a mensagem dizer que o token é de outro computador.
    private static (DadosLicenca? Dados, SituacaoLicenca? Situacao) Conferir(string? token, string maquina)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return (null, SituacaoLicenca.SemLicenca);
        }

        string[] partes = token.Trim().Split('.');
        if (partes.Length != 2 || LerConteudo(partes[0]) is not { } dados)
        {
            return (null, SituacaoLicenca.Invalida);
        }

        if (!string.Equals(dados.Maquina, maquina, StringComparison.Ordinal))
        {
            return (null, SituacaoLicenca.OutraMaquina);
        }

        return AssinaturaConfere(partes[0], partes[1]) ? (dados, null) : (null, SituacaoLicenca.Invalida);
    }

    private static DadosLicenca? LerConteudo(string parte)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(Base64Url(parte));
            JsonElement raiz = doc.RootElement;
            string? Texto(string nome) => raiz.TryGetProperty(nome, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            DateTime? Quando(string nome) => raiz.TryGetProperty(nome, out JsonElement v) && v.ValueKind == JsonValueKind.String
                && v.TryGetDateTime(out DateTime quando) ? quando.ToUniversalTime() : null;

            string? chave = Texto("chave");
            string? maquina = Texto("maquina");
            DateTime? emitido = Quando("emitido");
            DateTime? validade = Quando("validade");
            DateTime? usarAte = Quando("usarAte");
            if (string.IsNullOrEmpty(chave) || string.IsNullOrEmpty(maquina)
                || emitido is null || validade is null || usarAte is null)
            {
                return null;
            }

            bool teste = raiz.TryGetProperty("teste", out JsonElement t) && t.ValueKind == JsonValueKind.True;
            return new DadosLicenca(chave, maquina, Texto("cliente") ?? "", emitido.Value, validade.Value, usarAte.Value, teste);
        }
        catch (Exception ex) when (ex is FormatException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    private static bool AssinaturaConfere(string conteudo, string assinatura)
    {
        try
        {
            using ECDsa chave = ECDsa.Create();
            chave.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ChavePublica), out _);
            return chave.VerifyData(Encoding.ASCII.GetBytes(conteudo), Base64Url(assinatura),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    private static byte[] Base64Url(string texto)
    {
        string b64 = texto.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '='));
    }
}
