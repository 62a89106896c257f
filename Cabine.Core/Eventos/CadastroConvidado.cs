/*
 * As regras do cadastro do convidado, fora da tela: quais passos aparecem, o que cada passo
 * aceita (e-mail bem formado, celular brasileiro "(DD) 9XXXX-XXXX"), a máscara do celular,
 * os acentos e as maiúsculas do teclado virtual e a frase do aceite de contato.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Cabine.Core.Eventos;

/// <summary>As regras do cadastro do convidado.</summary>
public static partial class CadastroConvidado
{
    /// <summary>Como o aceite chama o organizador quando o painel não diz quem é.</summary>
    private const string OrganizadorPadrao = "quem organiza este evento";

    [GeneratedRegex(@"^[a-z0-9._%+\-]+@[a-z0-9\-]+(\.[a-z0-9\-]+)*\.[a-z]{2,}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FormatoEmail();

    /// <summary>
    /// Os passos do cadastro, na ordem: nome, WhatsApp, e-mail (os ligados), as perguntas válidas
    /// e, por último, o aceite de contato. Cadastro desligado não tem passos.
    /// </summary>
    public static List<PassoCadastro> Passos(ConfigCadastro config)
    {
        var passos = new List<PassoCadastro>();
        if (!config.Ligado) return passos;
        if (config.Nome.Ligado) passos.Add(new PassoCadastro { Tipo = TipoPassoCadastro.Nome, Obrigatorio = config.Nome.Obrigatorio });
        if (config.WhatsApp.Ligado) passos.Add(new PassoCadastro { Tipo = TipoPassoCadastro.WhatsApp, Obrigatorio = config.WhatsApp.Obrigatorio });
        if (config.Email.Ligado) passos.Add(new PassoCadastro { Tipo = TipoPassoCadastro.Email, Obrigatorio = config.Email.Obrigatorio });
        var perguntas = config.PerguntasValidas();
        for (int i = 0; i < perguntas.Count; i++)
            passos.Add(new PassoCadastro { Tipo = TipoPassoCadastro.Pergunta, Obrigatorio = perguntas[i].Obrigatoria, Pergunta = perguntas[i], IndicePergunta = i });
        // O aceite sozinho não faz sentido: só vem depois de algum campo.
        if (config.PedirAceiteContato && passos.Count > 0) passos.Add(new PassoCadastro { Tipo = TipoPassoCadastro.Aceite });
        return passos;
    }

    /// <summary>O aviso do evento mostrado na tela do cadastro (vazio sem aviso).</summary>
    public static string Aviso(ConfigCadastro config) => config.Aviso?.Trim() ?? "";

    /// <summary>
    /// A frase do aceite de contato: o modelo do evento (ou o padrão) com o organizador no lugar
    /// de {0}; sem organizador, "quem organiza este evento".
    /// </summary>
    public static string TextoAceite(ConfigCadastro config, string? modelo)
    {
        string organizador = string.IsNullOrWhiteSpace(config.Organizador) ? OrganizadorPadrao : config.Organizador.Trim();
        return TextosEvento.Formatar(modelo, TextosEvento.Padrao(nameof(TextosEvento.CadastroAceite)), organizador);
    }

    /// <summary>O e-mail sem espaços nas pontas e em minúsculas ("" sem e-mail).</summary>
    public static string NormalizarEmail(string? email) => (email ?? "").Trim().ToLowerInvariant();

    /// <summary>Um e-mail bem formado: nome@dominio.tld, sem espaços nem pontos repetidos.</summary>
    public static bool EmailValido(string? email)
        => !string.IsNullOrEmpty(email) && !email.Contains("..") && FormatoEmail().IsMatch(email);

    /// <summary>Só os dígitos do texto.</summary>
    public static string SoDigitos(string? texto) => new((texto ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>Os dígitos do celular, no máximo onze (DDD e nove dígitos).</summary>
    public static string DigitosDoCelular(string? texto)
    {
        string digitos = SoDigitos(texto);
        return digitos.Length > 11 ? digitos[..11] : digitos;
    }

    /// <summary>Um celular brasileiro: DDD (dois dígitos de 1 a 9), 9 e mais oito dígitos.</summary>
    public static bool CelularValido(string? texto)
    {
        // Aceita com ou sem a máscara, mas não dígitos a mais.
        string digitos = SoDigitos(texto);
        return digitos.Length == 11 && digitos[0] != '0' && digitos[1] != '0' && digitos[2] == '9';
    }

    /// <summary>
    /// Os dígitos com a máscara "(DD) 9XXXX-XXXX" até onde foram digitados:
    /// "11" dá "(11", "11987" dá "(11) 987", "11987654321" dá "(11) 98765-4321".
    /// </summary>
    public static string MascaraCelular(string? texto)
    {
        string d = DigitosDoCelular(texto);
        if (d.Length == 0) return "";
        var sb = new StringBuilder("(");
        sb.Append(d[..Math.Min(2, d.Length)]);
        if (d.Length > 2) sb.Append(") ").Append(d[2..Math.Min(7, d.Length)]);
        if (d.Length > 7) sb.Append('-').Append(d[7..]);
        return sb.ToString();
    }

    /// <summary>O texto está no começo de uma palavra (vazio, ou depois de espaço ou hífen).</summary>
    public static bool ComecaPalavra(string texto) => texto.Length == 0 || char.IsWhiteSpace(texto[^1]) || texto[^1] == '-';

    /// <summary>
    /// A letra com o acento do teclado (´ ` ^ ~), como "á", "ê" ou "õ"; <c>null</c> quando a
    /// letra não leva esse acento.
    /// </summary>
    public static char? ComAcento(char acento, char letra)
    {
        char? marca = acento switch
        {
            '´' => '\u0301',
            '`' => '\u0300',
            '^' => '\u0302',
            '~' => '\u0303',
            _ => null
        };
        if (marca is null) return null;
        string junto = string.Concat(letra, marca.Value).Normalize(NormalizationForm.FormC);
        // Só as letras acentuadas do teclado comum (Latin-1), como as do português.
        return junto.Length == 1 && junto[0] <= '\u00FF' ? junto[0] : null;
    }
}
