/*
 * As perguntas que o organizador acrescenta ao cadastro: texto curto, sim/não ou uma opção
 * de uma lista (as opções separadas por vírgula, como o painel as edita).
 */
namespace Cabine.Core.Eventos;

/// <summary>Tipo de resposta de uma pergunta (na ordem da lista do painel).</summary>
public enum TipoPergunta
{
    /// <summary>Texto curto, no teclado.</summary>
    Texto,
    /// <summary>Sim ou não.</summary>
    SimNao,
    /// <summary>Uma das opções da lista.</summary>
    UmaDaLista
}

/// <summary>Uma pergunta do organizador no cadastro.</summary>
public sealed class PerguntaCadastro
{
    /// <summary>Identifica a pergunta enquanto o painel a edita.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>O texto da pergunta.</summary>
    public string Texto { get; set; } = "";

    /// <summary>Como o convidado responde.</summary>
    public TipoPergunta Tipo { get; set; } = TipoPergunta.Texto;

    /// <summary>O convidado não segue sem responder.</summary>
    public bool Obrigatoria { get; set; }

    /// <summary>As opções de <see cref="TipoPergunta.UmaDaLista"/>, separadas por vírgula.</summary>
    public string Opcoes { get; set; } = "";

    /// <summary>As opções da lista, sem espaços nas pontas, sem vazias nem repetidas.</summary>
    public List<string> ListaOpcoes() => Opcoes
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Distinct()
        .ToList();

    /// <summary>A pergunta tem texto e, se for de lista, ao menos duas opções.</summary>
    internal bool Valida => !string.IsNullOrWhiteSpace(Texto)
        && (Tipo != TipoPergunta.UmaDaLista || ListaOpcoes().Count >= 2);
}
