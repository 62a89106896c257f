using Cabine.Core.Layout;
using SkiaSharp;

namespace Cabine.Tests.Layout;

public class ModelosLayoutTestes
{
    [Fact]
    public void CadaModeloTemEspacosDentroDaFolhaSemSobreporEAArteFuradaNeles()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        try
        {
            foreach (var (nome, formato) in ModelosLayout.Lista)
            {
                var projeto = ModelosLayout.Criar(nome, "Ana & Pedro", "01 · 02 · 2025", pasta);
                var (largura, altura) = projeto.Tamanho;
                Assert.Equal(formato, projeto.Formato);
                Assert.True(File.Exists(Path.Combine(pasta, projeto.ImagemFundo!)), nome);
                Assert.Contains(projeto.Elementos, e => e.Texto == "Ana & Pedro");
                Assert.Contains(projeto.Elementos, e => e.Texto == "01 · 02 · 2025");
                var caixas = projeto.Elementos.Select(e => SKRect.Create((float)e.X, (float)e.Y, (float)e.Largura, (float)e.Altura)).ToList();
                Assert.All(caixas, c => Assert.True(c.Left >= 0 && c.Top >= 0 && c.Right <= largura && c.Bottom <= altura, $"{nome}: {c} fora da folha"));
                for (int i = 0; i < caixas.Count; i++)
                    for (int j = i + 1; j < caixas.Count; j++)
                        Assert.False(caixas[i].IntersectsWith(caixas[j]), $"{nome}: peças {i} e {j} se sobrepõem");

                var (fundo, buracos) = RenderizadorLayout.Renderizar(projeto, pasta, 1);
                using (fundo)
                {
                    Assert.Equal(projeto.EspacosDeFoto, buracos.Count);
                    Assert.Equal(projeto.EspacosDeFoto, projeto.FotosPorSessao);
                    Assert.All(buracos, b => Assert.Equal(0, fundo.GetPixel(b.X + b.Largura / 2, b.Y + b.Altura / 2).Alpha));
                }
            }
            Assert.Throws<ArgumentException>(() => ModelosLayout.Criar("não existe", "", "", pasta));
        }
        finally
        {
            Directory.Delete(pasta, true);
        }
    }
}
