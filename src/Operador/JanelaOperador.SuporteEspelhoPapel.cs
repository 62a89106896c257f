/*
 * Runs the operator panel's support, mirror-mode animation and paper-roll controls.
 * IniciarAbaEspelho wires every button and combo once, then adopts an animation folder already in
 * the data area if there is one. Importing or locating videos sets Config.Animacoes.Pasta, calls
 * BibliotecaAnimacoes.Sugerir to fill the steps, saves the config and calls AtualizarAbaEspelho to
 * rebuild the combos. The _preenchendoEtapas flag is raised during that rebuild so the combos'
 * SelectionChanged handlers do not write back into the config. All previews share the single
 * PreviaAnimacao element, and the paper text prefers the printer's own reading over the program's
 * count, which test sheets add to.
 */
using Cabine.App.Impressao;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;

namespace Cabine.App.Operador;

/// <summary>
/// Janela do operador: diagnóstico, folha de teste, animações do modo espelho e
/// papel da impressora.
/// </summary>
public partial class JanelaOperador
{
    /// <summary>
    /// Abre o diagnóstico passo a passo, como modal do painel; se a pessoa escolheu uma aba
    /// (os atalhos de suporte), abre nessa aba.
    /// </summary>
    private void AbrirDiagnostico()
    {
        // Any failure while saving or showing the dialog lands in the catch, which still relinks
        // the options so the panel is not left detached.
        try
        {
            // Antes de o painel ser minimizado, para não perder digitação pendente.
            SalvarTudo();
            // Making the panel the Owner keeps the dialog above it and ties it to the panel's
            // lifetime.
            JanelaDiagnostico janela = new(_contexto, _principal, this) { Owner = this };
            // ShowDialog blocks until the dialog closes, so everything below runs only after the
            // operator leaves the diagnostic.
            janela.ShowDialog();
            // Todas as saídas religam as opções antes de fechar; isto é a rede de segurança
            // caso a janela tenha sido fechada de outro jeito.
            ReligarAoEventoRelido();
            // O conserto pode ter mexido em opção visível daqui ao gravar.
            AtualizarSimulacao();
            // A janela pode ter pedido uma aba do painel.
            if (janela.AbaEscolhida is { } aba)
            {
                // Selecting the item switches the panel's visible tab to the one the diagnostic
                // asked for.
                Abas.SelectedItem = aba;
            }
        }
        catch (System.Exception ex)
        {
            // The error is logged with the exception, and the relink below repeats the normal
            // path's safety step, because the dialog may have unlinked options before failing.
            Log.Erro("Falha ao abrir o Diagnóstico rápido.", ex);
            ReligarAoEventoRelido();
            TxtStatusGeral.Text =
                "Não deu para abrir o Diagnóstico rápido. Feche e abra o painel de novo.";
        }
    }

