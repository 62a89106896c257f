/*
 * Nests a private record in the main window: a gallery entry whose sizing and loading state can
 * change after creation. (The sign-up result is declared in MainWindow.Auxiliares.cs.)
 */
using System.Windows;
using System.Windows.Controls;

namespace Cabine.App;

public partial class MainWindow : Window
{
    // ============================== Infraestrutura ==============================

    private sealed record ItemGaleria(string Sessao, string Digital, Border Moldura, Image Imagem,
        double LarguraCaixa, double AlturaCaixa)
    {
        /// <summary>
        /// These properties are settable, unlike the positional ones, and record equality includes
        /// them, so changing one also changes equality and hash code.
        /// </summary>
        public double Proporcao { get; set; }
        public bool Carregada { get; set; }
        public bool Carregando { get; set; }
    }
}
