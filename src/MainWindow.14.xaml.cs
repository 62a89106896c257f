/*
 * Nests two private records in the main window: a sign-up result and a gallery entry whose sizing
 * and loading state can change after creation.
 */
using System.Windows;
using System.Windows.Controls;
using Cabine.Core.Eventos;

namespace Cabine.App;

public partial class MainWindow : Window
{
    private sealed partial record ResultadoCadastro(bool Seguir, RespostaCadastro Resposta, ConfigCadastro Config);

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
