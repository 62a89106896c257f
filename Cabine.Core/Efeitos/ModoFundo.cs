/*
 * O que a cabine faz com o fundo atrás das pessoas em cada foto do evento: nada, trocar por uma
 * imagem (recorte pela IA), tela verde (chroma key), desfocar ou deixar em preto e branco.
 * O valor fica gravado no evento (ConfigEvento.Fundo).
 */
namespace Cabine.Core.Efeitos;

/// <summary>Efeito aplicado ao fundo da foto.</summary>
public enum ModoFundo
{
    /// <summary>Fundo original, sem efeito.</summary>
    Nenhum = 0,
    /// <summary>Troca o fundo pela imagem escolhida, recortando as pessoas com a IA.</summary>
    Imagem = 1,
    /// <summary>Troca a cor da tela verde (ou azul) pela imagem escolhida.</summary>
    TelaVerde = 2,
    /// <summary>Desfoca o fundo, mantendo as pessoas nítidas (IA).</summary>
    Desfocar = 3,
    /// <summary>Deixa o fundo em preto e branco e as pessoas em cores (IA).</summary>
    PretoEBranco = 4,
}
