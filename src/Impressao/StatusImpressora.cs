/*
 * What the print service last read from the printer: whether it is ready, a short message and a
 * hint for the operator, the driver's model, the paper/ribbon problem flag the kiosk uses to count
 * roll changes, the strip-cut situation and how many jobs sit in the Windows queue. Being a
 * record, two readings with the same content are equal, so the service announces only changes.
 */
namespace Cabine.App.Impressao;

/// <summary>O estado da impressora na última conferência do serviço de impressão.</summary>
/// <param name="Ok">A impressora está pronta para imprimir.</param>
/// <param name="Mensagem">O estado em poucas palavras ("Pronta", "Sem papel ou fita"…).</param>
/// <param name="Dica">O que a operadora pode fazer; nula quando está tudo certo.</param>
/// <param name="Modelo">O driver da fila (o modelo da impressora); nulo sem impressora.</param>
/// <param name="SemPapel">Sem papel, ou com problema no papel ou na fita.</param>
/// <param name="SituacaoCorte">Como fica o corte da tirinha nesta impressora; nula sem impressora.</param>
/// <param name="TrabalhosNaFila">Trabalhos esperando na fila do Windows.</param>
public sealed record StatusImpressora(
    bool Ok,
    string Mensagem,
    string? Dica = null,
    string? Modelo = null,
    bool SemPapel = false,
    string? SituacaoCorte = null,
    int TrabalhosNaFila = 0);
