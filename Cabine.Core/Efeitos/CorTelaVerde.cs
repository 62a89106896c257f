/*
 * Qual cor de tela a cabine tira da foto na tela verde: o verde padrão, o azul ou uma cor pegada
 * pelo operador na foto de teste. A ordem segue a lista da aba Efeitos, que usa o índice direto.
 */
namespace Cabine.Core.Efeitos;

/// <summary>Cor da tela usada no chroma key.</summary>
public enum CorTelaVerde
{
    /// <summary>Tela verde comum.</summary>
    Verde = 0,
    /// <summary>Tela azul.</summary>
    Azul = 1,
    /// <summary>Cor pegada na foto de teste (ConfigEvento.CorTelaVerdeEscolhida).</summary>
    ChavePersonalizada = 2,
}
