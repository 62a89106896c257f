/* Tipo de evento das fotos de exemplo: escolhe o desenho das fotos de mentira das prévias,
   a aba inicial dos fundos prontos e as animações do evento. */
namespace Cabine.Core.Layout;

/// <summary>Tipo das fotos de exemplo (e do evento) usado nas prévias e nas animações.</summary>
public enum TipoExemplo
{
    Nenhum,
    Pessoas,
    Geral,
    Casamento,
    Aniversario,
    Debutante,
    Corporativo,
    Estudio,
    Carteada,
    Tirinha,
    Fundo,
}
