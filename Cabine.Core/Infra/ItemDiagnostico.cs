/*
 * One step of the quick diagnosis (camera, printer, cloud, delivery, disk, licence, clock, screen)
 * with its result, as the diagnosis window, its summary and the support report use it.
 */
namespace Cabine.Core.Infra;

/// <summary>Resultado de um passo do diagnóstico.</summary>
public enum SituacaoDiagnostico
{
    /// <summary>Ainda testando.</summary>
    Pendente,
    Ok,
    Atencao,
    Erro,
}

/// <summary>Um passo do diagnóstico com o resultado e o texto mostrado.</summary>
public sealed record ItemDiagnostico(string Nome, SituacaoDiagnostico Situacao, string Detalhe);
