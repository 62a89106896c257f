/*
 * Os ajustes da tela verde de um evento, prontos para o ChromaKey: a cor da tela, a cor pegada
 * na foto (texto "#RRGGBB"), a sensibilidade e a suavidade da borda (0 a 100), se tira o reflexo
 * verde da pele e se usa a IA de pessoas para limpar o que sobrar.
 */
namespace Cabine.Core.Efeitos;

/// <summary>Ajustes do chroma key.</summary>
/// <param name="Cor">Qual cor de tela tirar.</param>
/// <param name="CorEscolhida">A cor pegada na foto, usada com <see cref="CorTelaVerde.ChavePersonalizada"/>.</param>
/// <param name="Sensibilidade">0 a 100: quanto mais alto, mais tons parecidos com a tela saem.</param>
/// <param name="Suavidade">0 a 100: largura da transição na borda das pessoas.</param>
/// <param name="TirarReflexo">Tira o verde refletido na pele e no cabelo.</param>
/// <param name="LimparComIa">Usa o recorte de pessoas para manter quem está na frente.</param>
public sealed record OpcoesTelaVerde(
    CorTelaVerde Cor,
    string? CorEscolhida,
    int Sensibilidade,
    int Suavidade,
    bool TirarReflexo,
    bool LimparComIa);
