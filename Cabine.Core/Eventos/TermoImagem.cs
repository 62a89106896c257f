/*
 * The image-use consent the guest accepts before the photos when the event asks for it. The text
 * names the event's organizer from the sign-up settings; without one, "quem organiza este evento".
 */
namespace Cabine.Core.Eventos;

/// <summary>Termo de uso da imagem.</summary>
public static class TermoImagem
{
    private const string OrganizadorPadrao = "quem organiza este evento";

    /// <summary>O texto do termo para o evento.</summary>
    public static string Texto(ConfigEvento config)
    {
        string organizador = string.IsNullOrWhiteSpace(config.Cadastro.Organizador)
            ? OrganizadorPadrao : config.Cadastro.Organizador.Trim();
        return $"Autorizo {organizador} a usar as fotos feitas nesta cabine, com a minha imagem, " +
               "na divulgação do evento, sem custo e sem prazo. As fotos não serão vendidas nem " +
               "cedidas a terceiros para outros fins.";
    }
}
