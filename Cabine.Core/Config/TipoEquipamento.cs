/*
 * The kind of equipment an event runs on: a booth, a magic mirror or a totem. The installer's
 * choice sets the machine default; each event may choose its own. TiposEquipamento names them for
 * the operator and the log.
 */
namespace Cabine.Core.Config;

/// <summary>Tipo de equipamento em que a cabine roda.</summary>
public enum TipoEquipamento
{
    /// <summary>Cabine com TV ou monitor.</summary>
    Cabine,
    /// <summary>Espelho mágico.</summary>
    Espelho,
    /// <summary>Totem (tela vertical).</summary>
    Totem
}

/// <summary>Nomes dos tipos de equipamento.</summary>
public static class TiposEquipamento
{
    /// <summary>Nome do equipamento para o operador (ex.: "Espelho mágico").</summary>
    public static string Nome(TipoEquipamento tipo) => tipo switch
    {
        TipoEquipamento.Espelho => "Espelho mágico",
        TipoEquipamento.Totem => "Totem",
        _ => "Cabine"
    };
}
