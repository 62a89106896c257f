namespace Cabine.Core.Infra;

/// <summary>Quantidades com a palavra no singular ou no plural: "1 foto", "3 fotos".</summary>
public static class Plural
{
    public static string De(int quantidade, string singular, string plural) =>
        $"{quantidade} {(quantidade == 1 ? singular : plural)}";

    public static string Fotos(int quantidade) => De(quantidade, "foto", "fotos");
    public static string Emails(int quantidade) => De(quantidade, "e-mail", "e-mails");
    public static string Impressoes(int quantidade) => De(quantidade, "impressão", "impressões");
    public static string Modelos(int quantidade) => De(quantidade, "modelo", "modelos");
    public static string Sessoes(int quantidade) => De(quantidade, "sessão", "sessões");
    public static string Videos(int quantidade) => De(quantidade, "vídeo", "vídeos");
    public static string Dias(int quantidade) => De(quantidade, "dia", "dias");
}
