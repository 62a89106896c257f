/*
 * A box in screen units, used to keep the event logo off the controls of the guest screens.
 */
namespace Cabine.Core.Infra;

/// <summary>Caixa na tela (posição e tamanho em unidades da tela).</summary>
public readonly record struct Caixa(double X, double Y, double Largura, double Altura)
{
    /// <summary>Se as duas caixas se tocam, contando uma folga de <paramref name="folga"/> em volta.</summary>
    public bool Sobrepoe(Caixa outra, double folga) =>
        Largura > 0 && Altura > 0 && outra.Largura > 0 && outra.Altura > 0
        && X < outra.X + outra.Largura + folga && outra.X < X + Largura + folga
        && Y < outra.Y + outra.Altura + folga && outra.Y < Y + Altura + folga;
}
