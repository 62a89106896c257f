/*
 * Recorte de pessoas por IA: abre um modelo ONNX de segmentação de pessoas (ONNX Runtime, no
 * processador) e devolve, para uma foto, a máscara das pessoas (0 = fundo, 255 = pessoa) no
 * tamanho da foto. O modelo não vem com o programa: fica num arquivo .onnx numa das pastas de
 * modelos; sem ele, a troca de fundo fica desligada.
 * Contrato do modelo, lido dos metadados da sessão: uma entrada float de 4 dimensões com a imagem
 * RGB de 0 a 1, em NCHW [1,3,A,L] ou NHWC [1,A,L,3] (altura e largura livres viram 512 no lado
 * maior, múltiplos de 32); uma saída com a máscara [1,1,A,L], [1,A,L,1], [1,A,L] ou [A,L] em
 * probabilidade ou logit, ou duas classes [1,2,A,L]/[1,A,L,2] (fundo, pessoa).
 */
using Microsoft.ML.OnnxRuntime;
using SkiaSharp;

namespace Cabine.Core.Efeitos;

/// <summary>Recorta as pessoas da foto com um modelo ONNX de segmentação.</summary>
public sealed class SegmentadorPessoas : IDisposable
{
    private readonly InferenceSession _sessao;
    private readonly string _entrada;
    private readonly string _saida;
    private readonly bool _canaisPrimeiro;
    private readonly int _altura;
    private readonly int _largura;

    /// <summary>
    /// O arquivo do modelo: o primeiro .onnx (por nome) da primeira pasta, na ordem dada, que tiver
    /// um. Nulo quando nenhuma pasta tem.
    /// </summary>
    public static string? EncontrarModelo(IEnumerable<string> pastas)
    {
        foreach (var pasta in pastas)
        {
            if (!Directory.Exists(pasta)) continue;
            var modelo = Directory.EnumerateFiles(pasta, "*.onnx").Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (modelo is not null) return modelo;
        }
        return null;
    }

    /// <summary>Abre o modelo. Falha quando o arquivo não é um modelo com a entrada e a saída esperadas.</summary>
    public SegmentadorPessoas(string caminhoModelo)
    {
        _sessao = new InferenceSession(caminhoModelo);
        try
        {
            var (entrada, meta) = _sessao.InputMetadata.First();
            var d = meta.Dimensions;
            if (!meta.IsTensor || meta.ElementType != typeof(float) || d.Length != 4 || (d[1] != 3 && d[3] != 3))
                throw new NotSupportedException($"Entrada do modelo não é uma imagem RGB float: {entrada} [{string.Join(",", d)}]");
            _entrada = entrada;
            _canaisPrimeiro = d[1] == 3;
            _altura = _canaisPrimeiro ? d[2] : d[1];
            _largura = _canaisPrimeiro ? d[3] : d[2];
            _saida = _sessao.OutputMetadata.Keys.First();
        }
        catch
        {
            _sessao.Dispose();
            throw;
        }
    }

    /// <summary>A máscara das pessoas, um byte por pixel da foto (linha a linha): 0 fundo, 255 pessoa.</summary>
    internal byte[] Mascara(SKBitmap foto)
    {
        var (altura, largura) = TamanhoEntrada(foto.Width, foto.Height);
        var dados = new float[3 * altura * largura];
        using (var reduzida = ProcessadorFoto.CopiaRgba(foto, largura, altura))
        {
            var px = reduzida.GetPixelSpan();
            int plano = altura * largura;
            for (int j = 0; j < plano; j++)
                for (int c = 0; c < 3; c++)
                    dados[_canaisPrimeiro ? c * plano + j : j * 3 + c] = px[j * 4 + c] / 255f;
        }
        long[] forma = _canaisPrimeiro ? [1, 3, altura, largura] : [1, altura, largura, 3];

        using var valor = OrtValue.CreateTensorValueFromMemory(dados, forma);
        using var opcoes = new RunOptions();
        using var saidas = _sessao.Run(opcoes, [_entrada], [valor], [_saida]);
        var saida = saidas[0];
        var (a, l, canais, canalUltimo) = LerForma(saida.GetTensorTypeAndShape().Shape);
        var v = saida.GetTensorDataAsSpan<float>();

        var pequena = new float[a * l];
        for (int j = 0; j < pequena.Length; j++)
        {
            pequena[j] = canais == 2
                // Two classes (background, person): the softmax of the person is the sigmoid of the difference.
                ? Sigmoide(canalUltimo ? v[j * 2 + 1] - v[j * 2] : v[a * l + j] - v[j])
                : v[j];
        }
        // A single-channel output outside 0–1 is logits.
        if (canais == 1 && pequena.Any(x => x < 0 || x > 1))
            for (int j = 0; j < pequena.Length; j++) pequena[j] = Sigmoide(pequena[j]);

        using var mascara = new SKBitmap(new SKImageInfo(l, a, SKColorType.Gray8, SKAlphaType.Opaque));
        var m = mascara.GetPixelSpan();
        for (int j = 0; j < pequena.Length; j++) m[j] = (byte)Math.Round(Math.Clamp(pequena[j], 0, 1) * 255);
        using var grande = mascara.Resize(new SKImageInfo(foto.Width, foto.Height, SKColorType.Gray8, SKAlphaType.Opaque),
            new SKSamplingOptions(SKFilterMode.Linear))
            ?? throw new InvalidOperationException("Não foi possível ampliar a máscara.");
        return grande.GetPixelSpan().ToArray();
    }

    /// <summary>O tamanho da entrada: o do modelo, ou, se for livre, a foto com 512 no lado maior.</summary>
    private (int Altura, int Largura) TamanhoEntrada(int largura, int altura)
    {
        if (_altura > 0 && _largura > 0) return (_altura, _largura);
        double escala = 512.0 / Math.Max(largura, altura);
        int Multiplo32(double x) => Math.Max(32, (int)Math.Round(x / 32) * 32);
        return (_altura > 0 ? _altura : Multiplo32(altura * escala), _largura > 0 ? _largura : Multiplo32(largura * escala));
    }

    /// <summary>Altura, largura e canais da saída, e se os canais vêm por último.</summary>
    private static (int A, int L, int Canais, bool CanalUltimo) LerForma(long[] s) => s.Length switch
    {
        2 => ((int)s[0], (int)s[1], 1, false),
        3 => ((int)s[1], (int)s[2], 1, false),
        4 when s[1] <= 2 && s[3] > 2 => ((int)s[2], (int)s[3], (int)s[1], false),
        4 when s[3] <= 2 => ((int)s[1], (int)s[2], (int)s[3], true),
        _ => throw new NotSupportedException($"Saída do modelo não é uma máscara: [{string.Join(",", s)}]"),
    };

    private static float Sigmoide(float x) => 1f / (1f + MathF.Exp(-x));

    /// <summary>Fecha o modelo.</summary>
    public void Dispose() => _sessao.Dispose();
}
