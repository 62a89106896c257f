/*
 * What the QR codes printed on a layout carry: the link to this session's photo and the link to the
 * event's gallery, either of which may be missing (the QR is then left off, or replaced by the
 * element's text). It also carries the layout's resource folder, where the fonts of those texts are.
 * DeExemplo gives the content of a sample sheet: a session link of the same form as a real one.
 */

namespace Cabine.Core.Layout;

/// <summary>Os links que os QR codes de uma arte levam, e a pasta de recursos do layout.</summary>
public sealed class ConteudoQr
{
    /// <summary>Um link de sessão de mostra, do tamanho de um de verdade, para a folha de teste e o editor.</summary>
    private const string SessaoExemplo = "https://fotos.exemplo.com/f/EXEMPLOQRCOD";

    public ConteudoQr(string? sessao, string? galeria, string pastaRecursos, bool primarias)
    {
        Sessao = sessao;
        Galeria = galeria;
        PastaRecursos = pastaRecursos;
        Primarias = primarias;
    }

    /// <summary>O link da foto da sessão; null quando não há (nuvem desligada).</summary>
    public string? Sessao { get; }
    /// <summary>O link da galeria do evento; null sem a nuvem ou sem galeria online.</summary>
    public string? Galeria { get; }
    /// <summary>A pasta de recursos do layout (fontes dos textos).</summary>
    public string PastaRecursos { get; }
    /// <summary>Como quem montou o conteúdo o marcou: false para o de uma sessão de verdade, true para o de exemplo.</summary>
    public bool Primarias { get; }

    /// <summary>O link que um QR com esse destino leva; null quando ele não sai.</summary>
    public string? Link(DestinoQr destino)
        => destino == DestinoQr.GaleriaDoEvento ? Galeria : Sessao;

    /// <summary>O conteúdo de uma folha de exemplo: link de sessão de mostra e a galeria dada (se houver).</summary>
    public static ConteudoQr DeExemplo(string? galeria, string pastaRecursos)
        => new(SessaoExemplo, galeria, pastaRecursos, primarias: true);
}
