namespace Cabine.App.Impressao;

/// <summary>
/// Como a foto é mandada para cortar na borda entre as duas tirinhas.
/// </summary>
internal enum CorteTirinha
{
    /// <summary>A impressora DNP corta sozinha.</summary>
    AutomaticoDnp,
    /// <summary>O corte fica a cargo da janela da impressora.</summary>
    PelaJanelaDaImpressora,
    /// <summary>A foto não corta.</summary>
    NaoCorta,
}
