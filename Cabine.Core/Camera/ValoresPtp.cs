/*
 * Nomes e valores dos ajustes das câmeras pelo cabo (Sony e Nikon) em português, para o painel do
 * operador e os avisos. Cada ajuste tem um código do PTP padrão ou da marca; como as marcas usam
 * códigos e valores próprios, toda chamada diz se a câmera é Sony. Valores sem rótulo conhecido
 * aparecem em hexadecimal. Grandeza dá o tamanho do valor (ISO, f, segundos, EV, Kelvin) para
 * andar na direção certa quando a câmera só aceita mudar um passo por vez.
 */
using System.Globalization;
using P = Cabine.Core.Camera.PtpProtocolo;

namespace Cabine.Core.Camera;

/// <summary>Nomes, rótulos e ordem dos ajustes das câmeras Sony e Nikon.</summary>
public static class ValoresPtp
{
    /// <summary>Os ajustes da Sony que o painel mostra, nesta ordem.</summary>
    public static readonly IReadOnlyList<ushort> OrdemSony =
    [
        P.ExposureProgramMode, PtpSony.Iso, P.FNumber, PtpSony.Velocidade, P.ExposureBiasCompensation,
        P.WhiteBalance, PtpSony.TemperaturaCor, P.CompressionSetting,
    ];

    /// <summary>
    /// Os ajustes da Nikon que o painel mostra, nesta ordem. A velocidade é a da Nikon (0xD100);
    /// quem não a tem lê a do padrão (0x500D) no lugar.
    /// </summary>
    public static readonly IReadOnlyList<ushort> OrdemNikon =
    [
        P.ExposureProgramMode, P.ExposureIndex, P.FNumber, PtpNikon.Velocidade, P.ExposureBiasCompensation,
        P.WhiteBalance, PtpNikon.TemperaturaCor, P.CompressionSetting,
    ];

    private enum Ajuste { Outro, Modo, Iso, Abertura, Velocidade, Compensacao, Balanco, Kelvin, Qualidade }

    private static Ajuste Qual(ushort codigo, bool sony) => codigo switch
    {
        P.ExposureProgramMode => Ajuste.Modo,
        P.FNumber => Ajuste.Abertura,
        P.ExposureBiasCompensation => Ajuste.Compensacao,
        P.WhiteBalance => Ajuste.Balanco,
        P.CompressionSetting => Ajuste.Qualidade,
        P.ExposureIndex when !sony => Ajuste.Iso,
        P.ExposureTime when !sony => Ajuste.Velocidade,
        PtpNikon.Velocidade when !sony => Ajuste.Velocidade,
        PtpNikon.TemperaturaCor when !sony => Ajuste.Kelvin,
        PtpSony.Iso when sony => Ajuste.Iso,
        PtpSony.Velocidade when sony => Ajuste.Velocidade,
        PtpSony.TemperaturaCor when sony => Ajuste.Kelvin,
        _ => Ajuste.Outro
    };

    /// <summary>Se o código é o da temperatura de cor (Kelvin) nesta marca.</summary>
    public static bool EhKelvin(ushort codigo, bool sony) => Qual(codigo, sony) == Ajuste.Kelvin;

    /// <summary>O nome do ajuste para a tela; código desconhecido aparece em hexadecimal.</summary>
    public static string Nome(ushort codigo, bool sony = false) => Qual(codigo, sony) switch
    {
        Ajuste.Modo => "Modo da câmera",
        Ajuste.Iso => "ISO",
        Ajuste.Abertura => "Abertura",
        Ajuste.Velocidade => "Velocidade",
        Ajuste.Compensacao => "Compensação de exposição",
        Ajuste.Balanco => "Balanço de branco",
        Ajuste.Kelvin => "Temperatura de cor",
        Ajuste.Qualidade => "Qualidade da imagem",
        _ => $"Ajuste 0x{codigo:X4}"
    };

