using System.Text.Json.Serialization;

namespace Cabine.App.Camera;

/// <summary>
/// Um ajuste da câmera lido de verdade: o código do termo (como a Canon o chama), o que vale agora e os que ela
/// aceita.
/// </summary>
public sealed record AjusteCamera(uint Propriedade, uint Atual, IReadOnlyList<uint> Opcoes);
