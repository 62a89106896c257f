/*
 * One guest's request to get a session's photo by e-mail, as it waits in the event's e-mail queue
 * (Envios/Emails) until the photo reaches the cloud.
 */
namespace Cabine.Core.Compartilhar;

/// <summary>Um pedido de e-mail da foto de uma sessão.</summary>
public sealed class PedidoEmail
{
    /// <summary>A sessão da foto.</summary>
    public string Sessao { get; set; } = "";
    /// <summary>O código da foto (o mesmo do QR).</summary>
    public string Codigo { get; set; } = "";
    /// <summary>Para onde mandar.</summary>
    public string Email { get; set; } = "";
    /// <summary>Quando o pedido entrou na fila.</summary>
    public DateTime CriadoEm { get; set; }
}
