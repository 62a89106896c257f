/*
 * Builds the QR content for a booth session and for a sample, and warns when active layouts carry
 * QR codes that will be left off the print. Both builders share Galeria, so the gallery link
 * exists only when the cloud is on and the event has its online gallery. Aviso checks the same two
 * conditions layout by layout.
 */
using Cabine.Core.Compartilhar;
using Cabine.Core.Eventos;
using Cabine.Core.Layout;

namespace Cabine.App.Compartilhar;

/// <summary>O conteúdo dos QR codes da arte: o link da sessão entra com a nuvem ligada, o da galeria só se o evento tem galeria online.</summary>
internal static class QrDoLayout
{
    /// <summary>
    /// The session link is null whenever the cloud is off, and the gallery link follows the rules
    /// in Galeria.
    /// </summary>
    public static ConteudoQr DaSessao(ContextoCabine contexto, Evento evento, string codigo)
        => new(
            contexto.Nuvem.Ativa ? CodigoSessao.Endereco(contexto.Nuvem.Endereco, codigo) : null,
            Galeria(contexto, evento),
            contexto.Repositorio.PastaRecursosLayout(evento),
            primarias: false);

    /// <summary>Um código QR de exemplo com a forma que esse evento vai imprimir.</summary>
    public static ConteudoQr Exemplo(ContextoCabine contexto, Evento evento)
        => ConteudoQr.DeExemplo(Galeria(contexto, evento), contexto.Repositorio.PastaRecursosLayout(evento));

    /// <summary>
    /// Avisa quando um modelo ativo tem QR code que não vai sair na foto: sem a nuvem, ou sem galeria online no caso dos que
    /// apontam para a galeria.
    /// </summary>
    public static string? Aviso(ContextoCabine contexto, Evento evento)
    {
        List<ArteEvento> comQr = evento.ArtesAtivas.Where(a => a.Qrs.Count > 0).ToList();
        // When no active layout has a QR code there is nothing to warn about.
        if (comQr.Count == 0) return null;
        string nomes = string.Join(", ", comQr.Select(a => "\"" + a.Nome + "\""));
        // The cloud-off case is checked first and names every QR layout, because neither link can
        // be built without the cloud.
        if (!contexto.Nuvem.Ativa)
            return "O modelo " + nomes + " tem QR code, mas a entrega pela nuvem está desligada: o QR não sai na foto impressa.";

        // With the cloud on, only layouts that have at least one gallery-bound QR are named, and
        // only when the gallery is off.
        List<ArteEvento> soGaleria = comQr.Where(a => a.Qrs.Any(q => q.Destino == DestinoQr.GaleriaDoEvento)).ToList();
        if (soGaleria.Count > 0 && !evento.Config.GaleriaOnline)
            return "O modelo " + string.Join(", ", soGaleria.Select(a => "\"" + a.Nome + "\"")) +
                   " tem QR code para a galeria do evento, mas a galeria está desligada: esse QR não sai na foto impressa.";
        return null;
    }

    private static string? Galeria(ContextoCabine contexto, Evento evento)
        => contexto.Nuvem.Ativa && evento.Config.GaleriaOnline ? contexto.Nuvem.EnderecoGaleria(evento) : null;
}