    /// <summary>
    /// Imprime a folha de teste do formato e conta o papel gasto.
    /// </summary>
    internal bool ImprimirFolhaTeste(FormatoArte formato)
    {
        // Returns true only when the job was queued. The caller can use the result to decide
        // whether to go on, and the operator sees a warning box on false.
        try
        {
            using SkiaSharp.SKBitmap painel = PaginaTeste.Gerar(formato);
            // The rendered page is turned into a JPEG with arguments 95 and 300 and queued as one
            // copy, named "Teste" plus the format name. The using on the bitmap frees it once the
            // JPEG bytes exist.
            _contexto.Impressao.Enfileirar(new TrabalhoImpressao(
                Imagens.ParaJpeg(painel, 95, 300), formato, 1,
                "Teste " + Formatos.Nome(formato)));
            // Paper is counted only after Enqueue returned without throwing, so a sheet that
            // failed to queue is not subtracted from the roll.
            _principal.ContarPapel(1);
            TxtStatusGeral.Text =
                "Folha de teste (" + Formatos.Nome(formato) + ") enviada para a impressora.";
            return true;
        }
        catch (System.Exception ex)
        {
            Log.Erro("Falha ao imprimir a folha de teste do Diagnóstico.", ex);
            MessageBox.Show(this,
                "Não foi possível mandar a folha de teste. Confira a impressora na aba " +
                "Impressora.", "Folha de teste",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Both the log entry and the message box are produced before reporting failure, so the
            // caller does not need to show its own error.
            return false;
        }
    }

    // Abas modo espelho: animações

    /// <summary>atalho para as animações configuradas</summary>
    private ConfigAnimacoes Animacoes => Config.Animacoes;

    /// <summary>pasta, dentro do local de dados, onde a cabine copia as animações</summary>
    private string PastaAnimacoes => Path.Combine(_contexto.PastaDados, "Animacoes");

    /// <summary>
    /// Liga os botões da aba de modo espelho: importar, abrir pasta, escolher
    /// cada animação, ver e conferir / ajuste de papel.
    /// </summary>
    private void IniciarAbaEspelho()
    {
        // importar animações de uma pasta ou um .zip escolhido na hora
        BtnImportarAnimacoesZip.Click += async (_, _) =>
        {
            // The dialog opens in the first common user folder that exists (Downloads, then
            // Desktop, Documents, Videos). An empty string leaves the choice to the dialog when
            // none exists.
            OpenFileDialog dialogo = new()
            {
                Title = "Arquivo .zip com as animações",
                Filter = "Arquivo zip (*.zip)|*.zip",
                InitialDirectory = PastasComuns().FirstOrDefault(Directory.Exists) ?? "",
            };
            if (dialogo.ShowDialog(this) == true)
            {
                // Cancelling the dialog skips the import entirely. A chosen .zip goes through the
                // same import path as a folder.
                await ImportarAnimacoesAsync(dialogo.FileName);
            }
        };
        BtnImportarAnimacoesPasta.Click += async (_, _) =>
        {
            // A folder is accepted as a source just like a .zip, because ImportarAnimacoesAsync
            // receives only a path.
            OpenFolderDialog dialogo = new()
            {
                Title = "Pasta com as animações (vídeos)",
            };
            if (dialogo.ShowDialog(this) == true)
            {
                await ImportarAnimacoesAsync(dialogo.FolderName);
            }
        };

        // abrir a pasta onde as animações ficam guardadas neste computador
        BtnAbrirPastaAnimacoes.Click += (_, _) =>
        {
            // a pasta configurada, se existir; senão, a padrão nos dados
            string pasta = Animacoes.Pasta is { Length: > 0 } personalizada &&
                           Directory.Exists(personalizada)
                ? personalizada
                : PastaAnimacoes;
            // The folder is created first so that the explorer has something to open, even before
            // any import has filled the default folder.
            Directory.CreateDirectory(pasta);
            // The path is wrapped in quotes so folders with spaces reach the explorer as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + pasta + "\"")
            {
                UseShellExecute = true,
            });
        };

        // preencher as etapas de novo conforme a pasta atual
        BtnEncaixarAnimacoes.Click += (_, _) =>
        {
            // Sugerir reassigns the steps from the current folder. The tab is rebuilt afterwards
            // so the combos show the new choices.
            BibliotecaAnimacoes.Sugerir(Animacoes);
            AtualizarAbaEspelho();
        };

        // a animação da tela inicial também pode ser sorteada a cada uso (todas as opções)
        CmbAnimInicial.SelectionChanged += (_, _) =>
        {
            // While AtualizarAbaEspelho is resetting ItemsSource and SelectedItem, this handler
            // must not treat those resets as operator choices.
            if (_preenchendoEtapas)
            {
                return;
            }
            string? escolha = CmbAnimInicial.SelectedItem as string;
            // Picking the random option turns random mode on, and any other item turns it off.
            Animacoes.InicialTrocando = escolha == SortearInicial;
            // Inicial keeps a file name only for a real video. "Nenhuma", random mode and no
            // selection all store null, so random mode is carried only by InicialTrocando.
            Animacoes.Inicial = escolha is null || escolha == Nenhuma || escolha == SortearInicial
                ? null
                : escolha;
        };

        // as outras etapas aceitam também a animação que vem com o programa
        CmbAnimProcessando.SelectionChanged += (_, _) =>
            AoEscolherEtapa(CmbAnimProcessando, v => Animacoes.Processando = v, comInclusa: true);
        // comInclusa lets these two steps distinguish the built-in animation (stored as null) from
        // an explicit "none" (stored as an empty string).
        CmbAnimFim.SelectionChanged += (_, _) =>
            AoEscolherEtapa(CmbAnimFim, v => Animacoes.Fim = v, comInclusa: true);

        // os vídeos 'c', depois da foto
        ChkAnimDepois.Click += (_, _) =>
            Animacoes.LetraDepoisDaFoto = ChkAnimDepois.IsChecked == true ? "c" : "";

        // escolher uma animação, assistir do jeito que o vídeo aparece na cabine
        BtnEscolherInicial.Click += (_, _) => EscolherVendo(
            "Escolher a animação da tela inicial",
            BibliotecaAnimacoes.PorLetra(Animacoes.Pasta, "a"), Animacoes.Inicial, v =>
            {
                // A specific video chosen from the picker ends random mode, the same as choosing
                // it in the combo.
                Animacoes.Inicial = v;
                // Without this reset the tab would keep showing the random option and ignore the
                // chosen video.
                Animacoes.InicialTrocando = false;
            });
        // Unlike the start screen, which lists only 'a' videos, the printing and farewell pickers
        // list every video in the folder.
        BtnEscolherProcessando.Click += (_, _) => EscolherVendo(
            "Escolher a animação de 'Imprimindo'",
            BibliotecaAnimacoes.Videos(Animacoes.Pasta), Animacoes.Processando, v => Animacoes.Processando = v);
        BtnEscolherFim.Click += (_, _) => EscolherVendo(
            "Escolher a animação de despedida",
            BibliotecaAnimacoes.Videos(Animacoes.Pasta), Animacoes.Fim, v => Animacoes.Fim = v);

        // assistir cada vídeo como ficará na cabine
        BtnVerInicial.Click += (_, _) => Assistir(Animacoes.InicialTrocando
            // tela inicial sendo trocada: qualquer vídeo 'a' pode aparecer
            ? Sortear("a")
            : BibliotecaAnimacoes.Caminho(Animacoes, Animacoes.Inicial));
        // The "before" letter comes from the config, unlike the fixed 'c' of the "after" step.
        BtnVerAntes.Click += (_, _) => Assistir(Sortear(Animacoes.LetraAntesDaFoto));
        BtnVerDepois.Click += (_, _) => Assistir(Sortear("c"));
        // Etapa resolves the stored choice for the printing step. TipoExemplo.Geral and the
        // "imprimindo" key are passed so the same resolution used for the combo's built-in option
        // applies.
        BtnVerProcessando.Click += (_, _) => Assistir(
            BibliotecaAnimacoes.Etapa(Animacoes, Animacoes.Processando, TipoExemplo.Geral, "imprimindo"));
        BtnVerFim.Click += (_, _) => Assistir(
            BibliotecaAnimacoes.Etapa(Animacoes, Animacoes.Fim, TipoExemplo.Geral, "obrigado"));

        // ao terminar, o vídeo volta ao início e fica parado
        PreviaAnimacao.MediaEnded += (_, _) =>
        {
            // Rewinding and pausing leaves the first frame on screen instead of a blank or a loop.
            PreviaAnimacao.Position = TimeSpan.Zero;
            PreviaAnimacao.Pause();
        };

        // vídeo ilegível: avisa na própria aba em vez de um pop-up
        PreviaAnimacao.MediaFailed += (_, e) =>
        {
            // The failure is shown in the tab's own text and logged as a warning. The panel stays
            // usable for choosing another video.
            TxtPreviaAnimacao.Text =
                "Este vídeo não abriu neste computador.";
            Log.Aviso("Prévia de animação falhou.", e.ErrorException);
        };
        Closed += (_, _) =>
        {
            try
            {
                // Stopping and clearing the source releases the open video file when the panel
                // closes. Errors here are only logged, since the window is already gone.
                PreviaAnimacao.Stop();
                PreviaAnimacao.Source = null;
            }
            catch (System.Exception ex)
            {
                Log.Aviso("Falha ao parar a prévia da animação.", ex);
            }
        };

        // ler a quantidade real que a DNP informa, sob demanda
        BtnLerDnp.Click += async (_, _) =>
        {
            // The button stays disabled during the read, so repeated clicks cannot start
            // overlapping reads.
            BtnLerDnp.IsEnabled = false;
            TxtPapel.Text = "Lendo a DNP…";
            await _principal.LerDnpAgoraAsync();
            BtnLerDnp.IsEnabled = true;
            // The text is rebuilt from whatever reading the panel now holds. If the read produced
            // none, it falls back to the program's count.
            AtualizarPapel();
        };

        // trocou o papel: zera a contagem para os avisos valerem para o rolo novo
        BtnPapelTrocado.Click += (_, _) =>
        {
            // RegistrarTroca resets the count for the new roll, and the config is saved at once so
            // the reset survives a restart.
            Config.Papel.RegistrarTroca();
            _contexto.SalvarConfig();
            Log.Info("Papel trocado (painel): contagem do rolo zerada.");
            AtualizarPapel();
        };

        // Sem biblioteca válida, procura só na pasta de dados; uma pasta achada ali que
        // não precise ser copiada passa a ser a biblioteca.
        if (!BibliotecaAnimacoes.PastaValida(Animacoes.Pasta) &&
            BibliotecaAnimacoes.Localizar(PastaAnimacoes, []) is (string pasta, bool precisaCopiar) &&
            !precisaCopiar)
        {
            // Only a folder found in the data area that needs no copy is adopted here. Anything
            // needing a copy is left to an explicit import or to LocalizarAnimacoesAsync.
            Animacoes.Pasta = pasta;
            BibliotecaAnimacoes.Sugerir(Animacoes);
            _contexto.SalvarConfig();
        }
        // The hint always names the data-area folder, because imports copy there even when a
        // custom folder is configured.
        TxtDicaPastaAnimacoes.Text =
            "Os vídeos são copiados para este computador (" + PastaAnimacoes +
            "); o .zip pode ser apagado depois.";

        // Both displays are filled once at startup so the tab shows the current state before any
        // click.
        AtualizarAbaEspelho();
        AtualizarPapel();
    }

