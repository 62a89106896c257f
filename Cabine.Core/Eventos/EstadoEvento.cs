/*
 * The counters of an event (estado.json in its folder): sessions, photos, prints and prints that
 * failed. Kept apart from evento.json so counting never rewrites the event's settings.
 */
namespace Cabine.Core.Eventos;

/// <summary>Contadores do evento.</summary>
public sealed class EstadoEvento
{
    /// <summary>Sessões concluídas.</summary>
    public int TotalSessoes { get; set; }
    /// <summary>Fotos tiradas nas sessões concluídas.</summary>
    public int TotalFotos { get; set; }
    /// <summary>Folhas mandadas para a impressora.</summary>
    public int TotalImpressoes { get; set; }
    /// <summary>Folhas que a impressora não imprimiu.</summary>
    public int FalhasImpressao { get; set; }

    /// <summary>Conta uma sessão concluída, com as fotos que ela tirou.</summary>
    public void ContarSessao(int fotos)
    {
        TotalSessoes++;
        TotalFotos += Math.Max(0, fotos);
    }

    /// <summary>Conta folhas mandadas para a impressora.</summary>
    public void ContarImpressoes(int copias) => TotalImpressoes += Math.Max(0, copias);

    /// <summary>Folhas que não saíram: voltam da contagem de impressões e entram nas falhas.</summary>
    public void RegistrarFalhaImpressao(int copias)
    {
        copias = Math.Max(0, copias);
        TotalImpressoes = Math.Max(0, TotalImpressoes - copias);
        FalhasImpressao += copias;
    }
}
