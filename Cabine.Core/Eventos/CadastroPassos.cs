/*
 * Os passos da tela de cadastro, um por tela: os campos fixos ligados, as perguntas do
 * organizador e, por último, o aceite de contato.
 */
namespace Cabine.Core.Eventos;

/// <summary>O que um passo do cadastro pede.</summary>
public enum TipoPassoCadastro
{
    /// <summary>O nome, no teclado de letras.</summary>
    Nome,
    /// <summary>O celular (WhatsApp), no teclado numérico.</summary>
    WhatsApp,
    /// <summary>O e-mail, no teclado de e-mail.</summary>
    Email,
    /// <summary>Uma pergunta do organizador.</summary>
    Pergunta,
    /// <summary>O aceite de contato (liga/desliga).</summary>
    Aceite
}

/// <summary>Um passo (uma tela) do cadastro do convidado.</summary>
public sealed class PassoCadastro
{
    /// <summary>O que o passo pede.</summary>
    public TipoPassoCadastro Tipo { get; init; }

    /// <summary>O convidado não segue com o passo em branco.</summary>
    public bool Obrigatorio { get; init; }

    /// <summary>A pergunta do passo, nos passos de pergunta.</summary>
    public PerguntaCadastro? Pergunta { get; init; }

    /// <summary>A posição da pergunta em <see cref="ConfigCadastro.PerguntasValidas"/> (-1 fora delas).</summary>
    public int IndicePergunta { get; init; } = -1;
}
