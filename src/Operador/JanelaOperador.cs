/*
 * Reads the connected camera's settings and turns each one into a row in GradeAjustes, with a
 * label and a combo box. There are two paths: Canon uses uint property codes, and PTP (Sony or
 * Nikon) uses ushort codes with long values. CarregarAjustesAsync picks the path, stores the list
 * it reads, then calls the matching builder. Each builder sets _preenchendoAjustes while it fills,
 * and every change sent to the camera ends in another CarregarAjustesAsync. Separately,
 * CorteTirinhaGuardado answers from a 30-second cache of the strip-cut check and refreshes it on a
 * background thread, EsquecerCorteTirinha expires that cache, and AtualizarConferencia redraws the
 * checklist only when its content changes.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Cabine.App.Camera;
using Cabine.App.Impressao;
using Cabine.Core.Camera;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Operador;

public partial class JanelaOperador : Window
{
    /// <summary>Lê os ajustes da câmera conectada (Canon ou PTP) e monta a página "Ajustes".</summary>
    private async Task CarregarAjustesAsync()
    {
        // Keeps reads from overlapping: a call made while another read is running returns at once
        // instead of waiting or queuing.
        if (_carregandoAjustes)
            return;
        _carregandoAjustes = true;
        try
        {
            // The PTP branch runs first and empties the Canon list, so rows from an earlier Canon
            // camera cannot survive a switch of camera.
            if (_contexto.Camera is CameraPtp ptp)
            {
                _ajustes = new List<AjusteCamera>();
                // A PTP camera that is not ready gets an empty list, and MontarAjustesPtp then
                // shows the connect prompt.
                _ajustesPtp = ptp.Estado == EstadoCamera.Pronta
                    ? await ptp.LerAjustesAsync()
                    : Array.Empty<DescricaoAjuste>();
                MontarAjustesPtp(ptp);
                return;
            }

            _ajustesPtp = Array.Empty<DescricaoAjuste>();
            // Any camera that is neither PTP nor a ready Canon ends here with an empty grid;
            // _ajustesPtp was cleared just above, so neither list keeps old entries.
            if (_contexto.Camera is not CameraCanon canon || canon.Estado != EstadoCamera.Pronta)
            {
                _ajustes = new List<AjusteCamera>();
                GradeAjustes.Children.Clear();
                GradeAjustes.RowDefinitions.Clear();
                TxtModoCamera.Text = "Conecte a câmera Canon para ver e mudar os ajustes.";
                return;
            }

            _ajustes = await canon.LerAjustesAsync();
            MontarAjustes(canon);
        }
        catch (Exception ex)
        {
            // Read failures are only logged, and the finally still releases the guard so the next
            // reload can run.
            Log.Aviso("Falha ao ler os ajustes da câmera.", ex);
        }
        finally
        {
            _carregandoAjustes = false;
        }
    }

    /// <summary>
    /// Builds one Canon row per entry of _ajustes, with the name in column 0 and the combo box in
    /// column 1.
    /// </summary>
    private void MontarAjustes(CameraCanon canon)
    {
        // The selection handlers return early while this flag is set, so selection changes during
        // the rebuild are never sent to the camera.
        _preenchendoAjustes = true;
        try
        {
            GradeAjustes.Children.Clear();
            GradeAjustes.RowDefinitions.Clear();

            // Property 1024 gets no row and is only reported in TxtModoCamera; if it is absent,
            // that text is empty.
            AjusteCamera? modo = _ajustes.FirstOrDefault(a => a.Propriedade == Edsdk.PropAeMode);
            // For example, Atual 20 appends the prompt to turn to M, Atual 3 appends nothing, and
            // any other value appends the note about ISO, aperture and speed.
            TxtModoCamera.Text = modo == null
                ? ""
                : "Seletor da câmera: " + ValoresCanon.ModoCamera(modo.Atual)
                  + (modo.Atual == 3u ? ""
                     : modo.Atual == Edsdk.ModoVideo ? ". Gire para M para fotografar."
                     : ". Em M dá para ajustar ISO, abertura e velocidade.");

            // Looked up once, so the 263 row below can be locked according to its value.
            AjusteCamera? balancoBranco = _ajustes.FirstOrDefault(a => a.Propriedade == Edsdk.PropWhiteBalance);

            int linha = 0;
            foreach (AjusteCamera ajuste in _ajustes.Where(a => a.Propriedade != Edsdk.PropAeMode))
            {
                GradeAjustes.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var rotulo = new TextBlock
                {
                    Text = ValoresCanon.NomeAjuste(ajuste.Propriedade),
                    Style = (Style)FindResource("Rotulo")
                };
                Grid.SetRow(rotulo, linha);
                GradeAjustes.Children.Add(rotulo);

                var lista = new ComboBox { MinWidth = 200 };
                // With no options, a single disabled entry still shows the current value, so the
                // row stays readable.
                if (ajuste.Opcoes.Count == 0)
                {
                    lista.Items.Add(new ComboBoxItem
                    {
                        Content = ValoresCanon.Descrever(ajuste.Propriedade, ajuste.Atual),
                        Tag = ajuste.Atual
                    });
                    lista.SelectedIndex = 0;
                    lista.IsEnabled = false;
                    lista.ToolTip = "A câmera não deixa mudar este ajuste no modo atual (use o modo M).";
                }
                else
                {
                    // If the current value is not among the options, no item is selected and the
                    // box shows blank.
                    foreach (uint opcao in ajuste.Opcoes)
                    {
                        var item = new ComboBoxItem
                        {
                            Content = ValoresCanon.Descrever(ajuste.Propriedade, opcao),
                            Tag = opcao
                        };
                        lista.Items.Add(item);
                        if (opcao == ajuste.Atual)
                            lista.SelectedItem = item;
                    }
                }

                // Overrides the enabling above: the 263 row stays disabled unless property 262
                // holds 9, as the tooltip says; if 262 is missing, the row is left as built.
                if (ajuste.Propriedade == Edsdk.PropColorTemperature && balancoBranco != null && balancoBranco.Atual != 9u)
                {
                    lista.IsEnabled = false;
                    lista.ToolTip = "Para escolher os graus Kelvin, selecione 'Temperatura de cor (K)' no balanço de branco.";
                }

                uint propriedade = ajuste.Propriedade;
                lista.SelectionChanged += async (_, _) =>
                {
                    if (_preenchendoAjustes)
                        return;
                    // Only items built here carry a uint Tag; any other selection, including a
                    // cleared one, is ignored.
                    if (lista.SelectedItem is not ComboBoxItem { Tag: uint valor })
                        return;

                    // The status line reports both outcomes, and the reload that follows redraws
                    // the rows from what the camera now holds.
                    bool aceito = await canon.DefinirAjusteAsync(propriedade, valor);
                    TxtStatusGeral.Text = aceito
                        ? ValoresCanon.NomeAjuste(propriedade) + ": " + ValoresCanon.Descrever(propriedade, valor) + "."
                        : $"A câmera não aceitou {ValoresCanon.NomeAjuste(propriedade)} = {ValoresCanon.Descrever(propriedade, valor)}.";
                    // The 300 ms pause gives the camera time before it is read again; if a read is
                    // still running, this reload is skipped by the guard.
                    await Task.Delay(300);
                    await CarregarAjustesAsync();
                };

                Grid.SetRow(lista, linha);
                Grid.SetColumn(lista, 1);
                GradeAjustes.Children.Add(lista);
                linha++;
            }
        }
        finally
        {
            _preenchendoAjustes = false;
        }
    }

    /// <summary>
    /// Same layout for Sony or Nikon, with ValoresPtp naming and describing each code according to
    /// the sony flag.
    /// </summary>
    private void MontarAjustesPtp(CameraPtp ptp)
    {
        _preenchendoAjustes = true;
        try
        {
            GradeAjustes.Children.Clear();
            GradeAjustes.RowDefinitions.Clear();

            bool sony = ptp.EhSony;
            // Checked here too, because CarregarAjustesAsync calls this with an empty list when
            // the camera is not ready; a ready camera that sent nothing gets the reload prompt
            // instead.
            if (ptp.Estado != EstadoCamera.Pronta)
            {
                TxtModoCamera.Text = "Conecte a câmera " + (sony ? "Sony" : "Nikon") + " para ver e mudar os ajustes.";
                return;
            }
            if (_ajustesPtp.Count == 0)
            {
                TxtModoCamera.Text = "A câmera não mandou os ajustes. Toque em recarregar.";
                return;
            }

            // Code 20494 is shown only as text: value 1 adds no hint, and any other value adds the
            // note about M.
            DescricaoAjuste? modo = _ajustesPtp.FirstOrDefault(a => a.Codigo == 20494);
            TxtModoCamera.Text = modo == null
                ? ""
                : "Seletor da câmera: " + ValoresPtp.Descrever(modo.Codigo, modo.Atual, sony)
                  + (modo.Atual == 1L ? "" : ". Em M dá para ajustar ISO, abertura e velocidade.");

            DescricaoAjuste? balancoBranco = _ajustesPtp.FirstOrDefault(a => a.Codigo == 20485);

            int linha = 0;
            foreach (DescricaoAjuste ajuste in _ajustesPtp.Where(a => a.Codigo != 20494))
            {
                GradeAjustes.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var rotulo = new TextBlock
                {
                    Text = ValoresPtp.Nome(ajuste.Codigo, sony),
                    Style = (Style)FindResource("Rotulo")
                };
                Grid.SetRow(rotulo, linha);
                GradeAjustes.Children.Add(rotulo);

                var lista = new ComboBox { MinWidth = 200 };
                // A current value missing from a non-empty option list is appended so it can still
                // be selected; for example, options {100, 200} with Atual 400 become {100, 200,
                // 400}.
                IReadOnlyList<long> opcoes = !ajuste.Opcoes.Contains(ajuste.Atual) && ajuste.Opcoes.Count != 0
                    ? ajuste.Opcoes.Append(ajuste.Atual).ToList()
                    : ajuste.Opcoes;

                // Read-only or option-less codes get one disabled entry; this test uses the
                // original option list, not the extended one.
                if (!ajuste.PodeMudar || ajuste.Opcoes.Count == 0)
                {
                    lista.Items.Add(new ComboBoxItem
                    {
                        Content = ValoresPtp.Descrever(ajuste.Codigo, ajuste.Atual, sony),
                        Tag = ajuste.Atual
                    });
                    lista.SelectedIndex = 0;
                    lista.IsEnabled = false;
                    lista.ToolTip = "A câmera não deixa mudar este ajuste agora (use o modo M ou mude na própria câmera).";
                }
                else
                {
                    // Distinct keeps a repeated value from producing two entries.
                    foreach (long opcao in opcoes.Distinct())
                    {
                        var item = new ComboBoxItem
                        {
                            Content = ValoresPtp.Descrever(ajuste.Codigo, opcao, sony),
                            Tag = opcao
                        };
                        lista.Items.Add(item);
                        if (opcao == ajuste.Atual)
                            lista.SelectedItem = item;
                    }
                }

                // The Kelvin code, as ValoresPtp.EhKelvin decides for this brand, stays locked
                // unless 20485 holds 32786, matching the tooltip.
                if (ValoresPtp.EhKelvin(ajuste.Codigo, sony) && balancoBranco != null && balancoBranco.Atual != 32786L)
                {
                    lista.IsEnabled = false;
                    lista.ToolTip = "Para escolher os graus Kelvin, selecione 'Temperatura (Kelvin)' no balanço de branco.";
                }

                ushort codigo = ajuste.Codigo;
                lista.SelectionChanged += async (_, _) =>
                {
                    if (_preenchendoAjustes)
                        return;
                    if (lista.SelectedItem is not ComboBoxItem { Tag: long valor })
                        return;

                    // A progress text is shown while the write is awaited, then replaced by the
                    // result.
                    TxtStatusGeral.Text = ValoresPtp.Nome(codigo, sony) + ": mudando…";
                    bool aceito = await ptp.DefinirAjusteAsync(codigo, valor);
                    TxtStatusGeral.Text = aceito
                        ? ValoresPtp.Nome(codigo, sony) + ": " + ValoresPtp.Descrever(codigo, valor, sony) + "."
                        : $"A câmera não aceitou {ValoresPtp.Nome(codigo, sony)} = {ValoresPtp.Descrever(codigo, valor, sony)}.";
                    await Task.Delay(300);
                    await CarregarAjustesAsync();
                };

                Grid.SetRow(lista, linha);
                Grid.SetColumn(lista, 1);
                GradeAjustes.Children.Add(lista);
                linha++;
            }
        }
        finally
        {
            _preenchendoAjustes = false;
        }
    }

    /// <summary>
    /// Raising the generation makes any check already running store its answer already expired.
    /// Resetting the time to MinValue expires the cached answer now, while the printer and the
    /// value are kept.
    /// </summary>
    private void EsquecerCorteTirinha()
    {
        _geracaoCorteTirinha++;
        _corteTirinhaConferido = (DateTime.MinValue, _corteTirinhaConferido.Item2, _corteTirinhaConferido.Item3);
    }

    /// <summary>O corte da tirinha testa a impressora real pelos serviços de impressão. Essas consultas
    /// podem travar um instante, então rodam numa thread fora do formulário e só a lista "Pronto para o
    /// evento?" usa a resposta guardada por 30 s.</summary>
    private bool? CorteTirinhaGuardado()
    {
        string impressora = Config.Impressora;
        var guardado = _corteTirinhaConferido;
        // Ordinal comparison: a printer name that differs only in case counts as another printer,
        // and its cached answer is not returned.
        bool mesmaImpressora = string.Equals(guardado.Item2, impressora, StringComparison.Ordinal);

        // A new check starts only if none is running and the cache belongs to another printer or
        // is over 30 s old; an answer stored 31 s ago triggers a check, one stored 29 s ago is
        // reused.
        if (!_conferindoCorteTirinha
            && (!mesmaImpressora || DateTime.UtcNow - guardado.Item1 > TimeSpan.FromSeconds(30)))
        {
            _conferindoCorteTirinha = true;
            // Config and the generation are captured on the UI thread, so the worker tests the
            // settings as they were when it started.
            ConfigCabine config = Config;
            int geracao = _geracaoCorteTirinha;
            var conferencia = new Thread(() =>
            {
                try
                {
                    bool? garantido = ServicoImpressao.CorteTirinhaGarantidoAgora(config);
                    // The result is written through the Dispatcher, so the cache fields change on
                    // the UI thread. If EsquecerCorteTirinha ran meanwhile, the generations differ
                    // and the answer is stored with MinValue, so the next call checks again.
                    Dispatcher.InvokeAsync(() =>
                    {
                        DateTime quando = geracao == _geracaoCorteTirinha ? DateTime.UtcNow : DateTime.MinValue;
                        _corteTirinhaConferido = (quando, impressora, garantido);
                        _conferindoCorteTirinha = false;
                    });
                }
                catch (Exception ex)
                {
                    Log.Aviso("Não foi possível conferir o corte da tirinha para a lista 'Pronto para o evento?'.", ex);
                    // On failure only the flag is cleared and the cached answer is left untouched,
                    // so the next call can start a fresh check.
                    _conferindoCorteTirinha = false;
                }
            })
            {
                // A background thread does not keep the process alive if a check is still pending
                // at exit.
                IsBackground = true,
                Name = "Conferência do corte da tirinha"
            };
            // The apartment state must be set before Start, so it comes right before the thread is
            // launched.
            conferencia.SetApartmentState(ApartmentState.STA);
            conferencia.Start();
        }

        // Returns without waiting for the check: the cached answer when it belongs to the current
        // printer, even if stale, otherwise null.
        return mesmaImpressora ? guardado.Item3 : null;
    }

    private void AtualizarConferencia()
    {
        try
        {
            List<ItemConferencia> itens = MontarConferencia();
            // For example, two items give "T1:D1:S1|T2:D2:S2"; an identical signature leaves the
            // existing controls in place.
            string assinatura = string.Join("|", itens.Select(i => $"{i.Titulo}:{i.Detalhe}:{i.Situacao}"));
            if (assinatura == _assinaturaConferencia)
                return;
            _assinaturaConferencia = assinatura;

            ListaConferencia.Children.Clear();
            // The optional summary goes first, followed by one row per item in list order.
            Border? resumo = CriarResumoConferencia(itens);
            if (resumo != null)
                ListaConferencia.Children.Add(resumo);
            foreach (ItemConferencia item in itens)
                ListaConferencia.Children.Add(CriarLinhaConferencia(item));
        }
        catch (Exception ex)
        {
            // Failures are logged here instead of propagating to the caller.
            Log.Aviso("Falha ao montar a lista 'Pronto para o evento?'.", ex);
        }
    }
}
