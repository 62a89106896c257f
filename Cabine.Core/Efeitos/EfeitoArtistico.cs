/*
 * Os efeitos artísticos que a cabine aplica à foto inteira (desenho a lápis, quadrinhos).
 * Nenhum fica em 0: é o valor gravado quando o evento não usa efeito.
 */
namespace Cabine.Core.Efeitos;

/// <summary>Efeito artístico da foto.</summary>
public enum EfeitoArtistico
{
    /// <summary>Sem efeito.</summary>
    Nenhum = 0,
    /// <summary>Desenho a lápis em tons de cinza.</summary>
    Desenho = 1,
    /// <summary>Cores chapadas com contorno escuro, como nos quadrinhos.</summary>
    Quadrinhos = 2,
}
