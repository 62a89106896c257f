/*
 * The client customisation link of an event, as the event keeps it (ConfigEvento.LinkMarca): its
 * code and address in the cloud, until when the client can use it, the screen position it shows,
 * the slots whose current file could not be sent, and the proposal version already applied.
 */
namespace Cabine.Core.Eventos;

/// <summary>O link para o cliente personalizar as telas do evento.</summary>
public sealed class LinkMarcaCliente
{
    /// <summary>O código do link na nuvem.</summary>
    public string Codigo { get; set; } = "";
    /// <summary>O endereço que vai para o cliente.</summary>
    public string Link { get; set; } = "";
    /// <summary>Até quando o cliente pode mexer (UTC).</summary>
    public DateTime Validade { get; set; }
    /// <summary>A posição da tela que o link mostra: em pé, deitada, ou null em links antigos.</summary>
    public bool? EmPe { get; set; }
    /// <summary>Vagas cujo arquivo atual não subiu (grande demais): o cliente não as vê, e elas ficam como estão.</summary>
    public List<string> VagasNaoEnviadas { get; set; } = [];
    /// <summary>A versão da proposta já aplicada no evento (0 = nenhuma).</summary>
    public int VersaoAplicada { get; set; }
}