    /// <summary>Ajuste de papel: contagem do programa e leitura da DNP.</summary>
    private void AtualizarPapel()
    {
        ConfigPapel papel = Config.Papel;
        // TrocadoEm is shown as day/month and hour:minute. When no change was ever registered, the
        // "since" part is omitted.
        string desde = papel.TrocadoEm is { } trocado
            ? $" desde a troca em {trocado:dd/MM HH:mm}"
            : "";
        // LeituraDnpAtual is null until a read succeeds. In that case the text falls back to the
        // program's estimate and explains what is needed for an exact number.
        LeituraDnp? leitura = _principal.LeituraDnpAtual;
        TxtPapel.Text = leitura != null
            ? $"A DNP informa: restam {leitura.Restantes} impressões no rolo " +
              $"(série {leitura.Serie}). Contagem do programa: {papel.FolhasDesdeTroca} " +
              "impressas" + desde + "."
            : $"Restam cerca de {papel.Restantes} de {papel.Capacidade} folhas " +
              $"({papel.FolhasDesdeTroca} impressas{desde}). Para ler o número exato da DNP, é preciso o HotFolder Print da DNP instalado neste computador.";
        // The warning colour uses the printer's number when present, otherwise the estimate. For
        // example, a reading of 30 with AvisarQuandoRestar at 50 turns the text to TextoErro, and
        // with no reading an estimate of 120 stays TextoNormal.
        int restantes = leitura?.Restantes ?? papel.Restantes;
        TxtPapel.Foreground = restantes <= papel.AvisarQuandoRestar ? TextoErro : TextoNormal;
    }

