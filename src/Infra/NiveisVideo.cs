/*
 * Measures once whether a background video's darkest tone sits at TV level and, if so, puts this
 * pixel shader on the video. MedirEAplicar renders the on-screen layer small, with the video's own
 * effect removed, and finds the darkest opaque point in the video's inner area. It stores the
 * verdict in the static PretoLavado, which every video shares. Once that value is true, later
 * calls only attach the effect to videos that lack it. The shader file is loaded once from the
 * application resources and shared by all instances.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Cabine.Core.Infra;

namespace Cabine.App.Infra;

/// <summary>
/// Abre o preto das animações quando o vídeo sai em faixa de TV.
///
/// Em faixa de TV o preto do vídeo fica em 16 e o branco em 235, e a
/// animação aparece lavada por cima da foto. Este efeito leva o vídeo
/// para a faixa completa. Ele só entra quando a medida do preto do vídeo,
/// já na tela, mostra que ele está lavado.
/// </summary>
internal sealed class NiveisVideo : ShaderEffect
{
    /// <summary>
    /// True quando o preto medido do vídeo está em faixa de TV; null enquanto
    /// ainda não houve medida.
    /// </summary>
    public static bool? PretoLavado { get; private set; }

    private static readonly PixelShader Shader = new() { UriSource = new Uri(
        "pack://application:,,,/CabineFotos;component/Recursos/NiveisVideo.ps", UriKind.Absolute) };

    /// <summary>
    /// This is sampler register 0 of the shader; UpdateShaderValue in the constructor pushes its
    /// current value to the shader.
    /// </summary>
    public static readonly DependencyProperty EntradaProperty = RegisterPixelShaderSamplerProperty(
        "Entrada", typeof(NiveisVideo), 0);

    public NiveisVideo()
    {
        PixelShader = Shader;
        UpdateShaderValue(EntradaProperty);
    }

    public Brush? Entrada
    {
        get => (Brush?)GetValue(EntradaProperty);
        set => SetValue(EntradaProperty, value);
    }

    /// <summary>
    /// Mede o preto do vídeo uma vez, quando a tela já está montada. Tira o
    /// efeito do vídeo durante a medida, para que ele não altere o resultado,
    /// e aplica o efeito quando o preto está lavado.
    /// </summary>
    public static void MedirEAplicar(MediaElement video, FrameworkElement camada)
    {
        try
        {
            // Measuring happens only while there is no verdict yet and both the layer and the
            // video have real sizes; otherwise the code goes straight to applying the effect.
            if (PretoLavado == null && camada.ActualWidth >= 8 && camada.ActualHeight >= 8 &&
                video.NaturalVideoWidth > 0 && video.NaturalVideoHeight > 0)
            {
                // Mede numa escala pequena, no máximo 320 pontos de lado.
                var escala = Math.Min(1, 320 / Math.Max(camada.ActualWidth, camada.ActualHeight));
                int largura = Math.Max(1, (int)(camada.ActualWidth * escala)),
                    altura = Math.Max(1, (int)(camada.ActualHeight * escala));
                var antigo = video.Effect;
                video.Effect = null;
                var quadro = new RenderTargetBitmap(largura, altura, 96 * escala, 96 * escala, PixelFormats.Pbgra32);
                quadro.Render(camada);
                video.Effect = antigo;

                var pixels = new byte[largura * altura * 4];
                quadro.CopyPixels(pixels, largura * 4, 0);

                // O miolo do vídeo, onde o cliente está: borda de letterbox e
                // da moldura não contam de preto nem de claro.
                var escalaImg = Math.Min(video.ActualWidth / video.NaturalVideoWidth,
                                         video.ActualHeight / video.NaturalVideoHeight);
                double visLargura = video.NaturalVideoWidth * escalaImg,
                       visAltura = video.NaturalVideoHeight * escalaImg;
                var topoEsq = video.TranslatePoint(new System.Windows.Point(
                    (video.ActualWidth - visLargura) / 2,
                    (video.ActualHeight - visAltura) / 2), camada);
                var esquerda = Math.Max(0, (int)((topoEsq.X + visLargura * 0.04) * escala));
                var direita = Math.Min(largura, (int)((topoEsq.X + visLargura * 0.96) * escala));
                var topo = Math.Max(0, (int)((topoEsq.Y + visAltura * 0.04) * escala));
                var fundo = Math.Min(altura, (int)((topoEsq.Y + visAltura * 0.96) * escala));

                // O ponto opaco mais escuro do miolo.
                int minimo = 255, opacos = 0;
                for (var y = topo; y < fundo; y++)
                    for (var x = esquerda; x < direita; x++)
                    {
                        var i = (y * largura + x) * 4;
                        // Points with alpha under 250 are skipped, because premultiplied
                        // transparent points would look dark. Each point counts as its brightest
                        // channel, so only a point dark in all three channels lowers minimo.
                        if (pixels[i + 3] < 250) continue;
                        opacos++;
                        minimo = Math.Min(minimo, Math.Max(pixels[i],
                                          Math.Max(pixels[i + 1], pixels[i + 2])));
                    }

                // Com poucos pontos opacos ou sem nada escuro na cena, a medida fica para depois.
                if (opacos > 100 && minimo <= 24)
                {
                    // A decision needs more than 100 opaque points and a darkest value of at most
                    // 24. A value of 16 means TV black (true) and 3 means full range (false); 30
                    // leaves PretoLavado null, so a later call measures again.
                    PretoLavado = minimo >= 10;
                    Log.Info($"Animações: preto do vídeo medido em {minimo} " +
                        $"({(PretoLavado == true ? "faixa de TV; ajuste de níveis ligado" : "certo; sem ajuste")}).");
                }
                else
                    Log.Info($"Animações: preto do vídeo ainda sem medida (mais escuro {minimo}, {opacos} pontos do vídeo).");
            }

            // O efeito entra só quando a medida pediu.
            if (PretoLavado == true && video.Effect is not NiveisVideo)
                video.Effect = new NiveisVideo();
        }
        catch (Exception ex) { Log.Aviso("Não foi possível medir o preto das animações.", ex); }
    }
}
