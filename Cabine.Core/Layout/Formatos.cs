/*
 * The paper formats' names, sizes and cut: the name the operator reads, the sheet size at 300 dpi,
 * the format an art's proportion points to, and whether the printer must cut the page in two.
 */
namespace Cabine.Core.Layout;

/// <summary>Nome, tamanho e corte de cada formato de papel.</summary>
public static class Formatos
{
    /// <summary>Nome do formato para o operador.</summary>
    public static string Nome(FormatoArte formato) => formato switch
    {
        FormatoArte.Polaroid => "Polaroid",
        FormatoArte.Tirinha => "Tirinha",
        _ => "10x15",
    };

    /// <summary>Se a folha sai com o corte de 2 polegadas (duas tirinhas numa folha 10x15).</summary>
    public static bool UsaCorteDuasPolegadas(FormatoArte formato) => formato == FormatoArte.Tirinha;

    /// <summary>Tamanho da arte do formato em pixels, a 300 dpi.</summary>
    internal static (int Largura, int Altura) Tamanho(FormatoArte formato) => formato switch
    {
        FormatoArte.Polaroid => (1200, 1800),
        FormatoArte.Tirinha => (600, 1800),
        _ => (1800, 1200),
    };

    /// <summary>
    /// O formato cuja proporção (largura ÷ altura) fica mais perto da dada, se a diferença não
    /// passa de <paramref name="tolerancia"/> (0,08 = 8%); nenhum, se nenhum formato chega perto.
    /// </summary>
    public static FormatoArte? Detectar(int largura, int altura, double tolerancia)
    {
        if (largura <= 0 || altura <= 0) return null;
        double proporcao = (double)largura / altura;
        FormatoArte? melhor = null;
        double menor = double.MaxValue;
        foreach (var formato in Enum.GetValues<FormatoArte>())
        {
            var (l, a) = Tamanho(formato);
            double diferenca = Math.Abs(proporcao / ((double)l / a) - 1);
            if (diferenca <= tolerancia && diferenca < menor)
            {
                melhor = formato;
                menor = diferenca;
            }
        }
        return melhor;
    }
}
