/*
 * Tells a refusal by the licence server apart from a server that merely failed. The renewal gets
 * back only a sentence: the server's own "erro" text is its refusal (plan cancelled, computer
 * released from the account), while "O servidor respondeu NNN." is the program's sentence for an
 * answer without one.
 */
namespace Cabine.Core.Licencas;

/// <summary>Lê a frase de uma renovação que não deu certo.</summary>
public static class RecusaRenovacao
{
    /// <summary>
    /// A mensagem da recusa quando a frase veio do servidor; null quando foi só uma falha sem motivo.
    /// </summary>
    public static string? Ler(string? erro)
    {
        if (string.IsNullOrWhiteSpace(erro) || erro.StartsWith("O servidor respondeu", StringComparison.Ordinal))
        {
            return null;
        }

        return erro.Trim();
    }
}
