/*
 * Prints a JPEG on a named Windows print queue through System.Drawing, using a DEVMODE the caller
 * supplies as raw bytes. The page handler centres the image, applies an optional calibration
 * (offset in millimetres and scale in percent), and rotates it by 90 degrees when its orientation
 * differs from the page's. It fills the page when the page matches the photo's size; otherwise it
 * prints the photo at its own size in the centre.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

internal static class ImpressaoGdi
{
    public static void Imprimir(string fila, byte[] devMode, byte[] jpeg, string nomeTrabalho, CalibracaoImpressora? calibracao = null)
    {
        using var imagemOriginal = Image.FromStream(new MemoryStream(jpeg));
        using var documento = new PrintDocument();
        documento.DocumentName = nomeTrabalho;
        documento.PrinterSettings.PrinterName = fila;
        // The standard controller prints with no progress dialog.
        documento.PrintController = new StandardPrintController();
        documento.OriginAtMargins = false;

        // The DEVMODE bytes are copied into unmanaged memory so both settings can read it, and the
        // block is freed in the finally block once they have been applied.
        var ptr = Marshal.AllocHGlobal(devMode.Length);
        try
        {
            Marshal.Copy(devMode, 0, ptr, devMode.Length);
            documento.PrinterSettings.SetHdevmode(ptr);
            documento.DefaultPageSettings.SetHdevmode(ptr);
        }
        finally { Marshal.FreeHGlobal(ptr); }

        documento.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            var bounds = e.PageBounds;
            var hdx = e.PageSettings!.HardMarginX;
            var hdy = e.PageSettings.HardMarginY;
            var pageW = (float)bounds.Width;
            var pageH = (float)bounds.Height;
            var imgLandscape = imagemOriginal.Width >= imagemOriginal.Height;
            var pageLandscape = pageW >= pageH;
            var rotate = imgLandscape != pageLandscape;

            // Moves the origin to the page centre; the hard margin is subtracted because, with
            // OriginAtMargins false, drawing starts at the printable corner.
            g.TranslateTransform(pageW / 2f - hdx, pageH / 2f - hdy);
            if (calibracao is not null)
            {
                // unidade do GDI em centesimos de polegada: 25,4 milimetros equivalem a 100 unidades
                g.TranslateTransform(
                    (float)(calibracao.DeslocamentoXmm / 25.4 * 100.0),
                    (float)(calibracao.DeslocamentoYmm / 25.4 * 100.0));
                // The scale is stored in percent, so 100 gives 1.0; values up to 5% leave the size
                // as it is.
                var escala = (float)(calibracao.Escala / 100.0);
                if (escala > 0.05f)
                    g.ScaleTransform(escala, escala);
            }
            if (rotate)
                g.RotateTransform(90f);

            // After a rotation the drawing's width runs along the page's height, so the sides
            // swap.
            var w = rotate ? pageH : pageW;
            var h = rotate ? pageW : pageH;

            // Treats three image pixels as one hundredth of an inch: a 1800x1200 image becomes
            // 600x400 units, that is 6x4 inches.
            var menorW = imagemOriginal.Width / 3f;
            var menorH = imagemOriginal.Height / 3f;
            // A page up to 5% larger than that (630x420 in the example) is still filled; a larger
            // page goes to the branch below.
            if (w <= menorW * 1.05f && h <= menorH * 1.05f)
            {
                g.DrawImage(imagemOriginal, -w / 2f, -h / 2f, w, h);
            }
            else
            {
                // Página do driver maior que a folha: imprime no tamanho real, no centro
                Log.Aviso($"A página da impressora ({w * 0.254f:0} x {h * 0.254f:0} mm) é maior que a folha 15x10: a folha sai no tamanho real, no centro.");
                // Draws at the image's own size, or smaller where the page is smaller on that
                // side.
                var wr = Math.Min(w, menorW);
                var hr = Math.Min(h, menorH);
                g.DrawImage(imagemOriginal, -wr / 2f, -hr / 2f, wr, hr);
            }
            e.HasMorePages = false;
        };

        documento.Print();
        Log.Info($"Impressão GDI enviada: {nomeTrabalho} para {fila}.");
    }
}
