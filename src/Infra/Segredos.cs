/*
 * Wraps account values with DPAPI for the current Windows user and marks the result with the
 * prefix followed by Base64. Proteger and Abrir are inverses that pass through any unprefixed
 * value, so plain values stored in the file keep working.
 */
using System.Security.Cryptography;
using System.Text;
using Cabine.Core.Infra;

namespace Cabine.App.Infra;

/// <summary>
/// Protege dados da conta guardados no config.json.
/// Cifra com a conta do Windows desta máquina (DPAPI); o valor cifrado leva
/// o prefixo "dpapi:". Valor antigo, em texto puro, segue valendo e é
/// devolvido como está.
/// </summary>
internal static class Segredos
{
    private const string Prefixo = "dpapi:";
    // Fixo pelo programa, não secreto; o que protege é estar amarrado à conta
    // do Windows desta máquina. Trocar o valor invalida o que já foi guardado.
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("IxtaLia|v1");

    public static bool Protegido(string? valor) =>
        valor != null && valor.StartsWith(Prefixo, StringComparison.Ordinal);

    public static string? Proteger(string? valor)
    {
        // Already prefixed values come back unchanged, so calling Proteger twice never encrypts
        // twice; null and empty also stay as they are.
        if (string.IsNullOrEmpty(valor) || Protegido(valor)) return valor;
        try
        {
            var cifrado = ProtectedData.Protect(Encoding.UTF8.GetBytes(valor), Entropia,
                DataProtectionScope.CurrentUser);
            return Prefixo + Convert.ToBase64String(cifrado);
        }
        catch (Exception ex)
        {
            // Não é crítico: o dado segue no arquivo, como antes.
            Log.Aviso("Não foi possível proteger os dados da conta; ficam guardados como estão.", ex);
            // On failure the plain value is returned, so it is stored unprotected and Protegido
            // stays false for it.
            return valor;
        }
    }

    /// <summary>
    /// O valor em memória. `falhou` diz se o arquivo trazia um valor cifrado
    /// que a conta atual não conseguiu abrir. Null quando não abre.
    /// </summary>
    public static string? Abrir(string? valor, out bool falhou)
    {
        falhou = false;
        // Unprefixed values are treated as plain text and returned as is, with falhou false.
        if (string.IsNullOrEmpty(valor) || !Protegido(valor)) return valor;
        try
        {
            // A malformed Base64 tail also lands in the catch and counts as falhou.
            var aberto = ProtectedData.Unprotect(Convert.FromBase64String(valor.Substring(Prefixo.Length)),
                Entropia, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(aberto);
        }
        catch (Exception ex)
        {
            // Outro Windows, outro perfil, ou o arquivo copiado de outra máquina:
            // não abre. O cliente entra de novo com a conta.
            falhou = true;
            Log.Aviso("Não foi possível abrir os dados da conta; entre de novo com a conta.", ex);
            return null;
        }
    }

    /// <summary>
    /// A versão do e-mail que pode ir para o log: só o começo do login e o domínio.
    /// </summary>
    public static string MascararEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "(sem e-mail)";
        var arroba = email.IndexOf('@');
        if (arroba <= 0) return "***";
        var antes = email[..arroba];
        // For example, "xyz@dominio" becomes "xy***@dominio" and "ab@dominio" becomes
        // "a***@dominio". A value that starts with "@" or has none gives "***".
        return (antes.Length <= 2 ? antes[..1] : antes[..2]) + "***" + email[arroba..];
    }
}
