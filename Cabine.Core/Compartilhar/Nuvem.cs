/*
 * What the booth and the owner's cloud compute alike: the event's id in the cloud (from the
 * owner's code, the event's local id and its creation time, so two owners never share an id and the
 * owner's key is not shown in the gallery link), the proof that goes with the event's data (the
 * local id and creation time, from which the cloud rebuilds that id with the owner it knows), and
 * the gallery password, which leaves the booth only as a hash. A password needs at least six letters
 * or digits; blank means no password.
 */
using System.Security.Cryptography;
using System.Text;
using Cabine.Core.Eventos;

namespace Cabine.Core.Compartilhar;

/// <summary>As contas que a cabine e a nuvem fazem do mesmo jeito.</summary>
public static class Nuvem
{
    /// <summary>O mínimo de letras ou números de uma senha de galeria.</summary>
    private const int MinimoSenha = 6;

    /// <summary>O identificador do evento na nuvem, feito do código do dono e da prova do evento.</summary>
    public static string IdEvento(Evento evento, string? dono)
    {
        var (id, ticks) = Prova(evento);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes((dono ?? "").Trim() + "|" + id + "|" + ticks));
        return Convert.ToHexString(hash)[..20].ToLowerInvariant();
    }

    /// <summary>A prova de que o evento é do dono: o id local e o instante de criação, de onde a nuvem refaz o id.</summary>
    public static (string id, long ticks) Prova(Evento evento) => (evento.Id, evento.CriadoEm.Ticks);

    /// <summary>O hash da senha da galeria (a senha em si nunca sai da cabine); null sem senha.</summary>
    public static string? HashSenha(string? senha)
        => string.IsNullOrWhiteSpace(senha)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("galeria|" + senha.Trim()))).ToLowerInvariant();

    /// <summary>Se a senha pode valer: vazia (galeria sem senha) ou com pelo menos 6 letras ou números.</summary>
    public static bool SenhaGaleriaAceita(string? senha)
        => string.IsNullOrWhiteSpace(senha) || senha.Count(char.IsLetterOrDigit) >= MinimoSenha;
}
