/*
 * Identifies the computer in the error reports: program version, computer name, Windows version
 * and the licence's machine id.
 */
namespace Cabine.Core.Infra;

/// <summary>De onde vêm os erros do relatório.</summary>
public sealed record DadosDoComputador(string Versao, string Nome, string Windows, string Maquina);
