/*
 * The free trial's countdown as the operator panel shows it: whole days left until the trial's end
 * (rounded up, never negative), whether they are the last few, and the sentence for the panel.
 */
using Cabine.Core.Infra;

namespace Cabine.Core.Licencas;

/// <summary>Contagem dos dias do teste grátis.</summary>
public static class TesteGratis
{
    /// <summary>Dias que faltam até o fim do teste (arredondados para cima; zero quando já terminou).</summary>
    public static int DiasRestantes(DadosLicenca dados, DateTime agora) =>
        Math.Max(0, (int)Math.Ceiling((dados.Validade - agora).TotalDays));

    /// <summary>Os últimos três dias, quando o painel muda para as cores de atenção.</summary>
    public static bool NosUltimosDias(int dias) => dias <= 3;

    /// <summary>Frase do painel: "Teste grátis: faltam 5 dias".</summary>
    public static string Texto(int dias) => dias <= 0
        ? "Teste grátis: terminou"
        : $"Teste grátis: {(dias == 1 ? "falta" : "faltam")} {Plural.Dias(dias)}";
}
