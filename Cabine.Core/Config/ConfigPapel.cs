/*
 * The program's own count of the paper roll: how many sheets the roll holds, how many were printed
 * since it was changed, and when to warn. Restantes is derived, never below zero.
 */
namespace Cabine.Core.Config;

/// <summary>Contagem do rolo de papel da impressora.</summary>
public sealed class ConfigPapel
{
    /// <summary>Folhas que cabem num rolo.</summary>
    public int Capacidade { get; set; } = 400;
    /// <summary>Avisa quando restarem esta quantidade de folhas ou menos.</summary>
    public int AvisarQuandoRestar { get; set; } = 30;
    /// <summary>Folhas impressas desde a última troca do rolo.</summary>
    public int FolhasDesdeTroca { get; set; }
    /// <summary>Quando o rolo foi trocado pela última vez; nulo se nunca foi registrado.</summary>
    public DateTime? TrocadoEm { get; set; }

    /// <summary>Folhas que ainda restam pela contagem do programa (nunca negativo).</summary>
    public int Restantes => Math.Max(0, Capacidade - FolhasDesdeTroca);

    /// <summary>Registra um rolo novo: zera a contagem e guarda a hora.</summary>
    public void RegistrarTroca()
    {
        FolhasDesdeTroca = 0;
        TrocadoEm = DateTime.Now;
    }
}