    /// <summary>
    /// O valor do ajuste em texto para a tela. Ajuste desconhecido aparece como o número; valor
    /// desconhecido de um ajuste conhecido, em hexadecimal.
    /// </summary>
    public static string Descrever(ushort codigo, long valor, bool sony) => Qual(codigo, sony) switch
    {
        Ajuste.Modo => Modo(valor, sony),
        Ajuste.Iso => Iso(codigo, valor),
        Ajuste.Abertura => "f/" + Numero(valor / 100.0),
        Ajuste.Velocidade => Velocidade(codigo, valor),
        Ajuste.Compensacao => Compensacao((short)valor),
        Ajuste.Balanco => Balanco(valor, sony),
        Ajuste.Kelvin => $"{valor} K",
        Ajuste.Qualidade => Qualidade(valor, sony),
        _ => valor.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// O tamanho do valor, para comparar a distância entre dois valores do mesmo ajuste: ISO,
    /// número f, segundos, EV ou Kelvin. <c>null</c> para ajustes sem ordem (modo, balanço,
    /// qualidade) e para valores sem tamanho (ISO automático, Bulb).
    /// </summary>
    public static double? Grandeza(ushort codigo, long valor, bool sony) => Qual(codigo, sony) switch
    {
        Ajuste.Iso => ValorIso(codigo, valor),
        Ajuste.Abertura => valor / 100.0,
        Ajuste.Velocidade => Segundos(codigo, valor),
        Ajuste.Compensacao => (short)valor / 1000.0,
        Ajuste.Kelvin => valor,
        _ => null
    };

    private static string Numero(double valor) => valor.ToString("0.#", CultureInfo.InvariantCulture);

    private static string Hex(long valor) => $"0x{valor:X}";

    /// <summary>ISO da Sony: 24 bits de número, 0xFFFFFF é automático; o byte de cima liga a redução de ruído em vários quadros. No padrão, 0xFFFF é automático.</summary>
    private static long? ValorIso(ushort codigo, long valor)
    {
        if (codigo == PtpSony.Iso)
        {
            long iso = valor & 0xFFFFFF;
            return iso == 0xFFFFFF ? null : iso;
        }
        return valor == 0xFFFF ? null : valor;
    }

    private static string Iso(ushort codigo, long valor)
    {
        string texto = ValorIso(codigo, valor) is long iso ? $"ISO {iso}" : "ISO automático";
        return codigo == PtpSony.Iso && (valor >> 24 & 0xFF) != 0 ? texto + " (vários quadros)" : texto;
    }

    /// <summary>
    /// Velocidade em segundos. Sony e Nikon mandam numerador e denominador nos 16 bits de cima e de
    /// baixo (Sony: 0 é Bulb; Nikon: 0xFFFFxxxx são modos especiais); o padrão manda em décimos de
    /// milésimo de segundo.
    /// </summary>
    private static double? Segundos(ushort codigo, long valor)
    {
        if (codigo == P.ExposureTime) return valor is > 0 and < 0xFFFFFFFF ? valor / 10000.0 : null;
        long numerador = valor >> 16 & 0xFFFF, denominador = valor & 0xFFFF;
        if (numerador == 0 || denominador == 0 || numerador == 0xFFFF) return null;
        return (double)numerador / denominador;
    }

    private static string Velocidade(ushort codigo, long valor)
    {
        if (Segundos(codigo, valor) is not double s)
            return (codigo == PtpSony.Velocidade && valor == 0) || (codigo == PtpNikon.Velocidade && valor == 0xFFFFFFFF)
                ? "Bulb" : Hex(valor);
        // De 0,3 s para cima, em segundos como no visor (0.5", 2"); abaixo, em fração (1/250).
        return s >= 0.3 ? Numero(s) + "\"" : $"1/{Math.Round(1 / s)}";
    }

    /// <summary>Milésimos de EV em terços, meios ou décimos: 1333 vira "+1 1/3", -700 vira "−2/3".</summary>
    private static string Compensacao(short milesimos)
    {
        if (milesimos == 0) return "0";
        string sinal = milesimos > 0 ? "+" : "−";
        int resto = Math.Abs(milesimos % 1000), inteiro = Math.Abs(milesimos / 1000);
        string fracao = resto switch
        {
            0 => "",
            >= 300 and <= 340 => "1/3",
            500 => "1/2",
            >= 660 and <= 700 => "2/3",
            _ => ""
        };
        if (resto != 0 && fracao.Length == 0) return sinal + Numero(Math.Abs(milesimos) / 1000.0);
        if (inteiro == 0) return sinal + fracao;
        return fracao.Length == 0 ? $"{sinal}{inteiro}" : $"{sinal}{inteiro} {fracao}";
    }

    private static string Modo(long valor, bool sony) => valor switch
    {
        1 => "M (manual)",
        2 => "P (programa)",
        3 => "A (prioridade de abertura)",
        4 => "S (prioridade de velocidade)",
        0x8000 when sony => "Automático inteligente",
        0x8001 when sony => "Automático superior",
        >= 0x8050 and <= 0x8053 when sony => "Vídeo",
        0x8010 when !sony => "Automático",
        0x8016 when !sony => "Automático sem flash",
        _ => "modo " + Hex(valor)
    };

    private static string Balanco(long valor, bool sony) => valor switch
    {
        1 => "Manual",
        2 => "Automático",
        4 => "Luz do dia",
        5 => "Fluorescente (luz branca)",
        6 => "Tungstênio (luz amarela)",
        7 => "Flash",
        0x8010 => "Nublado",
        0x8011 => "Sombra",
        0x8012 => "Temperatura (Kelvin)",
        0x8013 when !sony => "Predefinido (manual)",
        >= 0x8001 and <= 0x8004 when sony => "Fluorescente",
        >= 0x8020 and <= 0x8023 when sony => "Personalizado",
        _ => "Balanço " + Hex(valor)
    };

    /// <summary>Formato de gravação. "Só RAW" marca o que não manda JPEG para a cabine.</summary>
    private static string Qualidade(long valor, bool sony) => (sony, valor) switch
    {
        (true, 2) => "JPEG padrão",
        (true, 3) => "JPEG fino",
        (true, 4) => "JPEG extrafino",
        (true, 0x10) => "Só RAW",
        (true, 0x12) => "RAW + JPEG padrão",
        (true, 0x13) => "RAW + JPEG fino",
        (true, 0x14) => "RAW + JPEG extrafino",
        (false, 0) => "JPEG básico",
        (false, 1) => "JPEG normal",
        (false, 2) => "JPEG fino",
        (false, 3) => "TIFF",
        (false, 4) => "Só RAW",
        (false, 5) => "RAW + JPEG básico",
        (false, 6) => "RAW + JPEG normal",
        (false, 7) => "RAW + JPEG fino",
        _ => "Qualidade " + Hex(valor)
    };
}
