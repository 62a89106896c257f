/*
 * The result of evaluating the stored licence: its situation, the token's contents when the token
 * could be read, and the sentence the screens show. Photos go without a watermark only while the
 * licence is valid or in its grace period.
 */
namespace Cabine.Core.Licencas;

/// <summary>Avaliação da licença gravada, com a frase que as telas mostram.</summary>
/// <param name="Situacao">Situação da licença.</param>
/// <param name="Dados">Conteúdo do token, quando ele é deste computador e a assinatura confere.</param>
/// <param name="Mensagem">Frase para o operador.</param>
public sealed record AvaliacaoLicenca(SituacaoLicenca Situacao, DadosLicenca? Dados, string Mensagem)
{
    /// <summary>As fotos saem sem marca d'água (licença válida ou em carência).</summary>
    public bool SemMarcaDagua => Situacao is SituacaoLicenca.Valida or SituacaoLicenca.Carencia;

    /// <summary>O token é de teste grátis.</summary>
    public bool EhTesteGratis => Dados?.TesteGratis == true;
}
