/*
 * A WPF dialog that lets the customer mark ready-made backgrounds, one category tab at a time, up
 * to a limit. Escolher builds the window around a copy of the caller's list and returns that copy
 * only when the customer confirms. MostrarCategoria rebuilds the card grid and the per-card
 * lookups for one category. Alternar adds or removes an entry key, and Atualizar repaints the
 * borders, order badges and counter from the list. A mark's position in the list is the number
 * shown on its badge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cabine.App.Infra;
using Cabine.Core.Efeitos;
using Cabine.Core.Layout;

namespace Cabine.App.Operador;

/// <summary>
/// Janela para o cliente escolher vários fundos prontos para alternar na
/// diagramação. A ordem de marcação vira o índice usado pela imagem de fundo.
/// </summary>
internal sealed class JanelaFundosProntos : Window
{
    /// <summary>
    /// Ordered entry keys of the marked backgrounds, including marks from tabs not currently shown;
    /// a key's index plus one is its badge number.
    /// </summary>
    private readonly List<string> _marcados;
    private readonly int _limite;
    private readonly WrapPanel _grade = new() { Margin = new Thickness(12) };
    private readonly TextBlock _contador = new()
    {
        Foreground = Brushes.White,
        FontSize = 16,
        VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Both lookups hold only the cards of the visible category and are cleared on every tab
    /// switch, so Atualizar never touches cards that are no longer shown.
    /// </summary>
    private readonly Dictionary<string, Border> _cartoes = new();
    private readonly Dictionary<string, (Border Selo, TextBlock Numero)> _selos = new();

    private JanelaFundosProntos(Window dono, List<string> marcados, int limite, TipoExemplo tipo)
    {
        // The owner's resources must be merged before TryFindResource below, or the confirm button
        // keeps the default style.
        if (dono is JanelaOperador)
        {
            // Reusa os mesmos resources do Operador (BotaoPrincipal etc.).
            Resources.MergedDictionaries.Add(dono.Resources);
        }
        _marcados = marcados;
        // A negative limit becomes zero, and then Alternar refuses every new mark while still
        // allowing existing ones to be removed.
        _limite = Math.Max(0, limite);
        Title = "Fundos prontos";
        AjusteJanela.CaberNaTela(this, 1180, 780, 480, 360);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 26, 51));

        var abas = new WrapPanel { Margin = new Thickness(16, 14, 16, 0) };
        // Any tipo not listed, Casamento included, opens on the Casamento tab.
        string categoriaInicial = tipo switch
        {
            TipoExemplo.Aniversario => "Aniversário",
            TipoExemplo.Corporativo => "Corporativo",
            TipoExemplo.Debutante => "Debutante",
            _ => "Casamento",
        };
        var botoesAba = new List<Button>();
        foreach (string categoria in BibliotecaFundos.Categorias)
        {
            var aba = new Button
            {
                Content = categoria,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(16, 6, 16, 6),
                Tag = categoria,
            };
            // The lambda reads botoesAba when clicked, so each button sees the full list even
            // though the list is still being filled here.
            aba.Click += (_, _) => MostrarCategoria(categoria, botoesAba);
            botoesAba.Add(aba);
            abas.Children.Add(aba);
        }

        var ok = new Button
        {
            Content = "Usar os fundos marcados",
            Padding = new Thickness(20, 8, 20, 8),
            Margin = new Thickness(16, 0, 0, 0),
        };
        if (TryFindResource("BotaoPrincipal") is Style principal) ok.Style = principal;
        // Setting DialogResult closes the modal window and becomes the value ShowDialog returns in
        // Escolher.
        ok.Click += (_, _) => { DialogResult = true; };
        var cancelar = new Button
        {
            Content = "Cancelar",
            Padding = new Thickness(20, 8, 20, 8),
            Margin = new Thickness(16, 0, 0, 0),
        };
        cancelar.Click += (_, _) => { DialogResult = false; };

        // LastChildFill is off so the counter is not stretched; ok is docked right first, so it
        // sits rightmost with Cancelar to its left.
        var rodape = new DockPanel { Margin = new Thickness(16, 8, 16, 14), LastChildFill = false };
        DockPanel.SetDock(ok, Dock.Right);
        DockPanel.SetDock(cancelar, Dock.Right);
        rodape.Children.Add(ok);
        rodape.Children.Add(cancelar);
        rodape.Children.Add(_contador);

        var conteudo = new DockPanel();
        DockPanel.SetDock(abas, Dock.Top);
        DockPanel.SetDock(rodape, Dock.Bottom);
        conteudo.Children.Add(abas);
        conteudo.Children.Add(rodape);
        // As the last child of a DockPanel that fills by default, the scrolling grid takes all
        // space left between tabs and footer.
        conteudo.Children.Add(new ScrollViewer { Content = _grade, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = conteudo;
        MostrarCategoria(categoriaInicial, botoesAba);
    }

    public static List<string>? Escolher(Window dono, List<string> marcados, int limite, TipoExemplo tipo)
    {
        // The copy means confirming returns a new list and any other way of closing leaves the
        // caller's list untouched. Marks passed in keep their order and count toward the limit.
        var w = new JanelaFundosProntos(dono, new List<string>(marcados), limite, tipo)
        {
            Owner = dono,
        };
        return w.ShowDialog() == true ? w._marcados : null;
    }

    private void MostrarCategoria(string categoria, List<Button> abas)
    {
        foreach (Button aba in abas)
        {
            aba.FontWeight = (string?)aba.Tag == categoria ? FontWeights.Bold : FontWeights.Normal;
            aba.Opacity = (string?)aba.Tag == categoria ? 1 : 0.7;
        }
        _grade.Children.Clear();
        _cartoes.Clear();
        _selos.Clear();
        foreach (FundoPronto fundo in BibliotecaFundos.Prontos().Where(f => f.Categoria == categoria))
        {
            // This key, not the catalog id, is what is stored in _marcados and used to look up the
            // card and badge.
            string entrada = "pb:" + fundo.Id;
            string arquivo = Path.Combine(BibliotecaFundos.PastaInclusa ?? "", fundo.Id + "_h.jpg");
            var cartao = new Border
            {
                Width = 210,
                Height = 118,
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(4),
                Child = new System.Windows.Controls.Image
                {
                    Source = Decodificador.AbrirArquivo(arquivo, 420),
                    Stretch = Stretch.UniformToFill,
                },
            };
            _cartoes[entrada] = cartao;
            var numero = new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var selo = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Margin = new Thickness(0, -8, -8, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(41, 178, 160)),
                Child = numero,
                IsHitTestVisible = false,
            };
            _selos[entrada] = (selo, numero);
            var etiqueta = new StackPanel { Margin = new Thickness(8) };
            etiqueta.Children.Add(new Grid
            {
                Children = { cartao, selo },
            });
            etiqueta.Children.Add(new TextBlock
            {
                Text = $"{NumeroCatalogo(fundo):00} · {fundo.Nome}",
                Foreground = Brushes.White,
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0),
            });
            cartao.MouseLeftButtonUp += (_, _) => Alternar(entrada);
            _grade.Children.Add(etiqueta);
        }
        Atualizar();
    }

    private static int NumeroCatalogo(FundoPronto fundo) => BibliotecaFundos.Prontos().IndexOf(fundo) + 1;

    private void Alternar(string entrada)
    {
        // A tap on a marked card removes it, which shifts later marks down: with [a, b, c],
        // removing b makes c number 2.
        if (_marcados.Remove(entrada))
        {
            Atualizar();
            return;
        }
        // At the limit the list is left unchanged and the counter shows a warning in a different
        // colour until the next Atualizar resets it.
        if (_marcados.Count >= _limite)
        {
            _contador.Text = $"Já tem {_limite} fundo(s) marcado(s): desmarque um para trocar.";
            _contador.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 180, 107));
            return;
        }
        _marcados.Add(entrada);
        Atualizar();
    }

    private void Atualizar()
    {
        foreach ((string chave, Border cartao) in _cartoes)
        {
            cartao.BorderBrush = _marcados.Contains(chave)
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(41, 178, 160))
                : new SolidColorBrush(System.Windows.Media.Color.FromArgb(48, 255, 255, 255));
        }
        foreach ((string chave, (Border selo, TextBlock numero)) in _selos)
        {
            // For an unmarked card IndexOf gives -1, so the badge collapses; its text becomes 0
            // but is not visible.
            int posicao = _marcados.IndexOf(chave);
            selo.Visibility = posicao >= 0 ? Visibility.Visible : Visibility.Collapsed;
            numero.Text = (posicao + 1).ToString();
        }
        _contador.Foreground = Brushes.White;
        _contador.Text = $"{_marcados.Count} de {_limite} marcado(s). Toque num fundo para marcar ou desmarcar.";
    }
}
