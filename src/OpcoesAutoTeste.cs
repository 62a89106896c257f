namespace Cabine.App;

/// <summary>
/// Opções de modo teste (depuração).
/// </summary>
public sealed record OpcoesAutoTeste(
								string PastaCapturas,
								int Largura,
								int Altura,
								bool Reimprimir = false,
								bool Editor = false,
								bool EditorTelas = false,
								bool Diagnostico = false);
