/*
 * What the client saved on the customisation link, as the cloud answers it: the version (0 while
 * the client has done nothing), whether the client pressed Send and when, whether it was applied,
 * whether the link expired, the client's note, the appearance values (ConfigEvento property names:
 * colours, title font, logo corner and size), the screen texts, and the files by slot with their
 * type. MarcaCliente.LerProposta reads it.
 */
namespace Cabine.Core.Eventos;

/// <summary>A proposta do cliente no link.</summary>
public sealed class PropostaMarca
{
    public string Codigo { get; set; } = "";
    /// <summary>Cresce a cada vez que o cliente grava; 0 = nada feito ainda.</summary>
    public int Versao { get; set; }
    /// <summary>O cliente tocou em Enviar.</summary>
    public bool Enviada { get; set; }
    /// <summary>Quando o cliente enviou (UTC).</summary>
    public DateTime? Enviado { get; set; }
    /// <summary>A nuvem já sabe que esta versão foi aplicada.</summary>
    public bool Aplicada { get; set; }
    /// <summary>O link venceu: o cliente não mexe mais.</summary>
    public bool Vencido { get; set; }
    /// <summary>O recado do cliente.</summary>
    public string? Observacoes { get; set; }
    /// <summary>Valores do visual, pelo nome da configuração do evento (CorFundo, FonteTitulos, PosicaoLogo…).</summary>
    public Dictionary<string, string> Aparencia { get; set; } = [];
    /// <summary>Textos das telas, pelo nome do texto.</summary>
    public Dictionary<string, string> Textos { get; set; } = [];
    /// <summary>Os arquivos da proposta, por vaga.</summary>
    public Dictionary<string, ArquivoMarca> Arquivos { get; set; } = [];
}

/// <summary>Um arquivo da proposta: o tipo (png, jpeg, webp, ttf, otf).</summary>
public sealed class ArquivoMarca
{
    public string Tipo { get; set; } = "";
}