    /// <summary>monta as listas de animações possíveis para cada etapa</summary>
    private void AtualizarAbaEspelho()
    {
        // The try/finally guarantees the flag is lowered even if building a list throws; otherwise
        // every later combo change would be ignored.
        _preenchendoEtapas = true; // os combos serão redefinidos: não gravar a troca
        try
        {
            // aviso na aba de animações: o modo espelho com a tela deitada
            AvisoEspelhoDeitado.Visibility = _principal.ModoEspelho && !_principal.TelaEstaEmPe
                ? Visibility.Visible : Visibility.Collapsed;

            List<string> videos = BibliotecaAnimacoes.Videos(Animacoes.Pasta);
            // The neutral option always comes first, followed by bare file names. The combos store
            // names, not full paths.
            List<string> escolhas = [Nenhuma, .. videos.Select(Path.GetFileName).OfType<string>()];

            // quantos vídeos há antes e depois da foto; e, por tipo de evento, quantos
            // vídeos 'b' a pasta do tipo tem
            int antes = BibliotecaAnimacoes.PorLetra(Animacoes.Pasta, Animacoes.LetraAntesDaFoto).Count;
            // These counts drive both the explanatory texts and whether the "after" checkbox can
            // be enabled.
            int depois = BibliotecaAnimacoes.PorLetra(Animacoes.Pasta, "c").Count;
            // For each event type, a folder in use counts even when the type has no folder of its
            // own. In that case it is marked "(inclusas)", meaning the built-in set is being used
            // for that type.
            List<string> porTipo = Enum.GetValues<TipoExemplo>()
                .Select(t => (Tipo: t, Pasta: BibliotecaAnimacoes.PastaDoTipoEmUso(Animacoes.Pasta, t),
                    Compartilha: BibliotecaAnimacoes.PastaDoTipo(Animacoes.Pasta, t) == null))
                .Where(x => x.Pasta is not null)
                .Select(x => $"{FotosExemplo.Nome(x.Tipo)}: " +
                    $"{BibliotecaAnimacoes.PorLetra(x.Pasta!, "b").Count} de contagem" +
                    (x.Compartilha ? " (inclusas)" : ""))
                .ToList();
            // An empty string here means no event type has a folder in use, and the texts below
            // then choose their "no animation" wording.
            string txtPorTipo = porTipo.Count > 0
                ? "Automático pelo tipo do evento: " + string.Join(" · ", porTipo)
                : "";
            // The three cases are: no imported videos but per-type folders exist, nothing at all,
            // or a count of imported videos with the folder path and the per-type summary appended
            // when there is one.
            TxtBibliotecaAnimacoes.Text = videos.Count == 0
                ? porTipo.Count > 0
                    ? "Animações inclusas no IxtaLia, nada para importar.\n" + txtPorTipo
                    : "Nenhuma animação importada ainda."
                : Plural.Videos(videos.Count) + " em " + Animacoes.Pasta +
                (porTipo.Count > 0 ? "\n" + txtPorTipo : "");
            // For example, 3 'b' videos yield "3 vídeos 'b', sorteados". Zero videos falls back to
            // either the per-event-type text or the plain numeric countdown.
            TxtAnimAntes.Text = antes switch
            {
                1 => "1 vídeo 'b'. A foto sai no fim do vídeo.",
                > 1 => antes + " vídeos 'b', sorteados. A foto sai no fim do vídeo.",
                _ => porTipo.Count > 0
                    ? "Casamento, debutante e aniversário: as animações do tipo do evento, sorteadas. Outros eventos: contagem normal com números."
                    : "Nenhum vídeo 'b': contagem normal com números.",
            };
            ChkAnimDepois.Content = depois switch
            {
                1 => "1 vídeo 'c'",
                > 1 => depois + " vídeos 'c', sorteados",
                _ => "Nenhum vídeo 'c'",
            };
            // só dá para ligar quando há vídeos 'c'
            ChkAnimDepois.IsEnabled = depois > 0;
            // The box is checked only when 'c' videos exist and a letter is stored, so a stale "c"
            // with an empty folder shows unchecked.
            ChkAnimDepois.IsChecked = depois > 0 && !string.IsNullOrWhiteSpace(Animacoes.LetraDepoisDaFoto);

            // as etapas guardam o nome do vídeo; "Do IxtaLia" é a animação que
            // o programa traz dentro de si
            foreach ((ComboBox combo, string? atual, string chave) in new[]
            {
                (CmbAnimProcessando, Animacoes.Processando, "imprimindo"),
                (CmbAnimFim, Animacoes.Fim, "obrigado"),
            })
            {
                // Each step gets its own copy of the shared list, so inserting the built-in option
                // does not leak into the other combo or the start-screen list.
                bool inclusa = BibliotecaAnimacoes.TemEtapaInclusa(chave);
                List<string> opcoes = new(escolhas);
                if (inclusa)
                {
                    // The built-in option goes to the top, ahead of "Nenhuma", only when the
                    // program ships an animation for that step key.
                    opcoes.Insert(0, DoIxtaLia);
                }
                combo.ItemsSource = opcoes;
                // Selection rule: null with a built-in available selects the built-in, a stored
                // name still present in the list selects itself, and everything else (an empty
                // string, a missing file, or null without a built-in) selects "Nenhuma". This
                // mirrors how AoEscolherEtapa stores these values.
                combo.SelectedItem = atual is null && inclusa ? DoIxtaLia
                    : !string.IsNullOrEmpty(atual) && opcoes.Contains(atual) ? atual
                    : Nenhuma;
            }

            // a inicial aceita ainda o sorteio entre os vídeos da biblioteca
            List<string> comSorteio = [SortearInicial, .. escolhas];
            // The random option is prepended only for the start screen. The other steps use the
            // built-in option instead.
            CmbAnimInicial.ItemsSource = comSorteio;
            // Random mode wins over any stored name. A stored name no longer in the folder falls
            // back to "Nenhuma".
            CmbAnimInicial.SelectedItem = Animacoes.InicialTrocando ? SortearInicial
                : Animacoes.Inicial is not null && escolhas.Contains(Animacoes.Inicial)
                    ? Animacoes.Inicial : Nenhuma;

            // sem vídeos importados, os botões de ver e escolher ficam desligados
            bool importados = videos.Count > 0;
            foreach (Button botao in new[]
            {
                BtnVerInicial, BtnVerAntes, BtnVerDepois, BtnVerProcessando, BtnVerFim,
                BtnEncaixarAnimacoes, BtnEscolherInicial, BtnEscolherProcessando, BtnEscolherFim,
            })
            {
                // The encaixar button is included, since suggesting steps from an empty folder has
                // nothing to offer.
                botao.IsEnabled = importados;
            }
            // as etapas inclusas no programa funcionam sozinhas, sem importar nada
            BtnVerProcessando.IsEnabled |= BibliotecaAnimacoes.TemEtapaInclusa("imprimindo");
            // The |= only ever turns these preview buttons on, overriding the disable above when a
            // built-in animation exists for the step.
            BtnVerFim.IsEnabled |= BibliotecaAnimacoes.TemEtapaInclusa("obrigado");
        }
        finally
        {
            // Lowering the flag after all SelectedItem assignments means only later operator
            // changes reach the handlers.
            _preenchendoEtapas = false;
        }
    }

