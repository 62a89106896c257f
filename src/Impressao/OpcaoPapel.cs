/*
 * Describes a paper option with its size in microns and gives a label in millimetres; without a
 * display name, the label uses the part of Nome after the first colon, or the whole name when
 * there is no colon.
 */
namespace Cabine.App.Impressao;

internal sealed record OpcaoPapel(string Nome, string? Exibicao, string? Espaco, int LarguraMicrons, int AlturaMicrons)
{
    public double LarguraMm => LarguraMicrons / 1000.0;
    public double AlturaMm => AlturaMicrons / 1000.0;
    public string Texto => $"{Exibicao ?? Nome[(Nome.IndexOf(':') + 1)..]} {LarguraMm:0.#} x {AlturaMm:0.#} mm";
}
