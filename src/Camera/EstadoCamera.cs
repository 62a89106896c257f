namespace Cabine.App.Camera;

/// <summary>O estado da ligação com a câmera.</summary>
public enum EstadoCamera { Desconectada, Pronta, Erro }