    /// <summary>Escolha por lista ou pelos cartões com miniatura e prévia (Escolher…).</summary>
    private void EscolherVendo(string titulo, IReadOnlyList<string> videos, string? atual, Action<string?> definir)
    {
        // The picker returns null on cancel, so null cannot be used to mean "clear the step" from
        // here.
        string? escolha = JanelaEscolherAnimacao.Escolher(this, titulo, videos, atual);
        if (escolha is null) // cancelado: nada muda
        {
            return;
        }
        // The setter may touch more than one field, as the start screen does with InicialTrocando,
        // before the save below.
        definir(escolha);
        _contexto.SalvarConfig();
        // The rebuild runs under _preenchendoEtapas, so updating the combos to show the new pick
        // does not trigger a second write.
        AtualizarAbaEspelho();
    }

    /// <summary>
    /// Grava a escolha da etapa. "Nenhum" é opção neutra; a animação que o programa
    /// traz dentro de si vale em Processando e no Fim. Enquanto as listas são
    /// preenchidas, SelectionChanged fica mudo.
    /// </summary>
    private void AoEscolherEtapa(ComboBox combo, Action<string?> definir, bool comInclusa = false)
    {
        // Returning here drops the programmatic selection changes made while the lists are
        // rebuilt.
        if (_preenchendoEtapas)
        {
            return;
        }
        string? escolha = combo.SelectedItem as string;
        if (comInclusa)
        {
            // The built-in option or no selection stores null, "Nenhuma" stores an empty string,
            // and a file name stores itself. AtualizarAbaEspelho reads these back the same way, so
            // the combo reopens on the same choice.
            definir(escolha is null || escolha == DoIxtaLia ? null
                : escolha == Nenhuma ? "" : escolha); // "" guarda a escolha de nenhum
            return;
        }
        // Without the built-in option, null covers both "nothing" and "Nenhuma". This path is not
        // used by the combos wired above, which all pass comInclusa: true.
        definir(escolha is null || escolha == Nenhuma ? null : escolha);
    }


