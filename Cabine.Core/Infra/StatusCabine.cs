/*
 * The booth's status as the heartbeat sends it to the owner's online panel: version and computer,
 * the event, the state words of camera, printer, paper, internet and disk (from PainelDono), the
 * cloud queue, the event's counters and whether the program is closing.
 */
namespace Cabine.Core.Infra;

/// <summary>O que a cabine está fazendo, no formato do sinal de vida do Painel do Dono.</summary>
public sealed record StatusCabine(
    string Versao,
    string Maquina,
    string? Evento,
    string? NomeEvento,
    string? Entrega,
    string Camera,
    string? AvisoCamera,
    string Impressora,
    string? ModeloImpressora,
    string Papel,
    int? PapelRestante,
    string Internet,
    int FilaFotos,
    DateTime? FilaMaisAntiga,
    int FilaEmails,
    int Sessoes,
    int Fotos,
    int Impressoes,
    int FalhasImpressao,
    string Disco,
    long? DiscoLivreMb,
    bool Encerrando);
