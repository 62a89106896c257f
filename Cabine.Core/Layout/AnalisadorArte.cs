/*
 * Checks a client's PNG art before it becomes a template: it must open, be PNG, have the
 * proportion of one of the paper formats (8% off at most) and have transparent cut-outs where the
 * photos go. Low resolution and a proportion that is not exact are warnings, not errors. The
 * cut-outs found become the project's photo slots, under the art, so the photos show through.
 */
using SkiaSharp;

namespace Cabine.Core.Layout;

/// <summary>O resultado da análise de uma arte PNG.</summary>
public sealed class ResultadoAnalise
{
    /// <summary>O formato de papel da arte; nulo se nenhum combina com ela.</summary>
    public FormatoArte? Formato { get; init; }
    /// <summary>Os recortes transparentes, em pixels da arte.</summary>
    public List<Retangulo> Buracos { get; init; } = new();
    public List<string> Erros { get; } = new();
    public List<string> Avisos { get; } = new();
    public bool Valida => Erros.Count == 0 && Formato != null;

    /// <summary>Tamanho da arte, em pixels.</summary>
    public int LarguraArte { get; init; }
    public int AlturaArte { get; init; }

    /// <summary>
    /// O projeto de layout da arte: um espaço de foto em cada recorte (na ordem de leitura) e,
    /// por cima, a arte cobrindo a folha toda. <paramref name="arquivoArte"/> é o nome do PNG na
    /// pasta de recursos do evento.
    /// </summary>
    public ProjetoLayout Projeto(string arquivoArte)
    {
        var projeto = new ProjetoLayout { Formato = Formato ?? FormatoArte.FotoTira, CorFundo = "#00FFFFFF" };
        var (largura, altura) = projeto.Tamanho;
        double ex = LarguraArte > 0 ? (double)largura / LarguraArte : 1;
        double ey = AlturaArte > 0 ? (double)altura / AlturaArte : 1;
        foreach (var buraco in Buracos)
            projeto.Elementos.Add(new ElementoLayout
            {
                Tipo = TipoElemento.Foto,
                X = Math.Round(buraco.X * ex),
                Y = Math.Round(buraco.Y * ey),
                Largura = Math.Round(buraco.Largura * ex),
                Altura = Math.Round(buraco.Altura * ey),
            });
        projeto.Elementos.Add(new ElementoLayout
        {
            Tipo = TipoElemento.Imagem,
            Arquivo = arquivoArte,
            Largura = largura,
            Altura = altura,
        });
        return projeto;
    }
}

/// <summary>Confere a arte PNG do cliente e acha os espaços das fotos.</summary>
public static class AnalisadorArte
{
    /// <summary>Tolerância da proporção da arte em relação à do formato.</summary>
    private const double Tolerancia = 0.08;

    /// <summary>Analisa o arquivo; nunca lança: os problemas vêm em <see cref="ResultadoAnalise.Erros"/>.</summary>
    public static ResultadoAnalise Analisar(string caminho)
    {
        SKBitmap? arte = null;
        try
        {
            SKEncodedImageFormat? tipo = null;
            using (var codec = File.Exists(caminho) ? SKCodec.Create(caminho) : null)
                tipo = codec?.EncodedFormat;
            arte = tipo == null ? null : Imagens.AbrirArquivo(caminho);
            if (arte == null)
                return ComErro("Não foi possível abrir a arte.");
            if (tipo != SKEncodedImageFormat.Png)
                return ComErro("A arte precisa ser PNG, com os espaços das fotos transparentes.");

            var formato = Formatos.Detectar(arte.Width, arte.Height, Tolerancia);
            if (formato == null)
                return ComErro($"A arte tem {arte.Width} × {arte.Height} px: essa proporção não é de 10x15, polaroid nem tirinha.");

            var resultado = new ResultadoAnalise
            {
                Formato = formato,
                Buracos = DetectorBuracos.Encontrar(arte),
                LarguraArte = arte.Width,
                AlturaArte = arte.Height,
            };
            if (resultado.Buracos.Count == 0)
                resultado.Erros.Add("A arte não tem recortes transparentes onde entram as fotos.");

            var (largura, altura) = Formatos.Tamanho(formato.Value);
            if (arte.Width < largura * 0.9 || arte.Height < altura * 0.9)
                resultado.Avisos.Add($"A arte tem {arte.Width} × {arte.Height} px; para imprimir nítida, o ideal é {largura} × {altura} px (300 dpi).");
            double diferenca = Math.Abs((double)arte.Width / arte.Height / ((double)largura / altura) - 1);
            if (diferenca > 0.01)
                resultado.Avisos.Add($"A proporção não é exata: a arte fica um pouco esticada para caber em {Formatos.Nome(formato.Value)}.");
            return resultado;
        }
        catch (Exception ex)
        {
            Infra.Log.Aviso("Análise da arte " + caminho + " falhou.", ex);
            return ComErro("Não foi possível analisar a arte: " + ex.Message);
        }
        finally
        {
            arte?.Dispose();
        }

        static ResultadoAnalise ComErro(string erro)
        {
            var resultado = new ResultadoAnalise();
            resultado.Erros.Add(erro);
            return resultado;
        }
    }
}
