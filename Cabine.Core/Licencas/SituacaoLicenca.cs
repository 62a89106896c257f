/*
 * The situations a stored licence token can be in after VerificadorLicenca checks it.
 */
namespace Cabine.Core.Licencas;

/// <summary>Situação da licença gravada neste computador.</summary>
public enum SituacaoLicenca
{
    /// <summary>Nenhum token gravado.</summary>
    SemLicenca,

    /// <summary>Token ilegível ou com assinatura que não confere.</summary>
    Invalida,

    /// <summary>Token emitido para outro computador.</summary>
    OutraMaquina,

    /// <summary>Dentro do plano e do prazo de uso sem internet.</summary>
    Valida,

    /// <summary>O plano passou da validade, mas o token ainda vale: a cabine renova sozinha.</summary>
    Carencia,

    /// <summary>Passou do prazo do token (plano vencido, teste encerrado ou tempo demais sem renovar).</summary>
    Vencida,
}
