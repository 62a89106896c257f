/*
 * What to do with an e-mail request after the cloud answered it: FilaEmails.AcaoDaResposta turns
 * the HTTP status into one of these.
 */
namespace Cabine.Core.Compartilhar;

/// <summary>O que fazer com um pedido de e-mail depois da resposta da nuvem.</summary>
public enum AcaoEmail
{
    /// <summary>A nuvem aceitou: o e-mail saiu e o pedido sai da fila.</summary>
    Saiu,
    /// <summary>A nuvem recusou de vez: o pedido sai da fila sem mandar.</summary>
    Sai,
    /// <summary>Limite de envios ou serviço esgotado: os e-mails esperam um tempo.</summary>
    Pausa,
    /// <summary>Sem resposta ou erro passageiro: este pedido tenta de novo depois.</summary>
    TentarDepois,
}
