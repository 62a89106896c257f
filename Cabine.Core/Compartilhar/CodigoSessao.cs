/*
 * The code that names one booth session in its QR link (…/f/CODE). Eight random characters from an
 * alphabet without look-alikes (no 0/O, 1/I); with the owner's key, four more characters follow,
 * a check computed from the eight with that key, so nobody can make up a code of that owner.
 * Valido only checks the form (8 or 12 characters of the alphabet), since the photo server has no
 * key to check the rest.
 */
using System.Security.Cryptography;
using System.Text;

namespace Cabine.Core.Compartilhar;

/// <summary>O código de uma sessão, que vai no link do QR.</summary>
public static class CodigoSessao
{
    private const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const int Letras = 8;
    private const int Conferencia = 4;

    /// <summary>Um código novo: 8 letras sorteadas e, com o dono, a conferência feita com a chave dele.</summary>
    public static string Novo(string? dono)
    {
        string codigo = RandomNumberGenerator.GetString(Alfabeto, Letras);
        if (string.IsNullOrWhiteSpace(dono)) return codigo;
        byte[] hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(dono.Trim()), Encoding.UTF8.GetBytes(codigo));
        return codigo + new string(hash.Take(Conferencia).Select(b => Alfabeto[b % Alfabeto.Length]).ToArray());
    }

    /// <summary>Se o texto tem a forma de um código de sessão (8 ou 12 letras do alfabeto, em maiúsculas).</summary>
    public static bool Valido(string codigo)
        => codigo.Length is Letras or Letras + Conferencia && codigo.All(c => Alfabeto.Contains(c));

    /// <summary>O link da sessão no site: endereço/f/CÓDIGO.</summary>
    public static string Endereco(string endereco, string codigo)
        => endereco.TrimEnd('/') + "/f/" + codigo;
}
