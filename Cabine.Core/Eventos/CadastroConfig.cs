/*
 * As opções do cadastro do convidado de um evento: se está ligado, quando aparece (antes ou
 * depois das fotos), quais campos pede (nome, WhatsApp, e-mail), as perguntas do organizador,
 * o aceite de contato e o aviso mostrado na tela. Fica dentro da configuração do evento.
 */
using System.Text.Json.Serialization;

namespace Cabine.Core.Eventos;

/// <summary>Quando o cadastro aparece na sessão (na ordem da lista do painel).</summary>
public enum MomentoCadastro
{
    /// <summary>Antes das fotos.</summary>
    Inicio,
    /// <summary>Depois das fotos, enquanto as cópias saem.</summary>
    Fim
}

/// <summary>Um campo fixo do cadastro (nome, WhatsApp ou e-mail).</summary>
public sealed class CampoCadastro
{
    /// <summary>O campo aparece no cadastro.</summary>
    public bool Ligado { get; set; }

    /// <summary>O convidado não segue com o campo em branco.</summary>
    public bool Obrigatorio { get; set; }
}

/// <summary>Opções do cadastro do convidado de um evento.</summary>
public sealed class ConfigCadastro
{
    /// <summary>O evento pede o cadastro.</summary>
    public bool Ligado { get; set; }

    /// <summary>Antes ou depois das fotos.</summary>
    public MomentoCadastro Momento { get; set; } = MomentoCadastro.Inicio;

    /// <summary>O nome do convidado.</summary>
    public CampoCadastro Nome { get; set; } = new() { Ligado = true, Obrigatorio = true };

    /// <summary>O celular (WhatsApp) do convidado.</summary>
    public CampoCadastro WhatsApp { get; set; } = new() { Ligado = true };

    /// <summary>O e-mail do convidado.</summary>
    public CampoCadastro Email { get; set; } = new() { Ligado = true };

    /// <summary>As perguntas do organizador (até cinco).</summary>
    public List<PerguntaCadastro> Perguntas { get; set; } = new();

    /// <summary>O convidado pode pular o cadastro.</summary>
    public bool PermitirPular { get; set; } = true;

    /// <summary>Último passo: o convidado aceita (ou não) receber contato do organizador.</summary>
    public bool PedirAceiteContato { get; set; } = true;

    /// <summary>As fotos da sessão vão para o e-mail do cadastro.</summary>
    public bool MandarFotoPorEmail { get; set; } = true;

    /// <summary>Quem organiza o evento, citado no aceite de contato e no termo de uso da imagem.</summary>
    public string Organizador { get; set; } = "";

    /// <summary>Aviso mostrado na tela do cadastro; vazio, sem aviso.</summary>
    public string Aviso { get; set; } = "";

    /// <summary>As perguntas que o convidado vê, na ordem: com texto e, se de lista, com opções.</summary>
    public List<PerguntaCadastro> PerguntasValidas() => Perguntas.Where(p => p.Valida).ToList();

    /// <summary>Há ao menos um campo ou pergunta para o convidado preencher.</summary>
    [JsonIgnore]
    public bool TemCampos => Nome.Ligado || WhatsApp.Ligado || Email.Ligado || Perguntas.Any(p => p.Valida);
}