    /// <summary>Escolhe uma animação da letra ao acaso entre as importadas.</summary>
    private string? Sortear(string letra)
    {
        List<string> opcoes = BibliotecaAnimacoes.PorLetra(Animacoes.Pasta, letra);
        // With no matching videos the result is null, which makes Assistir show its "nothing
        // chosen" message. Random.Shared.Next(count) returns an index from 0 to count-1.
        return opcoes.Count == 0 ? null : opcoes[Random.Shared.Next(opcoes.Count)];
    }

    /// <summary>
    /// Toca o vídeo na caixa de prévia (null limpa a caixa); cada vídeo novo
    /// substitui o anterior na mesma caixa.
    /// </summary>
    private void Assistir(string? video)
    {
        // Clearing Source stops any video still playing, so the message and an old picture are
        // never shown together.
        if (video is null)
        {
            TxtPreviaAnimacao.Text = "Nenhum vídeo escolhido para esta etapa.";
            PreviaAnimacao.Source = null;
            TxtNomePrevia.Text = "";
            return;
        }
        TxtPreviaAnimacao.Text = ""; // some o aviso de "nada escolhido"
        TxtNomePrevia.Text = Path.GetFileName(video);
        // The path is used as an absolute URI, so the values given here are full paths from
        // BibliotecaAnimacoes, not the bare names held by the combos.
        PreviaAnimacao.Source = new Uri(video);
        // Rewinding before Play restarts a video that was paused at its end by the MediaEnded
        // handler.
        PreviaAnimacao.Position = TimeSpan.Zero;
        PreviaAnimacao.Play();
    }

    /// <summary>Pastas do usuário onde as animações costumam ter ido parar.</summary>
    internal static IEnumerable<string> PastasComuns()
    {
        // Downloads is built from the user profile because Environment.SpecialFolder has no member
        // for it. The order here is also the order used for the dialog's initial directory.
        string usuario = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return Path.Combine(usuario, "Downloads");
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    }

    /// <summary>
    /// Procura as animações no computador e as encaixa sem o operador apontar nada.
    /// Não roda se já houver uma procura em andamento, uma biblioteca válida ou se
    /// importar não estiver liberado. A busca roda em segundo plano.
    /// </summary>
    private async Task LocalizarAnimacoesAsync()
    {
        // Besides a running search or a valid library, the search is skipped while importing is
        // disabled (an import is in progress) and when MainWindow.AutoTeste is set.
        if (_procurandoAnimacoes || BibliotecaAnimacoes.PastaValida(Animacoes.Pasta) ||
            !BtnImportarAnimacoesZip.IsEnabled || MainWindow.AutoTeste is not null)
        {
            return; // já procurando, já tem biblioteca, ou importar não está liberado
        }
        // The flag is set before the first await, so a second call made while the search runs sees
        // it and returns.
        _procurandoAnimacoes = true;
        try
        {
            TxtBibliotecaAnimacoes.Text = "Procurando as animações neste computador…";
            (string Pasta, bool PrecisaCopiar)? achou = await Task.Run(() =>
                BibliotecaAnimacoes.Localizar(PastaAnimacoes, PastasComuns()));
            // A null result means nothing was found anywhere. Otherwise the pattern unpacks the
            // folder and whether it must be copied first.
            if (achou is not (string pasta, bool precisaCopiar))
            {
                // With built-in animations available, finding nothing is not an error, so the tab
                // is only refreshed instead of showing the "nothing found" text.
                if (BibliotecaAnimacoes.Inclusas().Count > 0)
                {
                    AtualizarAbaEspelho(); // o programa traz animação: confere o estado
                    return;
                }
                TxtBibliotecaAnimacoes.Text =
                    "Nenhuma animação encontrada neste computador (Downloads, Área de " +
                    "Trabalho, Documentos, Vídeos). Use 'Importar animações de um .zip'.";
                return;
            }
            // A find outside the data area is imported, which copies it and sets the folder
            // through the normal path, including the import's button locking.
            if (precisaCopiar)
            {
                await ImportarAnimacoesAsync(pasta); // copia, sugere as etapas e grava
                return;
            }
            // A folder that needs no copy is adopted in place, just like the startup check does
            // for the data area.
            Animacoes.Pasta = pasta;
            BibliotecaAnimacoes.Sugerir(Animacoes);
            _contexto.SalvarConfig();
            AtualizarAbaEspelho();
            TxtBibliotecaAnimacoes.Text =
                "Animações encontradas sozinhas em " + pasta + " e encaixadas nas etapas.";
        }
        catch (System.Exception ex)
        {
            // Failures are only logged as warnings, since the operator never asked for this
            // search. The tab is refreshed so the "Procurando" text does not linger.
            Log.Aviso("Falha ao procurar as animações sozinho.", ex);
            AtualizarAbaEspelho();
        }
        finally
        {
            // Clearing the flag in finally allows a later attempt even after an exception.
            _procurandoAnimacoes = false;
        }
    }

