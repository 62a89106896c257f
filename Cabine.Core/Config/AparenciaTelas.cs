/*
 * The look of the guest screens for an event: which background image the start screen and the
 * session screens use in each orientation (the other orientation's image when the event has only
 * one), which files the look uses, and where the event logo sits on the screen.
 */
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.Core.Config;

/// <summary>Fundos e logo das telas do convidado.</summary>
public static class AparenciaTelas
{
    /// <summary>Fundo da tela inicial na orientação da tela; nulo sem fundo.</summary>
    public static string? FundoInicio(ConfigEvento config, bool emPe)
        => Escolher(emPe, config.ImagemFundo, config.ImagemFundoEmPe);

    /// <summary>Fundo das telas da sessão na orientação da tela; nulo sem fundo.</summary>
    public static string? FundoTelas(ConfigEvento config, bool emPe)
        => Escolher(emPe, config.ImagemFundoTelas, config.ImagemFundoTelasEmPe);

    private static string? Escolher(bool emPe, string? deitado, string? emPeArquivo)
    {
        string? preferido = emPe ? emPeArquivo : deitado;
        string? outro = emPe ? deitado : emPeArquivo;
        return !string.IsNullOrWhiteSpace(preferido) ? preferido
            : !string.IsNullOrWhiteSpace(outro) ? outro : null;
    }

    /// <summary>Os arquivos da pasta do evento que a aparência das telas usa.</summary>
    public static IEnumerable<string> ArquivosUsados(ConfigEvento config)
        => new[]
        {
            config.ImagemFundo, config.ImagemFundoEmPe, config.ImagemFundoTelas, config.ImagemFundoTelasEmPe,
            config.ImagemSorria, config.LogoEvento, config.ArquivoFonteTitulos,
        }.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a!);

    /// <summary>
    /// Onde fica o logo: no canto escolhido, com margem, e a largura pela fração do lado menor da
    /// tela (pequeno, médio, grande); logo muito alto é limitado pela altura. Vazio se não aparece.
    /// </summary>
    public static Caixa RetanguloLogo(double larguraTela, double alturaTela, double proporcao,
        PosicaoLogo posicao, TamanhoLogo tamanho)
    {
        if (posicao == PosicaoLogo.NaoMostrar || larguraTela <= 0 || alturaTela <= 0 || proporcao <= 0)
            return default;
        double lado = Math.Min(larguraTela, alturaTela);
        double fracao = tamanho switch { TamanhoLogo.Pequeno => 0.14, TamanhoLogo.Grande => 0.30, _ => 0.22 };
        double largura = lado * fracao;
        double altura = largura / proporcao;
        if (altura > lado * fracao)
        {
            altura = lado * fracao;
            largura = altura * proporcao;
        }
        double margem = lado * 0.03;
        bool direita = posicao is PosicaoLogo.InferiorDireita or PosicaoLogo.SuperiorDireita;
        bool embaixo = posicao is PosicaoLogo.InferiorDireita or PosicaoLogo.InferiorEsquerda;
        return new Caixa(
            direita ? larguraTela - margem - largura : margem,
            embaixo ? alturaTela - margem - altura : margem,
            largura, altura);
    }
}
