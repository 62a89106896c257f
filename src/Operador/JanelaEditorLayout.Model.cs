/*
 * Declares nested model types for the layout editor window: a shipped-font record, the font option
 * record, and drag states for the selected piece.
 */
using System.Runtime.CompilerServices;
using Cabine.Core.Layout;

namespace Cabine.App.Operador;

public sealed partial class JanelaEditorLayout
{
    /// <summary>
    /// Holds one shipped font's id, display name, group and file.
    /// </summary>
    private sealed record LetraIncluida(string Id, string Nome, string Grupo, string Arquivo);

    internal sealed partial record OpcaoFonte;

    /// <summary>O que está acontecendo com a peça selecionada no palco.</summary>
    private enum Acao
    {
        Nenhuma,
        Mover,
        Redimensionar,
    }

}
