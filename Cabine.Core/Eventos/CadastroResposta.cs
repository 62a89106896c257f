/*
 * O que um convidado deixou no cadastro: contato, respostas às perguntas (na ordem das
 * perguntas válidas), o aceite de contato, a hora e a sessão de fotos a que pertence.
 */
namespace Cabine.Core.Eventos;

/// <summary>As respostas de um convidado ao cadastro.</summary>
public sealed class RespostaCadastro
{
    /// <summary>Quando o convidado concluiu o cadastro.</summary>
    public DateTime Quando { get; set; } = DateTime.Now;

    /// <summary>A sessão de fotos do convidado.</summary>
    public string? Sessao { get; set; }

    /// <summary>O nome do convidado.</summary>
    public string? Nome { get; set; }

    /// <summary>O celular, só os dígitos (DDD e número).</summary>
    public string? WhatsApp { get; set; }

    /// <summary>O e-mail, em minúsculas.</summary>
    public string? Email { get; set; }

    /// <summary>Uma resposta por pergunta válida, na mesma ordem; <c>null</c> sem resposta.</summary>
    public List<string?> Respostas { get; set; } = new();

    /// <summary>O convidado aceitou receber contato do organizador.</summary>
    public bool AceitouContato { get; set; }

    /// <summary>Nenhum dado preenchido: não há o que gravar.</summary>
    public bool Vazia => string.IsNullOrWhiteSpace(Nome) && string.IsNullOrWhiteSpace(WhatsApp)
        && string.IsNullOrWhiteSpace(Email) && Respostas.All(string.IsNullOrWhiteSpace);
}
