/*
 * What a licence token says, once VerificadorLicenca has read it: the account key, the computer it
 * was issued for, the client's name, when it was issued, the plan's end, the offline-use limit and
 * whether it is a free trial. All dates are UTC.
 */
namespace Cabine.Core.Licencas;

/// <summary>Conteúdo de um token de licença (datas em UTC).</summary>
/// <param name="Chave">Chave da licença na conta.</param>
/// <param name="Maquina">Identificador do computador para o qual o token foi emitido.</param>
/// <param name="Cliente">Nome do cliente dono da conta.</param>
/// <param name="Emitido">Quando o servidor emitiu o token.</param>
/// <param name="Validade">Fim do plano (ou do teste grátis).</param>
/// <param name="UsarAte">Até quando o token vale sem uma renovação pela internet.</param>
/// <param name="TesteGratis">Token de teste grátis.</param>
public sealed record DadosLicenca(
    string Chave,
    string Maquina,
    string Cliente,
    DateTime Emitido,
    DateTime Validade,
    DateTime UsarAte,
    bool TesteGratis);
