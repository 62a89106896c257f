/*
 * O nome da câmera que o cliente reconhece. A Sony se apresenta pelo código do modelo
 * ("ILCE-7M3"), que vira o nome de loja ("α7 III"); a Nikon marca as gerações com "_2", "_3"
 * ("Z 6_2" é a Z 6II). A Canon vende o mesmo modelo com nomes diferentes em cada região: a câmera
 * conta o nome da região onde foi comprada, e o nome usado aqui (da linha Rebel) vai junto.
 */
using System.Text.RegularExpressions;

namespace Cabine.Core.Camera;

/// <summary>Os nomes comerciais das câmeras, a partir do que elas contam de si.</summary>
public static partial class NomesCameras
{
    private static readonly string[] Romanos = ["", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX"];

    /// <summary>
    /// O nome de loja da câmera com a marca na frente: "ILCE-7M3" da Sony vira "Sony α7 III",
    /// "Z 6_2" da Nikon vira "Nikon Z 6II". Sem modelo, fica "Câmera" e a marca.
    /// </summary>
    public static string Comercial(string marca, string? modelo)
    {
        var nome = (modelo ?? "").Trim();
        if (nome.Length == 0) return "Câmera " + marca;
        if (nome.StartsWith("ILCE-", StringComparison.OrdinalIgnoreCase))
            nome = GeracaoSony().Replace("α" + nome[5..], m => " " + Romanos[m.Groups[1].ValueSpan[0] - '0'] + m.Groups[2].Value);
        nome = GeracaoNikon().Replace(nome, m => Romanos[m.Groups[1].ValueSpan[0] - '0']);
        return nome.StartsWith(marca, StringComparison.OrdinalIgnoreCase) ? nome : marca + " " + nome;
    }

    /// <summary>"M3" no fim do código da Sony (com o "A" das revisões, como em 7RM4A).</summary>
    [GeneratedRegex(@"M([1-9])(A?)$")]
    private static partial Regex GeracaoSony();

    /// <summary>"_2" no fim do modelo da Nikon.</summary>
    [GeneratedRegex(@"_([1-9])$")]
    private static partial Regex GeracaoNikon();

    /// <summary>
    /// Os nomes de outras regiões e o nome da mesma câmera na linha Rebel, que é o que se vende
    /// aqui.
    /// </summary>
    private static readonly Dictionary<string, string> NomeRebel = new(StringComparer.OrdinalIgnoreCase)
    {
        ["1100D"] = "Rebel T3", ["Kiss X50"] = "Rebel T3",
        ["600D"] = "Rebel T3i", ["Kiss X5"] = "Rebel T3i",
        ["100D"] = "Rebel SL1", ["Kiss X7"] = "Rebel SL1",
        ["700D"] = "Rebel T5i", ["Kiss X7i"] = "Rebel T5i",
        ["1200D"] = "Rebel T5", ["Kiss X70"] = "Rebel T5",
        ["750D"] = "Rebel T6i", ["Kiss X8i"] = "Rebel T6i",
        ["760D"] = "Rebel T6s", ["8000D"] = "Rebel T6s",
        ["1300D"] = "Rebel T6", ["Kiss X80"] = "Rebel T6",
        ["200D"] = "Rebel SL2", ["Kiss X9"] = "Rebel SL2",
        ["800D"] = "Rebel T7i", ["Kiss X9i"] = "Rebel T7i",
        ["2000D"] = "Rebel T7", ["1500D"] = "Rebel T7", ["Kiss X90"] = "Rebel T7",
        ["4000D"] = "Rebel T100", ["3000D"] = "Rebel T100",
        ["250D"] = "Rebel SL3", ["200D Mark II"] = "Rebel SL3", ["Kiss X10"] = "Rebel SL3",
        ["850D"] = "Rebel T8i", ["Kiss X10i"] = "Rebel T8i",
    };

    /// <summary>
    /// O nome que a Canon contou, com o nome da linha Rebel entre parênteses quando a câmera veio
    /// com o nome de outra região: "Canon EOS 2000D" vira "Canon EOS 2000D (EOS Rebel T7)". Os
    /// outros nomes ficam como vieram.
    /// </summary>
    public static string CanonComOutroNome(string descricao)
    {
        var nome = descricao.Trim();
        int eos = nome.IndexOf("EOS ", StringComparison.OrdinalIgnoreCase);
        if (eos < 0) return nome;
        return NomeRebel.TryGetValue(nome[(eos + 4)..].Trim(), out var rebel) ? $"{nome} (EOS {rebel})" : nome;
    }
}
