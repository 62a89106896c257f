/*
 * One device of the licence account, as the licence server lists it ("lista" in its answers): the
 * identifiers the server needs to release it, its name and kind, when it was last in contact and
 * whether it is this computer.
 */
namespace Cabine.App.Licencas;

/// <summary>Um aparelho da conta da licença.</summary>
/// <param name="Alvo">Identificador do aparelho, mandado de volta para liberá-lo.</param>
/// <param name="Fim">Identificador da vaga do aparelho, mandado junto com o alvo.</param>
/// <param name="Nome">Nome do aparelho (vazio quando não tem).</param>
/// <param name="EhIpad">iPad ou iPhone; senão, computador Windows.</param>
/// <param name="UltimoContato">Último contato com o servidor (UTC).</param>
/// <param name="Este">É este computador.</param>
internal sealed record AparelhoConta(string Alvo, string Fim, string Nome, bool EhIpad, DateTime? UltimoContato, bool Este);