    /// <summary>Copia ou extrai as animações da origem, troca a pasta e sugere as etapas.</summary>
    private async Task ImportarAnimacoesAsync(string origem)
    {
        // pasta da animação, com nome limpo (seguro como pasta e como nome de arquivo)
        string nome = NomesArquivo.Sanitizar(Path.GetFileNameWithoutExtension(origem.TrimEnd('\\', '/')), 40);
        // For example, an origin of "D:\Kits\Festa.zip" (or "D:\Kits\Festa\" after trimming the
        // trailing slash) gives "Festa", passed through NomesArquivo.Sanitizar with 40. The result
        // becomes PastaAnimacoes\Festa, and a blank name falls back to "animacoes".
        string destino = Path.Combine(PastaAnimacoes, string.IsNullOrWhiteSpace(nome) ? "animacoes" : nome);
        // origem só com as subpastas por tipo, num computador que já tem a biblioteca:
        // vira complemento da pasta configurada e não troca nada
        bool complemento = BibliotecaAnimacoes.SoPastasDeTipo(origem) &&
            BibliotecaAnimacoes.PastaValida(Animacoes.Pasta);
        if (complemento)
        {
            // As a complement, the copy goes straight into the configured library, and neither the
            // folder nor the step choices are changed later.
            destino = Animacoes.Pasta;
        }
        // These buttons are disabled for the whole import. The disabled zip button is also what
        // makes LocalizarAnimacoesAsync skip its search meanwhile.
        Button[] botoes = [BtnImportarAnimacoesZip, BtnImportarAnimacoesPasta, BtnEncaixarAnimacoes];
        foreach (Button b in botoes)
        {
            b.IsEnabled = false;
        }
        TxtBibliotecaAnimacoes.Text = "Importando as animações… (vídeos grandes podem levar um ou dois minutos)";
        try
        {
            // The copy or extraction runs off the UI thread, and the await returns here to update
            // the controls.
            int quantos = await Task.Run(() => BibliotecaAnimacoes.Importar(origem, destino));
            // Zero copied videos leaves the folder and steps untouched. Only a warning and a
            // refresh follow.
            if (quantos == 0)
            {
                MessageBox.Show(this, "Nenhum vídeo (.mp4, .mov, .wmv, .avi) encontrado neste local.",
                    "Animações", MessageBoxButton.OK, MessageBoxImage.Warning);
                AtualizarAbaEspelho();
                return;
            }
            // Only a full import switches the library and reassigns the steps. Sugerir must run
            // after the new Pasta is set, because it reads from it.
            if (!complemento)
            {
                Animacoes.Pasta = destino;
                BibliotecaAnimacoes.Sugerir(Animacoes);
            }
            // The config is saved even for a complement, and the tab is rebuilt before the summary
            // text is set, so the rebuild does not overwrite it.
            _contexto.SalvarConfig();
            AtualizarAbaEspelho();
            TxtBibliotecaAnimacoes.Text = complemento
                ? Plural.Videos(quantos) + " somados à biblioteca, separados por tipo de evento. O " +
                  "espelho usa sozinho os do tipo de cada evento."
                : quantos == 1
                    ? "1 vídeo importado e encaixado nas etapas. Confira com os botões 'Ver'."
                    : Plural.Videos(quantos) + " importados e encaixados nas etapas. Confira com os botões 'Ver'.";
        }
        catch (System.Exception ex)
        {
            // The origin path goes into the log, while the operator sees the exception message in
            // an error box.
            Log.Erro("Falha ao importar animações de " + origem + ".", ex);
            MessageBox.Show(this, "Não foi possível importar: " + ex.Message, "Animações",
                MessageBoxButton.OK, MessageBoxImage.Error);
            AtualizarAbaEspelho();
        }
        finally
        {
            // The buttons are re-enabled in finally, so a failed import does not leave importing
            // locked.
            foreach (Button b in botoes)
            {
                b.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Monta a área de animações do evento com os vídeos de antes da foto do tipo do
    /// evento em uso, um item por modelo. As animações desligadas ficam guardadas no evento.
    /// </summary>
    private void PreencherAnimacoesEvento(Evento? evento)
    {
        // Without an event the list is empty. Otherwise it holds the "before" videos of the
        // event's TipoExemplo from the configured folder.
        List<string> modelos = evento == null
            ? []
            : BibliotecaAnimacoes.PorLetra(Config.Animacoes.Pasta,
                Config.Animacoes.LetraAntesDaFoto, evento.Config.TipoExemplo);
        // grupos de vídeos do mesmo modelo viram um item só
        modelos = modelos
            .GroupBy(BibliotecaAnimacoes.ChaveModelo, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

        // The panel is hidden both with no event and with no videos, and the list source is
        // cleared so stale items from a previous event do not remain.
        PainelAnimacoesEvento.Visibility =
            evento != null && modelos.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (evento == null || modelos.Count == 0)
        {
            ListaAnimacoesEvento.ItemsSource = null;
            return;
        }

        // AnimacoesDesligadas is the event's own list of model keys. An item is in use when its
        // key is absent, so new models start switched on.
        List<string> desligadas = evento.Config.AnimacoesDesligadas;
        List<string> chaves = modelos.Select(BibliotecaAnimacoes.ChaveModelo).ToList();
        // One item per model, keyed by ChaveModelo with case-insensitive grouping. The first path
        // of each group stands for the whole group.
        ListaAnimacoesEvento.ItemsSource = modelos.Select(caminho => new ItemAnimacao
        {
            Chave = BibliotecaAnimacoes.ChaveModelo(caminho),
            Nome = Path.GetFileNameWithoutExtension(caminho),
            // desligadas por modelo, guardadas no evento
            Desligadas = desligadas,
            AoMudar = () => { SalvarEventoAgora(); AtualizarResumoPeso(); },
            // a última ligada não se desmarca: sem nenhuma, a contagem volta a ser só de números
            PodeDesmarcar = () => chaves.Count(c => !desligadas.Contains(c, StringComparer.OrdinalIgnoreCase)) > 1,
            AoRecusar = () => TxtStatusGeral.Text = "Deixe pelo menos uma animação ligada neste evento.",
        }).ToList();
        // The weight summary is refreshed only when the list was filled. The early return above
        // skips it.
        AtualizarResumoPeso();
    }

    /// <summary>
    /// Resumo das animações de contagem do evento: quantas estão ligadas e como pesam no sorteio
    /// (cada ligada toca uma vez antes de alguma se repetir).
    /// </summary>
    private void AtualizarResumoPeso()
    {
        List<ItemAnimacao> itens = (ListaAnimacoesEvento.ItemsSource as IEnumerable<ItemAnimacao>)?.ToList() ?? [];
        int ligadas = itens.Count(i => i.Ligada);
        TxtAnimacoesEvento.Text = ligadas == 1
            ? $"1 de {itens.Count} animações ligada: ela aparece antes de toda foto."
            : $"{ligadas} de {itens.Count} animações ligadas: sorteadas, cada uma aparece uma vez antes de alguma se repetir.";
    }

    /// <summary>
    /// Liga o tipo de entrega da aba Impressão e do evento novo, os botões de diagnóstico e de
    /// ajuda e a simulação de queda da internet da aba Compartilhar.
    /// </summary>
    private void IniciarEntregaEDiagnostico()
    {
        foreach (var (radio, tipo) in new (RadioButton, TipoEntrega)[]
                 { (RbEntregaDigital, TipoEntrega.SoDigital), (RbEntregaAmbas, TipoEntrega.Completa),
                   (RbEntregaImpressa, TipoEntrega.SoImpressa) })
            radio.Checked += (_, _) =>
            {
                // Marcar o rádio ao mostrar o evento não é escolha do operador.
                if (_preenchendoEntrega || _contexto.Evento is null || _contexto.Evento.Config.TipoEntrega == tipo) return;
                AlterarEvento(c => c.TipoEntrega = tipo);
                SalvarEventoAgora();
            };
        // Evento novo: o passo da impressão some no só digital, o da entrega no só impressa.
        foreach (var radio in new[] { RbNovoEntregaDigital, RbNovoEntregaAmbas, RbNovoEntregaImpressa })
            radio.Checked += (_, _) =>
            {
                PassoImpressaoNovo.Visibility = EntregaNovo() != TipoEntrega.SoDigital ? Visibility.Visible : Visibility.Collapsed;
                PassoEntregaNovo.Visibility = EntregaNovo() != TipoEntrega.SoImpressa ? Visibility.Visible : Visibility.Collapsed;
            };

        BtnDiagnosticoEventos.Click += (_, _) => AbrirDiagnostico();
        BtnDiagnosticoEquipamento.Click += (_, _) => AbrirDiagnostico();
        BtnOQueFazerEquipamento.Click += (_, _) => JanelaOQueFazer.Abrir(this, this);

        // Por 5 minutos o programa age como se a internet tivesse caído (como no diagnóstico).
        BtnSimularQueda.Click += (_, _) =>
        {
            if (!_contexto.Nuvem.Ativa)
            {
                TxtSimulacao.Text = "A entrega pela nuvem está desligada: a tela já usa o Wi-Fi do equipamento. Ligue a nuvem para testar a contingência.";
                return;
            }
            _contexto.VigiaNuvem.SimularQueda(TimeSpan.FromMinutes(5));
            AtualizarSimulacao();
            _assinaturaConferencia = null;
            AtualizarConferencia();
        };
        BtnPararSimulacao.Click += (_, _) =>
        {
            _contexto.VigiaNuvem.PararSimulacao();
            AtualizarSimulacao();
            _assinaturaConferencia = null;
            AtualizarConferencia();
        };
        AtualizarSimulacao();
    }

    /// <summary>Mostra se a simulação de queda da internet está ligada e até quando.</summary>
    private void AtualizarSimulacao()
    {
        DateTime? ate = _contexto.VigiaNuvem.SimulacaoAte;
        // Sem simulação, um aviso da última tentativa (nuvem desligada) fica até o próximo clique.
        if (ate is { } fim)
            TxtSimulacao.Text = $"Simulação de queda da internet ligada até {fim:HH:mm}: faça uma foto para ver a tela de contingência. Desliga sozinha.";
        else if (TxtSimulacao.Text.StartsWith("Simulação"))
            TxtSimulacao.Text = "";
        BtnSimularQueda.IsEnabled = ate is null;
        BtnPararSimulacao.IsEnabled = ate is not null;
    }
}
