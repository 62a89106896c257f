/*
 * Lays out the sticker-editing screen and manages the emoji stickers placed over the photo.
 * OrganizarEnfeites sizes the photo frame and palette for the current screen, orientation and
 * mirror mode, and derives the emoji and handle sizes from the frame. MontarPaleta builds category
 * tabs and emoji buttons; each button calls AdicionarEmoji, which creates an Image whose
 * MatrixTransform holds its position, rotation and scale and wires touch, mouse drag and wheel
 * input to it. Selecionar, the shared handle from AlcaEmoji, PosicionarAlca and Transformar all
 * work on the single selected emoji in _emojiSelecionado. LerAdesivos converts each transform into
 * values relative to the frame size, and ReorganizarEnfeites rescales every transform when the
 * frame size changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cabine.App.Infra;
using Cabine.Core.Config;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;

namespace Cabine.App
{
    public partial class MainWindow
    {
        /// <summary>Encaixa a proporção da foto na área disponível e ajusta a viewport.</summary>
        private void OrganizarEnfeites(double proporcao)
        {
            // A NaN, extreme or infinite ratio falls back to 0.75 so the frame sizes below stay
            // finite and positive; positive infinity fails the upper bound of 20.
            if (double.IsNaN(proporcao) || proporcao < 0.05 || proporcao > 20)
            {
                proporcao = 0.75;
            }

            // Fixed 44 plus the measured title and hint heights, defaulting to 80 and 48, giving
            // 172 when neither can be measured.
            double alturaTextos = 44 + AlturaTexto(TxtEnfeiteTitulo, 80) + AlturaTexto(TxtEnfeiteDica, 48);
            double alturaDisponivel;
            // No espelho a área fica dentro da placa, com margens em cima e embaixo.
            if (ModoEspelho)
            {
                // Worked case with a screen height of 1920 and texts of 172: top margin 384, plate
                // 1344, bottom margin 576, top gap 212, leaving 1344 - 384 = 960 for the frame and
                // palette.
                double margemSuperior = Math.Round(Tela.Height * 0.2);
                double alturaPlaca = Math.Round(Tela.Height * 0.7);
                double margemInferior = Math.Max(10, Tela.Height - alturaPlaca);
                double espacoTopo = Math.Max(10, margemSuperior - alturaTextos);
                AreaEnfeitar.Margin = new Thickness(40, espacoTopo, 40, margemInferior);
                alturaDisponivel = Math.Max(300, alturaPlaca - (alturaTextos + espacoTopo));
            }
            else
            {
                AreaEnfeitar.Margin = new Thickness(40, 10, 40, 10);
                alturaDisponivel = Math.Max(300, Tela.Height - alturaTextos - 20);
            }

            // Tela em pé no espelho: se a foto com a paleta por baixo ficar maior ou igual,
            // a paleta fica por baixo; senão fica ao lado. Em cabine propria ela sempre fica por baixo.
            bool paletaEmbaixo = TelaEmPe;
            // In mirror mode on a portrait screen, both candidate layouts are fitted and the one
            // giving the larger photo area wins; ties go to the palette-below layout.
            if (TelaEmPe && ModoEspelho)
            {
                // The tab width has to be set before AlturaAbas runs inside the next call, because
                // that method measures the tabs at AbasEmojis.Width.
                double larguraPaleta = System.Math.Max(480, System.Math.Floor((Tela.Width - 80 - 40 - 20) / PassoEmoji) * PassoEmoji);
                AbasEmojis.Width = larguraPaleta;
                (double larguraBaseEmbaixo, double alturaBaseEmbaixo) =
                    Encaixar(proporcao, Math.Max(1, Tela.Width - 500), Math.Max(1, alturaDisponivel - 70 - (16 + AlturaAbas() + 40) - 240));
                (double larguraBaseLado, double alturaBaseLado) =
                    Encaixar(proporcao, Math.Max(1, Tela.Width - 80 - 450 - 190 - 70),
                        Math.Max(1, alturaDisponivel - 70 - 10));
                // Compares areas (width times height) of the two fitted results rather than a
                // single side, so a wider but shorter photo can still win.
                paletaEmbaixo = larguraBaseEmbaixo * alturaBaseEmbaixo >= larguraBaseLado * alturaBaseLado;
            }

            double larguraAlvo;
            double alturaBase;
            // Palette below: it moves to row 1 of the grid, its column collapses to zero, and the
            // photo spans both columns.
            if (paletaEmbaixo)
            {
                ColunaPaleta.Width = new GridLength(0);
                LinhaPaleta.Height = GridLength.Auto;
                Grid.SetColumn(CaixaPaleta, 0);
                Grid.SetRow(CaixaPaleta, 1);
                Grid.SetColumnSpan(CaixaFotoEnfeite, 2);
                CaixaFotoEnfeite.Margin = new Thickness(0);
                CaixaPaleta.Margin = ModoEspelho ? new Thickness(0, 16, 0, 0) : new Thickness(0, 24, 0, 30);
                CaixaPaleta.HorizontalAlignment = HorizontalAlignment.Center;

                // Largura em múltiplos de quadrados de emoji, ocupando a largura da tela.
                double larguraPaleta = System.Math.Max(480, System.Math.Floor((Tela.Width - 80 - 40 - 20) / PassoEmoji) * PassoEmoji);
                AbasEmojis.Width = larguraPaleta;
                PaletaEmojis.Width = larguraPaleta;
                double alturaAbas = AlturaAbas();
                // Vertical space taken by the palette block: its margins, the tab bar and 40 more.
                double alturaBlocoPaleta = CaixaPaleta.Margin.Top + CaixaPaleta.Margin.Bottom + alturaAbas + 40;
                larguraAlvo = Tela.Width - 500;
                // Outside mirror mode the base height is simply 55% of the screen height; in
                // mirror mode it is what remains after the palette block and a 240 reserve, but
                // never less than one emoji step.
                alturaBase = ModoEspelho ? Math.Max(PassoEmoji, alturaDisponivel - 70 - alturaBlocoPaleta - 240) : Tela.Height * 0.55;
                double alturaFoto = Encaixar(proporcao, Math.Max(1, larguraAlvo), alturaBase).Item2;
                // Counts how many whole rows of emoji squares fit under the photo; the palette
                // scroll area is then capped to that many rows so no row is cut in half.
                double quadradosCabem = Math.Floor((alturaDisponivel - (alturaFoto + 70) - alturaBlocoPaleta) / PassoEmoji);
                // With fewer than two rows, two rows are forced and the photo height is recomputed
                // with the larger reserve, so the palette always shows at least two rows.
                if (quadradosCabem < 2)
                {
                    quadradosCabem = 2;
                    alturaBase = Math.Max(PassoEmoji, alturaDisponivel - 70 - alturaBlocoPaleta - 240);
                }
                RolagemPaleta.MaxHeight = quadradosCabem * PassoEmoji;
            }
            else
            {
                // Palette at the side: it moves to column 1 of row 0 and its row collapses to zero
                // height.
                ColunaPaleta.Width = GridLength.Auto;
                LinhaPaleta.Height = new GridLength(0);
                Grid.SetColumn(CaixaPaleta, 1);
                Grid.SetRow(CaixaPaleta, 0);
                CaixaPaleta.Margin = new Thickness(30, 0, 0, 0);
                CaixaPaleta.HorizontalAlignment = HorizontalAlignment.Right;

                // Em pé a paleta fica estreita para a foto não ficar tão pequena;
                // na paleta estreita ela usa 4 colunas.
                double larguraPaleta = TelaEmPe ? 360 : PaletaEstreita ? 4 * PassoPaleta : 500;
                AbasEmojis.Width = larguraPaleta;
                PaletaEmojis.Width = larguraPaleta;
                double alturaAbas = AlturaAbas();
                // Palette plus its 40 and 20 padding and the 30 left margin set on the palette box
                // above.
                double larguraBlocoPaleta = larguraPaleta + 40 + 20 + 30;
                // Width left between two palette blocks placed symmetrically, so a photo placed
                // here stays centred on the screen. Example: width 1920 with a 500 palette gives
                // 1920 - 2 * 630 = 660.
                double larguraAcimaDaPaleta = Tela.Width - 2 * (40 + larguraBlocoPaleta);
                // 660 is at least 30% of 1920 (576), so a landscape screen spans both columns; a
                // portrait 1080 screen with the 360 palette gets only 100 and takes the branch
                // below.
                if (larguraAcimaDaPaleta >= Tela.Width * 0.3)
                {
                    Grid.SetColumnSpan(CaixaFotoEnfeite, 2);
                    CaixaFotoEnfeite.Margin = new Thickness(0);
                    larguraAlvo = larguraAcimaDaPaleta;
                }
                else
                {
                    Grid.SetColumnSpan(CaixaFotoEnfeite, 1);
                    CaixaFotoEnfeite.Margin = new Thickness(190, 0, 0, 0);
                    // Portrait example: 1080 - 80 - 450 - 190 - 70 = 290 of target width for the
                    // photo, matching the 190 left margin set on the previous line.
                    larguraAlvo = Tela.Width - 80 - larguraBlocoPaleta - 190 - 70;
                }
                // Keeps at least 360 of screen height for other content and 80 below the frame
                // within the available height.
                alturaBase = Math.Min(Tela.Height - 360, alturaDisponivel - 70 - 10);

                // A paleta encolhe e fica com rolagem, em vez de empurrar a foto para fora da tela.
                double alturaReservadaPaleta = alturaAbas + 40 + 30;
                double alturaDisponivelPaleta = alturaDisponivel - alturaReservadaPaleta;
                // Rounds the palette height down to whole rows of PassoPaleta, never below two
                // rows.
                RolagemPaleta.MaxHeight = Math.Max(2 * PassoPaleta,
                    Math.Floor(alturaDisponivelPaleta / PassoPaleta) * PassoPaleta);
            }

            (double larguraMoldura, double alturaMoldura) =
                Encaixar(proporcao, Math.Max(1, larguraAlvo), Math.Max(1, alturaBase));
            // Frame size is set here before the emoji and handle sizes, which are derived from it
            // below.
            MolduraEnfeite.Width = larguraMoldura;
            MolduraEnfeite.Height = alturaMoldura;

            // Tamanho e alça acompanham a foto; mínimo alto para o emoji manter a forma dele
            // mesmo na moldura estreita de enfeitar com foto em pé.
            double lado = Math.Min(larguraMoldura, alturaMoldura);
            // Emoji side is 35% of the smaller frame side, capped at 220; the lower bound is
            // min(40, half the side), always below 220, so Clamp never gets min > max. Example:
            // side 600 gives 210; side 60 gives max(21, 30) = 30.
            _tamanhoEmoji = Math.Max(1, Math.Clamp(0.35 * lado, Math.Min(40, 0.5 * lado), 220));
            // Handle is 30% of the emoji size kept within 36 to 56; an emoji of 210 gives 63,
            // clamped to 56.
            _tamanhoAlca = Math.Clamp(_tamanhoEmoji * 0.3, 36, 56);
        }

        // Mede a altura desejada do texto na largura da tela; sem medida
        // (por exemplo, antes de carregar) usa um valor padrão para o layout.
        private double AlturaTexto(FrameworkElement texto, double padrao)
        {
            try
            {
                // Measures with the screen width minus 80 (at least 200) and unlimited height, so
                // DesiredSize.Height is the wrapped text height; a height of 1 or less counts as
                // unmeasured.
                texto.Measure(new Size(Math.Max(200, Tela.Width - 80), double.PositiveInfinity));
                return texto.DesiredSize.Height > 1 ? texto.DesiredSize.Height : padrao;
            }
            catch
            {
                return padrao;
            }
        }

        /// <summary>Altura da barra de categorias na largura atual.</summary>
        private double AlturaAbas()
        {
            try
            {
                // Relies on AbasEmojis.Width having been set by the caller; any failure to measure
                // falls back to a height of 74.
                AbasEmojis.Measure(new Size(AbasEmojis.Width, double.PositiveInfinity));
                return AbasEmojis.DesiredSize.Height;
            }
            catch
            {
                return 74;
            }
        }

        // Escala máxima: o emoji pode passar da moldura, até o lado maior dela
        // (no máximo o dobro da largura).
        private double EscalaMaximaEmoji(Image imagem)
        {
            // Scale is relative to the image's own Width. Example: frame 400x600 and image width
            // 140 give min(600, 800) / 140, about 4.29, kept between 0.31 and 6; the 0.31 floor
            // keeps it above the 0.3 minimum used by the callers.
            return Math.Max(0.31, Math.Min(6,
                Math.Min(Math.Max(MolduraEnfeite.Width, MolduraEnfeite.Height), 2 * MolduraEnfeite.Width)
                / Math.Max(1, imagem.Width)));
        }

        /// <summary>Reencaixa a foto e os emojis quando a tela ganha tamanho de verdade.</summary>
        private void ReorganizarEnfeites()
        {
            // Only runs while the sticker panel is showing, so a size change on other screens
            // leaves the emojis untouched.
            if (PainelEnfeitar.Visibility != Visibility.Visible)
            {
                return;
            }

            try
            {
                double larguraAnterior = MolduraEnfeite.Width;
                // Recomputes the ratio from the bitmap pixels; Max(1, …) avoids dividing by a zero
                // height, and a source that is not a BitmapSource uses 0.75.
                double proporcaoOriginal = ImgEnfeiteBase.Source is BitmapSource imagem
                    ? (double)imagem.PixelWidth / Math.Max(1, imagem.PixelHeight) : 0.75;
                OrganizarEnfeites(proporcaoOriginal);

                // An unset previous width is NaN and gives a non-finite factor, which the guard
                // below skips; changes under 0.1% are also ignored.
                double fator = MolduraEnfeite.Width / larguraAnterior;
                if (double.IsFinite(fator) && fator > 0 && Math.Abs(fator - 1) > 0.001)
                {
                    foreach (Image emoji in CanvasEnfeites.Children.OfType<Image>())
                    {
                        // Matrix.Scale appends the scale after the existing transform, so
                        // positions and sizes grow about the canvas origin. Example: factor 1.25
                        // moves an emoji centre from (100, 80) to (125, 100) and keeps it at the
                        // same spot relative to the frame.
                        Matrix matriz = ((MatrixTransform)emoji.RenderTransform).Matrix;
                        matriz.Scale(fator, fator);
                        emoji.RenderTransform = new MatrixTransform(matriz);
                    }
                }

                // The handle is repositioned after the rescale and also picks up the new
                // _tamanhoAlca from OrganizarEnfeites.
                PosicionarAlca();
            }
            catch (Exception ex)
            {
                // Emoji fora do lugar não derruba o evento; a sessão pode salvar mesmo assim.
                Log.Aviso("Falha ao reorganizar os emojis no tamanho novo da tela.", ex);
            }
        }

        private void MontarPaleta(List<string> emojis, string? categoria)
        {
            // Categories come from the list being shown, in first-seen order with duplicates
            // removed.
            var categorias = emojis.Select(Emojis.CategoriaDe).Distinct().ToList();
            AbasEmojis.Children.Clear();
            // Tabs are built only when there is more than one category; otherwise the tab bar
            // stays empty.
            if (categorias.Count > 1)
            {
                foreach (string nome in new[] { "Todos" }.Concat(categorias))
                {
                    // "Todos" aparece aceso quando nenhuma categoria foi escolhida.
                    bool acesa = (categoria ?? "Todos") == nome;
                    var botao = new Button
                    {
                        Content = nome,
                        Style = (Style)FindResource(acesa ? "BotaoPrimario" : "BotaoSecundario"),
                        FontSize = PaletaEstreita ? 17 : 22,
                        Height = PaletaEstreita ? 42 : 54,
                        MinWidth = 0,
                        Padding = PaletaEstreita ? new Thickness(11, 0, 11, 0) : new Thickness(18, 0, 18, 0),
                        Margin = PaletaEstreita ? new Thickness(0, 0, 5, 5) : new Thickness(0, 0, 8, 8),
                    };
                    botao.Click += (_, _) =>
                    {
                        string? escolhida = nome == "Todos" ? null : nome;
                        MontarPaleta(Emojis.Lista(escolhida), escolhida);
                    };
                    AbasEmojis.Children.Add(botao);
                }
            }

            PaletaEmojis.Children.Clear();
            // Each button is the palette step minus its 5 margin on both sides, so buttons sit
            // exactly on the PassoPaleta grid.
            double lado = PassoPaleta - 10;
            // A null category shows every emoji in the list; otherwise only those whose category
            // matches.
            foreach (string emoji in emojis.Where(item => categoria is null || Emojis.CategoriaDe(item) == categoria))
            {
                var botao = new Button
                {
                    Width = lado,
                    Height = lado,
                    Margin = new Thickness(5),
                    Focusable = false,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Template = CriarTemplateSimples(),
                    Content = new Image
                    {
                        Source = Decodificador.Abrir(Emojis.Png(emoji, 128)),
                        Width = lado * 0.8,
                        Height = lado * 0.8,
                    },
                };
                // The lambda captures this loop's emoji string, so each button adds its own emoji.
                botao.Click += (_, _) => AdicionarEmoji(emoji);
                PaletaEmojis.Children.Add(botao);
            }

            // A new category starts at the top of the scroll area.
            RolagemPaleta.ScrollToTop();
        }

        /// <summary>Emoji novo nasce no meio da moldura e já fica selecionado para arrastar, girar e esticar.</summary>
        private void AdicionarEmoji(string emoji)
        {
            // Uses the size computed by OrganizarEnfeites; Max(1, …) keeps the width and height
            // positive.
            double lado = Math.Max(1, _tamanhoEmoji);
            var imagem = new Image
            {
                Source = Decodificador.Abrir(Emojis.Png(emoji, 512)),
                Width = lado,
                Height = lado,
                Tag = emoji,
                IsManipulationEnabled = true,
                Cursor = Cursors.SizeAll,
            };

            // Cada emoji novo nasce um pouco deslocado, para não ficar exatamente sobre o anterior.
            double compensacao = (CanvasEnfeites.Children.Count % 5) * lado * 0.13;
            // Emojis get no Canvas.Left or Top, so the render transform alone places them in
            // canvas coordinates, the same space used by the manipulation and mouse handlers. The
            // offset cycles in five steps: with a side of 200 it is 0, 26, 52, 78 or 104. The
            // child count also includes the handle once it has been added.
            var transformada = Matrix.Identity;
            transformada.Translate((MolduraEnfeite.Width - lado) / 2 + compensacao,
                (MolduraEnfeite.Height - lado) / 2 + compensacao);
            imagem.RenderTransform = new MatrixTransform(transformada);

            imagem.ManipulationStarting += (_, evento) =>
            {
                // Setting the canvas as container makes ManipulationOrigin and the deltas arrive
                // in canvas coordinates, matching the transform space.
                evento.ManipulationContainer = CanvasEnfeites;
                evento.Mode = ManipulationModes.Translate | ManipulationModes.Rotate
                    | ManipulationModes.Scale | ManipulationModes.TranslateX
                    | ManipulationModes.TranslateY;
                Selecionar(imagem);
                evento.Handled = true;
            };
            imagem.ManipulationDelta += (_, evento) =>
            {
                Matrix matriz = ((MatrixTransform)imagem.RenderTransform).Matrix;
                Point centro = evento.ManipulationOrigin;
                // The length of the matrix's first column is the current uniform scale, whatever
                // the rotation.
                double tamanhoAtual = Math.Sqrt(matriz.M11 * matriz.M11 + matriz.M12 * matriz.M12);
                // Only Scale.X is used, so pinching stays uniform; the target scale is clamped
                // between 0.3 and the frame-based maximum before being turned back into a step
                // factor.
                double intendida = Math.Clamp(tamanhoAtual * evento.DeltaManipulation.Scale.X, 0.3, EscalaMaximaEmoji(imagem));
                double escala = intendida / tamanhoAtual;
                // Rotation and scaling happen about the touch origin so the emoji turns under the
                // fingers; the translation is applied after that.
                matriz.RotateAt(evento.DeltaManipulation.Rotation, centro.X, centro.Y);
                matriz.ScaleAt(escala, escala, centro.X, centro.Y);
                matriz.Translate(evento.DeltaManipulation.Translation.X,
                    evento.DeltaManipulation.Translation.Y);
                imagem.RenderTransform = new MatrixTransform(matriz);
                PosicionarAlca();
                evento.Handled = true;
            };

            // Toque e caneta já chegam pela manipulação; o mouse arrasta com o botão esquerdo.
            imagem.MouseLeftButtonDown += (_, evento) =>
            {
                // Stylus and touch presses also raise mouse events; those come from a stylus
                // device and are left to the manipulation handlers.
                if (evento.StylusDevice is not null)
                {
                    return;
                }
                Selecionar(imagem);
                _arrasteMouse = evento.GetPosition(CanvasEnfeites);
                imagem.CaptureMouse();
                evento.Handled = true;
            };
            imagem.MouseMove += (_, evento) =>
            {
                // Moves are ignored unless this image started a drag and still holds the mouse
                // capture.
                if (_arrasteMouse is null || !imagem.IsMouseCaptured)
                {
                    return;
                }
                Point atual = evento.GetPosition(CanvasEnfeites);
                Matrix matriz = ((MatrixTransform)imagem.RenderTransform).Matrix;
                // Applies only the movement since the last event and then stores the new point, so
                // the emoji follows the cursor without drifting.
                matriz.Translate(atual.X - _arrasteMouse.Value.X, atual.Y - _arrasteMouse.Value.Y);
                imagem.RenderTransform = new MatrixTransform(matriz);
                _arrasteMouse = atual;
                PosicionarAlca();
            };
            imagem.MouseLeftButtonUp += (_, _) =>
            {
                _arrasteMouse = null;
                imagem.ReleaseMouseCapture();
            };

            // Roda do mouse aumenta e diminui o emoji selecionado.
            imagem.MouseWheel += (_, evento) =>
            {
                Selecionar(imagem);
                // 0.9090909… is 1/1.1, so one notch up followed by one notch down returns to the
                // same size, unless a clamp was hit in between.
                Transformar(imagem, 0, evento.Delta > 0 ? 1.1 : 0.9090909090909091);
                PosicionarAlca();
                evento.Handled = true;
            };

            // The emoji is added before Selecionar so PosicionarAlca finds it in the canvas and
            // shows the handle.
            CanvasEnfeites.Children.Add(imagem);
            Selecionar(imagem);
        }

        private void Selecionar(Image? imagem)
        {
            // Only one emoji glows at a time: the previous selection loses its effect before the
            // new one gets the highlight shadow.
            if (_emojiSelecionado is not null)
            {
                _emojiSelecionado.Effect = null;
            }
            _emojiSelecionado = imagem;
            if (imagem is not null)
            {
                imagem.Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = ((SolidColorBrush)FindResource("Destaque")).Color,
                    BlurRadius = 30,
                    ShadowDepth = 0,
                    Opacity = 1,
                };
            }
            // The tool panel is enabled only while an emoji is selected; passing null disables it
            // and PosicionarAlca hides the handle.
            FerramentasEnfeite.IsEnabled = imagem is not null;
            PosicionarAlca();
        }

        private Border AlcaEmoji()
        {
            // The handle is created once and cached in _alcaEmoji; later size changes are applied
            // in PosicionarAlca.
            if (_alcaEmoji is not null)
            {
                return _alcaEmoji;
            }
            Color destaque = Color.FromRgb(0x29, 0xB2, 0xA0);
            var alca = new Border
            {
                Width = _tamanhoAlca,
                Height = _tamanhoAlca,
                CornerRadius = new CornerRadius(_tamanhoAlca / 2),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(destaque),
                BorderThickness = new Thickness(4),
                Cursor = Cursors.Hand,
                Visibility = Visibility.Collapsed,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 2,
                    Opacity = 0.5,
                },
                // Ícone de girar da Segoe MDL2 Assets.
                Child = new TextBlock
                {
                    Text = "\uE7AD",
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(destaque),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // A Z-index of 1000 keeps the handle above the emojis added to the same canvas.
            Panel.SetZIndex(alca, 1000);

            alca.MouseLeftButtonDown += (_, evento) =>
            {
                if (_emojiSelecionado is null)
                {
                    return;
                }
                // Drag state starts only when an emoji is selected; _alcaAnterior holds the last
                // pointer position in canvas coordinates.
                _alcaAnterior = evento.GetPosition(CanvasEnfeites);
                alca.CaptureMouse();
                evento.Handled = true;
            };
            alca.MouseMove += (_, evento) =>
            {
                if (_alcaAnterior is not { } anterior || !alca.IsMouseCaptured
                    || _emojiSelecionado is not { } imagem)
                {
                    return;
                }
                Point atual = evento.GetPosition(CanvasEnfeites);
                Matrix matriz = ((MatrixTransform)imagem.RenderTransform).Matrix;
                // The emoji centre in canvas coordinates is the pivot: rotation is the angle swept
                // around it and scale is the change in distance from it.
                Point centro = matriz.Transform(new Point(imagem.Width / 2, imagem.Height / 2));
                Vector vetorAntigo = anterior - centro;
                Vector vetorAtual = atual - centro;
                // Points within 8 of the centre are skipped because the angle becomes unstable
                // there and the length ratio can jump. Example: going from a distance of 100 to
                // 120 gives a factor of 1.2, still subject to the clamp in Transformar.
                if (vetorAntigo.Length > 8 && vetorAtual.Length > 8)
                {
                    Transformar(imagem, Vector.AngleBetween(vetorAntigo, vetorAtual), vetorAtual.Length / vetorAntigo.Length);
                    PosicionarAlca();
                }
                // The previous point advances even when the step was skipped, so the next step
                // does not jump back to a stale point.
                _alcaAnterior = atual;
                evento.Handled = true;
            };
            alca.MouseLeftButtonUp += (_, evento) =>
            {
                _alcaAnterior = null;
                alca.ReleaseMouseCapture();
                evento.Handled = true;
            };
            _alcaEmoji = alca;
            return alca;
        }

        /// <summary>Alça no canto de baixo da direita do emoji selecionado.</summary>
        private void PosicionarAlca()
        {
            Border alca = AlcaEmoji();
            // Hidden when nothing is selected or the selected emoji is no longer in the canvas.
            if (_emojiSelecionado is not { } imagem || !CanvasEnfeites.Children.Contains(imagem))
            {
                alca.Visibility = Visibility.Collapsed;
                return;
            }

            // The handle is added to the canvas on first use, so it shares the emojis' coordinate
            // space.
            if (!CanvasEnfeites.Children.Contains(alca))
            {
                CanvasEnfeites.Children.Add(alca);
            }
            // Atualiza o tamanho (a alça acompanha o tamanho da moldura) e o ícone.
            alca.Width = alca.Height = _tamanhoAlca;
            alca.CornerRadius = new CornerRadius(_tamanhoAlca / 2);
            if (alca.Child is TextBlock icone)
            {
                icone.FontSize = Math.Max(14, _tamanhoAlca * 0.43);
            }
            // Ponto de baixo da direita do conteúdo, levado pela transformação do emoji.
            Point pontaBase = ((MatrixTransform)imagem.RenderTransform).Matrix
                .Transform(new Point(imagem.Width, imagem.Height));
            double metade = _tamanhoAlca / 2;
            // The handle centre is kept inside the frame; Math.Max stops Clamp getting min > max
            // when the frame is smaller than the handle, pinning it at half its size instead.
            double x = Math.Clamp(pontaBase.X, metade, Math.Max(metade, MolduraEnfeite.Width - metade));
            double y = Math.Clamp(pontaBase.Y, metade, Math.Max(metade, MolduraEnfeite.Height - metade));
            Canvas.SetLeft(alca, x - metade);
            Canvas.SetTop(alca, y - metade);
            alca.Visibility = Visibility.Visible;
        }

        private void Transformar(Image? imagem, double rotacao = 0, double escala = 1)
        {
            if (imagem is null)
            {
                return;
            }
            Matrix matriz = ((MatrixTransform)imagem.RenderTransform).Matrix;
            // Pivot is the emoji centre mapped through its current transform, so wheel and handle
            // changes keep the emoji in place.
            Point centro = matriz.Transform(new Point(imagem.Width / 2, imagem.Height / 2));

            // O tamanho é derivado da própria transformação para nunca acumular erro.
            // O emoji pode passar da moldura, mas até o tamanho da própria moldura .
            double tamanhoAtual = Math.Sqrt(matriz.M11 * matriz.M11 + matriz.M12 * matriz.M12);
            // Turns the requested factor into the step that lands the total scale within 0.3 and
            // EscalaMaximaEmoji. Example: scale 5.9 with factor 1.1 and a maximum of 6 gives 6 /
            // 5.9.
            escala = Math.Clamp(tamanhoAtual * escala, 0.3, EscalaMaximaEmoji(imagem)) / tamanhoAtual;
            matriz.RotateAt(rotacao, centro.X, centro.Y);
            matriz.ScaleAt(escala, escala, centro.X, centro.Y);
            imagem.RenderTransform = new MatrixTransform(matriz);
        }

        /// <summary>Lê posição, rotação e escala normalizadas pela moldura.</summary>
        private List<Adesivo> LerAdesivos()
        {
            var adesivos = new List<Adesivo>();
            double origemW = MolduraEnfeite.Width;
            double origemH = MolduraEnfeite.Height;
            // OfType<Image> leaves out the handle, which is a Border in the same canvas.
            foreach (Image imagem in CanvasEnfeites.Children.OfType<Image>())
            {
                try
                {
                    Matrix matriz = ((MatrixTransform)imagem.RenderTransform).Matrix;
                    Point centro = matriz.Transform(new Point(imagem.Width / 2, imagem.Height / 2));
                    // Values are relative to the frame: a centre x of 200 in a frame 400 wide
                    // gives X = 0.5, width is the drawn width over the frame width, and the
                    // rotation is the matrix angle in degrees from Atan2(M12, M11).
                    double escala = Math.Sqrt(matriz.M11 * matriz.M11 + matriz.M12 * matriz.M12);
                    adesivos.Add(new Adesivo
                    {
                        Emoji = (string)imagem.Tag,
                        X = centro.X / origemW,
                        Y = centro.Y / origemH,
                        Largura = imagem.Width * escala / origemW,
                        Rotacao = Math.Atan2(matriz.M12, matriz.M11) * 180 / Math.PI,
                    });
                }
                catch (Exception ex)
                {
                    // Um emoji com matriz ruim não pode derrubar a sessão; segue para os demais.
                    Log.Aviso("Emoji ignorado ao ler a posição.", ex);
                }
            }
            return adesivos;
        }

        /// <summary>Equipamento da tela atual: o do evento ou, sem evento, o padrão da maquina.</summary>
        internal TipoEquipamento EquipamentoAtual => Evento?.Config.Equipamento ?? Config.TipoPadrao;
        /// <summary>
        /// Mirror mode means the current equipment is Espelho; this drives the margins and
        /// the palette placement in OrganizarEnfeites.
        /// </summary>
        internal bool ModoEspelho => EquipamentoAtual == TipoEquipamento.Espelho;

        private ConfigAnimacoes Animacoes => Config.Animacoes;

        // Tipo de exemplo usado nas animacoes; sem evento, a tirinha.
        private TipoExemplo TipoAnimacoes => Evento?.Config.TipoExemplo ?? TipoExemplo.Tirinha;
        /// <summary>
        /// With no event, the per-event mirror setting defaults to true, so the general animation
        /// switch decides.
        /// </summary>
        private bool EspelhoComAnimacoes => ModoEspelho && Animacoes.Ativas
            && (Evento?.Config.AnimacoesNoEspelho ?? true);
        /// <summary>
        /// Opening animations need the global switch on, and then either the mirror case above or
        /// the setting for all equipment.
        /// </summary>
        private bool InicioComAnimacao => Animacoes.Ativas && (EspelhoComAnimacoes || Animacoes.EmTodosEquipamentos);
    }
}
