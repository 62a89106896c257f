/*
 * Where the event's logo goes on the guest screens, and how big it is.
 */
namespace Cabine.Core.Eventos;

/// <summary>Canto da tela em que o logo do evento aparece.</summary>
public enum PosicaoLogo
{
    InferiorDireita,
    InferiorEsquerda,
    SuperiorDireita,
    SuperiorEsquerda,
    /// <summary>O logo não aparece.</summary>
    NaoMostrar
}

/// <summary>Tamanho do logo do evento na tela.</summary>
public enum TamanhoLogo
{
    Pequeno,
    Medio,
    Grande
}
