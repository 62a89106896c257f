/*
 * Tudo o que o ProcessadorFoto aplica a uma foto: o efeito no fundo (com a imagem do novo fundo),
 * a pele suave, o efeito artístico e os ajustes da tela verde. Montado pelo ContextoCabine a partir
 * do evento, ou pela janela de testar efeitos trocando uma coisa de cada vez.
 */
namespace Cabine.Core.Efeitos;

/// <summary>Os efeitos de uma foto.</summary>
/// <param name="Fundo">O que fazer com o fundo.</param>
/// <param name="ImagemFundo">Caminho da imagem do novo fundo (troca de fundo e tela verde).</param>
/// <param name="PeleSuave">Suaviza a pele das pessoas.</param>
/// <param name="Artistico">Efeito artístico na foto inteira.</param>
/// <param name="TelaVerde">Ajustes do chroma key; sem eles, os padrões da tela verde.</param>
public sealed record OpcoesEfeitos(
    ModoFundo Fundo,
    string? ImagemFundo,
    bool PeleSuave = false,
    EfeitoArtistico Artistico = EfeitoArtistico.Nenhum,
    OpcoesTelaVerde? TelaVerde = null)
{
    /// <summary>Há algum efeito a aplicar? Sem nenhum, a foto segue como veio.</summary>
    public bool Algum => Fundo != ModoFundo.Nenhum || PeleSuave || Artistico != EfeitoArtistico.Nenhum;

    /// <summary>
    /// Precisa do recorte de pessoas: troca de fundo, desfoque, fundo preto e branco, ou a tela
    /// verde com a limpeza pela IA ligada.
    /// </summary>
    public bool UsaIa => Fundo is ModoFundo.Imagem or ModoFundo.Desfocar or ModoFundo.PretoEBranco
        || (Fundo == ModoFundo.TelaVerde && TelaVerde?.LimparComIa == true);
}
