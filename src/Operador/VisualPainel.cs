/*
 * Attached dependency properties that XAML can set on any element, each with the Get/Set pair WPF
 * needs for attached syntax, so each panel carries its own colour, light colour, description, low
 * flag and group data. An unset property reads back its registered default: SlateGray, White,
 * false, empty text or Transparent. CorSuaveConverter is a one-way binding converter that turns a
 * solid brush into a very faint copy of the same colour.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Cabine.App.Operador;

/// <summary>
/// Propriedades anexadas com o visual dos painéis da janela principal: cada
/// GroupBox recebe a própria cor (Cor) e o texto de apoio (Descricao) como
/// propriedades ANEXADAS, lidas pelo estilo do GroupBox.
/// </summary>
public static class VisualPainel
{
    /// <summary>
    /// Panels that never set Cor get SlateGray, so all of them share one colour until a value is
    /// given.
    /// </summary>
    public static readonly DependencyProperty CorProperty =
        DependencyProperty.RegisterAttached("Cor", typeof(Brush), typeof(VisualPainel),
            new PropertyMetadata(Brushes.SlateGray));

    public static readonly DependencyProperty CorClaraProperty =
        DependencyProperty.RegisterAttached("CorClara", typeof(Brush), typeof(VisualPainel),
            new PropertyMetadata(Brushes.White));

    public static readonly DependencyProperty DescricaoProperty =
        DependencyProperty.RegisterAttached("Descricao", typeof(string), typeof(VisualPainel),
            new PropertyMetadata(""));

    /// <summary>
    /// Defaults to false, so only panels that set it explicitly get the other look.
    /// </summary>
    public static readonly DependencyProperty BaixaProperty =
        DependencyProperty.RegisterAttached("Baixa", typeof(bool), typeof(VisualPainel),
            new PropertyMetadata(false));

    // O conjunto a que o grupo pertence e o título curto dele.
    public static readonly DependencyProperty GrupoProperty =
        DependencyProperty.RegisterAttached("Grupo", typeof(string), typeof(VisualPainel), new PropertyMetadata(""));

    public static readonly DependencyProperty GrupoTituloProperty =
        DependencyProperty.RegisterAttached("GrupoTitulo", typeof(string), typeof(VisualPainel), new PropertyMetadata(""));

    public static readonly DependencyProperty GrupoDetalheProperty =
        DependencyProperty.RegisterAttached("GrupoDetalhe", typeof(string), typeof(VisualPainel), new PropertyMetadata(""));

    // Em que fatia do conjunto o grupo cai: inicio, meio ou fim.
    public static readonly DependencyProperty PosicaoGrupoProperty =
        DependencyProperty.RegisterAttached("PosicaoGrupo", typeof(string), typeof(VisualPainel), new PropertyMetadata(""));

    // A cor que o conjunto pinta por cima da borda do grupo.
    public static readonly DependencyProperty CorGrupoProperty =
        DependencyProperty.RegisterAttached("CorGrupo", typeof(Brush), typeof(VisualPainel), new PropertyMetadata(Brushes.Transparent));

    /// <summary>
    /// The getters cast without checking, so a value of another type set in code throws here; an
    /// unset property returns its default.
    /// </summary>
    public static string GetGrupo(DependencyObject d) => (string)d.GetValue(GrupoProperty);
    public static void SetGrupo(DependencyObject d, string valor) => d.SetValue(GrupoProperty, valor);

    public static string GetGrupoTitulo(DependencyObject d) => (string)d.GetValue(GrupoTituloProperty);
    public static void SetGrupoTitulo(DependencyObject d, string valor) => d.SetValue(GrupoTituloProperty, valor);

    public static string GetGrupoDetalhe(DependencyObject d) => (string)d.GetValue(GrupoDetalheProperty);
    public static void SetGrupoDetalhe(DependencyObject d, string valor) => d.SetValue(GrupoDetalheProperty, valor);

    public static string GetPosicaoGrupo(DependencyObject d) => (string)d.GetValue(PosicaoGrupoProperty);
    public static void SetPosicaoGrupo(DependencyObject d, string valor) => d.SetValue(PosicaoGrupoProperty, valor);

    /// <summary>
    /// The default Transparent means a group overlay draws nothing unless a colour is assigned.
    /// </summary>
    public static Brush GetCorGrupo(DependencyObject d) => (Brush)d.GetValue(CorGrupoProperty);
    public static void SetCorGrupo(DependencyObject d, Brush valor) => d.SetValue(CorGrupoProperty, valor);

    public static bool GetBaixa(DependencyObject d) => (bool)d.GetValue(BaixaProperty);
    public static void SetBaixa(DependencyObject d, bool valor) => d.SetValue(BaixaProperty, valor);

    public static Brush GetCor(DependencyObject d) => (Brush)d.GetValue(CorProperty);
    public static void SetCor(DependencyObject d, Brush valor) => d.SetValue(CorProperty, valor);

    public static Brush GetCorClara(DependencyObject d) => (Brush)d.GetValue(CorClaraProperty);
    public static void SetCorClara(DependencyObject d, Brush valor) => d.SetValue(CorClaraProperty, valor);

    public static string GetDescricao(DependencyObject d) => (string)d.GetValue(DescricaoProperty);
    public static void SetDescricao(DependencyObject d, string valor) => d.SetValue(DescricaoProperty, valor);
}

/// <summary>
/// A mesma cor do pincel recebido, só que bem translúcida.
/// </summary>
public sealed class CorSuaveConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // Gradient, image or null brushes cannot be lightened this way, so they yield a
        // transparent brush instead.
        if (value is not SolidColorBrush cor) return Brushes.Transparent;
        // Only RGB is kept and the original alpha is replaced by 31 of 255: red (255, 0, 0)
        // becomes ARGB (31, 255, 0, 0).
        var suave = new SolidColorBrush(System.Windows.Media.Color.FromArgb(31, cor.Color.R, cor.Color.G, cor.Color.B));
        // Freezing makes the new brush immutable, so WPF can share it and skip change tracking.
        suave.Freeze();
        return suave;
    }

    /// <summary>
    /// Returning Binding.DoNothing means a two-way binding never writes a colour back to its
    /// source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => Binding.DoNothing;
}
