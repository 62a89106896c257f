/*
 * Handles the event side of the operator window: creating events from analysed PNG artwork or as a
 * blank layout, opening the layout and guest-screen editors, testing person-aware effects and
 * switching equipment. CriarEvento runs the main path. It validates the name and artwork, saves
 * the event in use, and creates the new event through the repository or CriarEventoSemArte. It
 * then copies settings from the event chosen in CmbCopiarDe, applies the "Novo evento" choices and
 * activates the event. Finally it opens AbrirEditor for each imported art that still has
 * FotosPorSessao of zero. The _mostrandoEquipamento flag lets MostrarEquipamentoAtivo set the
 * radio buttons without saving. AplicarAvisosEspelho walks the logical tree looking for elements
 * tagged "AvisoEspelho".
 */
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Cabine.App.Compartilhar;
using Cabine.App.Infra;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using RadioButton = System.Windows.Controls.RadioButton;
using ToolTip = System.Windows.Controls.ToolTip;

namespace Cabine.App.Operador;

/// <summary>
/// Tela inicial de operação: eventos do servidor, status, configurações e um
/// botão para “Iniciar evento” que abre a janela de cliente em outro monitor.
/// </summary>
public partial class JanelaOperador : Window
{
    /// <summary>
    /// Shows the layout editor modally and persists only when it returns true with a Resultado. A
    /// null arte means a new layout is being created; otherwise an existing art is being edited.
    /// </summary>
    private void AbrirEditor(Evento evento, ArteEvento? arte, ProjetoLayout projeto, string nome,
        bool importado = false)
    {
        var amostra = QrDoLayout.Exemplo(_contexto, evento);
        var online = _contexto.Nuvem.Ativa;
        // Declared before construction so the callback lambda can capture the variable and hand
        // the editor itself to EnviarFolhaDeTeste.
        JanelaEditorLayout editor = null!;
        editor = new JanelaEditorLayout(this, _contexto.Repositorio, evento, arte, projeto, nome, amostra, online,
            importado, (jpeg, formato, modelo) => EnviarFolhaDeTeste(jpeg, formato, modelo, evento, editor))
        { Owner = this };
        // Cancelling, or closing without a result, saves nothing and leaves the status text as it
        // was.
        if (editor.ShowDialog() != true || editor.Resultado is null)
            return;

        _contexto.SalvarEvento();
        AtualizarEventos();
        // Cleared when the editor reports no messages, so text from an earlier action does not
        // linger.
        TxtMensagensEvento.Text = editor.Mensagens.Count > 0 ? string.Join("\n", editor.Mensagens) : "";
        TxtStatusGeral.Text = arte is null
            ? $"Layout \"{editor.Resultado.Nome}\" criado. Ele já aparece na escolha de modelos do convidado."
            : $"Layout \"{editor.Resultado.Nome}\" salvo. Vale a partir da próxima sessão.";
    }

    /// <summary>Layout importado pronto: abre direto no editor com os espaços já posicionados.</summary>
    private void MarcarEspacosDaArte(Evento evento, ArteEvento arte)
    {
        try
        {
            // Failures from loading the layout or from inside the editor are logged and shown in
            // the status bar instead of propagating. This lets the loop in CriarEvento move on to
            // the next art.
            var projeto = _contexto.Repositorio.AbrirLayout(evento, arte);
            AbrirEditor(evento, arte, projeto, arte.Nome, importado: true);
        }
        catch (Exception ex)
        {
            Log.Erro("Não foi possível abrir o editor para a arte importada.", ex);
            TxtStatusGeral.Text = "Não foi possível abrir o editor: " + ex.Message;
        }
    }

    /// <summary>Abre o editor do evento para desenhar o visual da tela de cada passo do convidado.</summary>
    private void AbrirEditorTelas()
    {
        // Without an active event there is nothing to edit.
        if (_contexto.Evento is not { } evento) return;
        try
        {
            var editor = new JanelaEditorTelas(this, _principal, _contexto.Repositorio, evento)
            { Owner = this };
            editor.ShowDialog();
            // Saving and refreshing happen only when the editor reports Salvou. Closing it any
            // other way leaves the stored event untouched.
            if (editor.Salvou)
            {
                _contexto.SalvarEvento();
                AtualizarEventos();
                TxtStatusGeral.Text = "Telas do convidado salvas. Valem a partir da próxima sessão.";
            }
        }
        catch (Exception ex)
        {
            Log.Erro("Não foi possível abrir o editor das telas do convidado.", ex);
            TxtStatusGeral.Text = "Não foi possível abrir o editor das telas: " + ex.Message;
        }
        finally
        {
            // Se havia uma prévia aberta, fecha com o editor.
            _principal.EncerrarPrevia();
        }
    }

    /// <summary>
    /// Testa, no computador do operador, os efeitos com reconhecimento de pessoas numa foto
    /// com pessoas, e deixa o operador escolher.
    /// </summary>
    private void TestarEfeitos()
    {
        if (_contexto.Evento is not { } evento) return;
        // A última foto do evento serve de teste; sem fotos,
        // o operador abre um exemplo do computador.
        var imagem = UltimaFotoDoEvento(evento);
        // The camera rotation applies only to the event's own last photo. A file picked from disk
        // is passed with rotation 0.
        var rotacao = imagem is not null ? Config.RotacaoCamera : 0;
        if (imagem is null)
        {
            var escolher = new OpenFileDialog
            {
                Title = "Escolha uma foto com pessoas para testar",
                Filter = "Fotos (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
            };
            if (escolher.ShowDialog(this) != true) return;
            // The whole chosen file is read into memory and handed to the test window as bytes.
            imagem = File.ReadAllBytes(escolher.FileName);
        }
        TxtStatusGeral.Text = "Abrindo o reconhecimento de pessoas…";
        var atuais = _contexto.OpcoesEfeitos(evento);
        var janela =
            new JanelaTestarEfeitos(imagem, atuais.ImagemFundo, _contexto.IaPessoas, atuais, rotacao,
                atuais.TelaVerde)
            { Owner = this };
        // The status text is visible only while the test window is being constructed, and is
        // cleared before it is shown.
        TxtStatusGeral.Text = "";
        // Escolher um resultado troca os efeitos do evento.
        if (janela.ShowDialog() == true && janela.Escolhido is { } escolhido)
        {
            // Only background, skin smoothing and artistic effect are copied. The background combo
            // is resynced so the Sessão tab shows the new choice.
            evento.Config.Fundo = escolhido.Fundo;
            evento.Config.PeleSuave = escolhido.PeleSuave;
            evento.Config.Efeito = escolhido.Artistico;
            CmbFundoFoto.SelectedIndex = IndiceFundo(escolhido.Fundo);
            AlterarEvento(_ => { });
            _contexto.SalvarEvento();
            TxtStatusGeral.Text = "Efeito escolhido. Vale a partir da próxima sessão.";
        }
    }

    /// <summary>última foto do evento (para exemplos do QR e do efeito); nula sem fotos.</summary>
    private byte[]? UltimaFotoDoEvento(Evento evento)
    {
        try
        {
            var pasta = _contexto.Repositorio.PastaOriginais(evento);
            // Picks the .jpg with the latest LastWriteTimeUtc. A missing folder or a folder with
            // no .jpg gives null.
            var arquivo = Directory.Exists(pasta)
                ? new DirectoryInfo(pasta).EnumerateFiles("*.jpg")
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
                : null;
            return arquivo is null ? null : File.ReadAllBytes(arquivo.FullName);
        }
        catch (Exception ex)
        {
            // Any read failure is treated like "no photo", so TestarEfeitos falls back to the file
            // picker.
            Log.Aviso("Não foi possível ler a última foto do evento.", ex);
            return null;
        }
    }

    // ------------------------------------------------- novo evento (aba Eventos)
    private async Task EscolherArtesNovasAsync()
    {
        var arq = new OpenFileDialog
        {
            Title = "Escolha as artes do evento (PNG)",
            Filter = "Artes PNG (*.png)|*.png",
            Multiselect = true,
        };
        if (arq.ShowDialog(this) != true) return;
        // Disabled while the awaits run, so a second click cannot start an overlapping analysis of
        // the same files.
        BtnEscolherArtesNovo.IsEnabled = false;
        try
        {
            // Paths already in _artesNovas are skipped. Each file is analysed off the UI thread,
            // and the list is refreshed after every file so thumbnails appear one by one.
            foreach (var caminho in arq.FileNames.Where(f => _artesNovas.All(a => a.Caminho != f)))
            {
                var analise = await Task.Run(() => AnalisadorArte.Analisar(caminho));
                _artesNovas.Add(new ItemArteNova
                {
                    Caminho = caminho, Analise = analise, Miniatura = Decodificador.AbrirArquivo(caminho, 400),
                });
                AtualizarArtesNovas();
            }
        }
        finally
        {
            // Re-enabled in finally even when an analysis throws; the exception still surfaces
            // through the returned Task.
            BtnEscolherArtesNovo.IsEnabled = true;
        }
    }

    private void AtualizarArtesNovas()
    {
        // Resetting to null and then assigning a fresh copy forces the list to redraw after
        // _artesNovas changed.
        ListaArtesNovas.ItemsSource = null;
        ListaArtesNovas.ItemsSource = _artesNovas.ToList();
        // Creating is allowed with at least one valid art, or with the blank-layout box checked
        // even when no art is valid.
        BtnCriarEvento.IsEnabled = _artesNovas.Any(a => a.Analise.Valida) || ChkMontarNoEditor.IsChecked == true;
    }

    // ------------------------------------------------- hardware deste computador
    private void IniciarEquipamento()
    {
        // Evento ativo: cada botão troca o equipamento do evento em uso.
        foreach (var (radio, tipo) in new (RadioButton, TipoEquipamento)[]
                 { (RbAtivoCabine, TipoEquipamento.Cabine), (RbAtivoTotem, TipoEquipamento.Totem),
                   (RbAtivoEspelho, TipoEquipamento.Espelho) })
            radio.Checked += (_, _) => AoEscolherEquipamentoAtivo(tipo);
        // Evento novo: começa marcado com o equipamento padrão deste computador.
        (Config.TipoPadrao == TipoEquipamento.Totem ? RbNovoTotem
         : Config.TipoPadrao == TipoEquipamento.Espelho ? RbNovoEspelho : RbNovoCabine).IsChecked = true;
    }

    /// <summary>Equipamento marcado no bloco "Novo evento".</summary>
    private TipoEquipamento EquipamentoNovo() =>
        RbNovoEspelho.IsChecked == true ? TipoEquipamento.Espelho
        : RbNovoTotem.IsChecked == true ? TipoEquipamento.Totem : TipoEquipamento.Cabine;

    /// <summary>Marca o botão do evento ativo (sem disparar o salvamento).</summary>
    private void MostrarEquipamentoAtivo(TipoEquipamento tipo)
    {
        // While true, each Checked event raised below makes AoEscolherEquipamentoAtivo return
        // early. Only displaying the equipment therefore never writes to or saves the event.
        _mostrandoEquipamento = true;
        RbAtivoCabine.IsChecked = tipo == TipoEquipamento.Cabine;
        RbAtivoTotem.IsChecked = tipo == TipoEquipamento.Totem;
        RbAtivoEspelho.IsChecked = tipo == TipoEquipamento.Espelho;
        _mostrandoEquipamento = false;
    }

    /// <summary>Equipamento do evento ativo: guarda no evento e adapta o que o computador mostra.</summary>
    private void AoEscolherEquipamentoAtivo(TipoEquipamento tipo)
    {
        if (_mostrandoEquipamento || _contexto.Evento is null) return;
        _contexto.Evento.Config.Equipamento = tipo;
        _contexto.SalvarEvento();
        TxtStatusGeral.Text = $"Evento configurado para {TiposEquipamento.Nome(tipo)}.";
        Log.Info($"Evento '{_contexto.Evento.Nome}' configurado para {TiposEquipamento.Nome(tipo)}.");
        AtualizarAbaEspelho();
        AtualizarAvisosEspelho();
        // Started without awaiting, only when switching to the mirror.
        if (tipo == TipoEquipamento.Espelho) _ = LocalizarAnimacoesAsync();
    }

    /// <summary>Mostra/esconde, em todo lugar com o texto de aviso, as barras que no espelho não passam.</summary>
    private void AoMudarAnimacoesAtivas(object sender, RoutedEventArgs e) => AtualizarAvisosEspelho();

    private void AtualizarAvisosEspelho()
    {
        // Warnings show only when three things hold: the equipment is Espelho (the active event's,
        // or the computer default when no event is active), animations are enabled globally, and
        // the event has AnimacoesNoEspelho. With no active event the last test is false.
        var naCabine = (_contexto.Evento?.Config.Equipamento ?? Config.TipoPadrao) == TipoEquipamento.Espelho
                       && Config.Animacoes.Ativas
                       && (_contexto.Evento?.Config.AnimacoesNoEspelho ?? false);
        AplicarAvisosEspelho(PainelConfigEvento, naCabine);
        AplicarAvisosEspelho(PainelMarca, naCabine);
        AplicarAvisosEspelho(PainelImpressaoEvento, naCabine);
        AtualizarAvisoTemposNovo();
    }

    /// <summary>Percorre os controles e liga os marcados (Tag) aos avisos e às barras, recursivamente.</summary>
    private static void AplicarAvisosEspelho(DependencyObject elemento, bool espelho)
    {
        // Children are copied with ToList before walking. A tagged TextBlock is shown or
        // collapsed, and a tagged Run gets its ToolTip text after a line break or is emptied.
        // Tagged elements are not descended into, and every other child is searched recursively.
        foreach (var filho in LogicalTreeHelper.GetChildren(elemento).OfType<DependencyObject>().ToList())
        {
            if (filho is TextBlock texto && texto.Tag as string == "AvisoEspelho")
                texto.Visibility = espelho ? Visibility.Visible : Visibility.Collapsed;
            else if (filho is System.Windows.Documents.Run run && run.Tag as string == "AvisoEspelho")
                run.Text = espelho ? "\n" + run.ToolTip : "";
            else
                AplicarAvisosEspelho(filho, espelho);
        }
    }

    /// <summary>Abre o bloco de criação de evento (com reset como os das abas).</summary>
    private void AbrirNovoEvento()
    {
        PainelNovoEvento.Visibility = Visibility.Visible;
        TxtMensagensEvento.Text = "";
        // Deferred to Loaded priority so the panel made visible above is laid out before scrolling
        // to it and focusing the name box.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            PainelNovoEvento.BringIntoView(new Rect(0, 0, 1, 1));
            TxtNomeNovoEvento.Focus();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void CriarEvento()
    {
        // A name of only spaces trims to empty and is rejected like an empty one.
        var nome = TxtNomeNovoEvento.Text.Trim();
        if (nome.Length == 0)
        {
            TxtMensagensEvento.Text = "Digite o nome do evento (passo 1).";
            TxtNomeNovoEvento.Focus();
            return;
        }
        var caminhos = _artesNovas.Where(a => a.Analise.Valida).Select(a => a.Caminho).ToList();
        // Valid artwork takes precedence: the blank-layout path is used only when no art passed
        // the analysis.
        var montarNoEditor = caminhos.Count == 0 && ChkMontarNoEditor.IsChecked == true;
        if (caminhos.Count == 0 && !montarNoEditor)
        {
            TxtMensagensEvento.Text = "Escolha pelo menos uma arte válida ou marque 'montar no editor' (passo 3).";
            return;
        }
        // Saves the event in use before activation switches to the new one.
        _contexto.SalvarEvento(); // guarda o evento em uso antes da troca de evento ativo
        Evento? evento;
        List<string> artesValidas;
        if (montarNoEditor)
        {
            evento = CriarEventoSemArte(nome);
            // On failure the list holds a single error message, shown below. On success it is
            // empty.
            artesValidas = evento is null ? new() { "Não foi possível criar a pasta do evento." } : [];
        }
        else
        {
            (evento, artesValidas) = _contexto.Repositorio.Criar(nome, caminhos);
        }
        if (evento is null)
        {
            TxtMensagensEvento.Text = string.Join(Environment.NewLine, artesValidas);
            return;
        }
        // Copying and applying choices are guarded together. Any failure is logged and replaces a
        // copy warning with a generic one, and the event is still activated.
        string? avisoOrigem = null;
        try
        {
            var origem = EventoOrigemNovo();
            if (origem is not null)
            {
                // The source is reloaded by Id from the repository rather than taken from the
                // combo's list.
                var evOrigem = _contexto.Repositorio.Carregar(origem.Id);
                if (evOrigem is not null)
                    avisoOrigem = CopiarConfiguracao(evento, evOrigem);
            }
            AplicarEscolhasNovo(evento.Config);
            // Set after copying so the radio in "Novo evento" overrides the equipment copied from
            // the source event.
            evento.Config.Equipamento = EquipamentoNovo();
            _contexto.Repositorio.Salvar(evento);
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao aplicar as escolhas do evento novo.", ex);
            avisoOrigem = "Algumas escolhas não foram aplicadas: confira as abas Sessão, Impressão e Compartilhar.";
        }
        // O evento novo já nasce em uso: a tela de operação abre em cima dele.
        _contexto.AtivarEvento(evento.Id);
        // After activation the equipment is checked again against the radio and, if it differs,
        // reapplied and saved.
        if (_contexto.Evento is not null && _contexto.Evento.Config.Equipamento != EquipamentoNovo())
        {
            _contexto.Evento.Config.Equipamento = EquipamentoNovo();
            _contexto.SalvarEvento();
        }
        var equipamentoNovo = EquipamentoNovo();
        PainelNovoEvento.Visibility = Visibility.Collapsed;
        TxtNomeNovoEvento.Text = "";
        _artesNovas.Clear();
        ChkMontarNoEditor.IsChecked = false;
        AtualizarArtesNovas();
        TxtMensagensEvento.Text =
            $"Evento \"{evento.Nome}\" criado e em uso, com {Plural.Modelos(evento.Artes.Count)}."
            + (artesValidas.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, artesValidas) : "")
            + (avisoOrigem is not null ? Environment.NewLine + avisoOrigem : "");
        TxtStatusGeral.Text = "Evento criado. Confira a lista 'Pronto para o evento?' e depois toque em 'Iniciar evento'.";
        AtualizarEventos();
        AtualizarAbaEspelho();
        // Artes importadas já vêm prontas: abre direto o editor de cada uma, com os espaços
        // na posição certa, só para o operador definir quantos os convidados preenchem em cada.
        if (_contexto.Evento is { } eventoNovo)
            foreach (var arte in eventoNovo.Artes.Where(a => a.FotosPorSessao == 0).ToList())
                MarcarEspacosDaArte(eventoNovo, arte);
        if (equipamentoNovo == TipoEquipamento.Espelho) _ = LocalizarAnimacoesAsync();
        // A blank event goes straight to creating its first layout.
        if (montarNoEditor) CriarLayout();
    }

    /// <summary>
    /// Evento "em branco": sem artes (o operador monta no editor de modelos depois). Cria só a
    /// pasta e o registro para o editor poder abrir sobre ele; retorna nulo se falhar.
    /// </summary>
    private Evento? CriarEventoSemArte(string nome)
    {
        try
        {
            var raiz = _contexto.Repositorio.PastaRaiz;
            // The id is today's date plus the name, sanitised to at most 60. If a folder
            // "<date>_Festa" already exists, it tries "<date>_Festa (2)", then "(3)", until one is
            // free.
            var hoje = DateTime.Now.ToString("yyyy-MM-dd");
            var id = hoje + "_" + NomesArquivo.Sanitizar(nome, 60);
            for (var n = 2; Directory.Exists(Path.Combine(raiz, id)); n++)
                id = $"{hoje}_{NomesArquivo.Sanitizar(nome, 60)} ({n})";
            var evento = new Evento { Id = id, Nome = nome, CriadoEm = DateTime.Now };
            evento.Config.TipoExemplo = FotosExemplo.SugerirPeloNome(nome);
            _contexto.Repositorio.CriarPastas(evento);
            _contexto.Repositorio.Salvar(evento);
            Log.Info("Evento criado sem arte (para o editor): " + id + ".");
            return evento;
        }
        catch (Exception ex)
        {
            // Returning null makes CriarEvento show the folder-creation error.
            Log.Erro("Falha ao criar o evento sem arte.", ex);
            return null;
        }
    }

    /// <summary>Lista de onde vêm as respostas: cada evento salvo, o em uso vira o padrão.</summary>
    private void PreencherCopiarDe(List<Evento> eventos, Evento? emUso)
    {
        // Keeps the selection across refills by mapping the old index through the previous Tag
        // list to an Id. On the first fill, or with an out-of-range index, the event in use is
        // preferred.
        var anterior = CmbCopiarDe.Tag is List<Evento?> antes
                       && CmbCopiarDe.SelectedIndex is >= 0 and var i && i < antes.Count
            ? antes[i]?.Id : emUso?.Id;
        // null na 1ª posição = começar do que veio na instalação (sem copiar nada aqui).
        List<Evento?> coluna = [null, .. eventos];
        CmbCopiarDe.Tag = coluna;
        CmbCopiarDe.ItemsSource = coluna.Select(e => e is null
            ? "(nenhum: começar com o padrão)" : $"{e.Nome}  ·  {e.CriadoEm:dd/MM/yyyy}").ToList();
        // An Id not found gives -1, which Math.Max turns into 0 ("none"). Choosing "none" earlier
        // yields a null Id, which also lands on 0.
        CmbCopiarDe.SelectedIndex = Math.Max(0, coluna.FindIndex(e => e is not null && e.Id == anterior));
    }

    /// <summary>Evento escolhido em "Copiar de", ou nulo (começar do que veio na instalação).</summary>
    private Evento? EventoOrigemNovo()
        => CmbCopiarDe.Tag is List<Evento?> lista
           && CmbCopiarDe.SelectedIndex is > 0 and var i && i < lista.Count
            ? lista[i] : null;

    private void PreencherOpcoesNovo()
    {
        // The "same as copied event" entries are enabled only when there is a source. Timing
        // defaults to index 0 with a source and to 2 (Normal) without one.
        var origem = EventoOrigemNovo();
        // Tempos de captura (escolhidos de um conjunto pronto).
        CmbTemposNovo.ItemsSource = new List<ComboBoxItem>
        {
            new() { Content = "Iguais aos do evento copiado", IsEnabled = origem is not null },
            new() { Content = "Rápido (5 segundos antes da 1ª foto)" },
            new() { Content = "Normal (recomendado: 10 segundos)" },
            new() { Content = "Calmo (15 segundos antes da 1ª foto)" },
        };
        CmbTemposNovo.SelectedIndex = origem is not null ? TemposIguais : 2;

        // Impressão final.
        CmbImpressaoNovo.ItemsSource = new List<ComboBoxItem>
        {
            new() { Content = "Igual ao evento copiado", IsEnabled = origem is not null },
            new() { Content = "Botão Imprimir na tela final (recomendado)" },
            new() { Content = "Imprimir sozinho ao fim da sessão" },
            new() { Content = "Sem impressão (só QR code)" },
        };
        // Printing uses the same scheme, defaulting to the on-screen print button (index 1)
        // without a source.
        CmbImpressaoNovo.SelectedIndex = origem is null ? 1 : ImpressaoIgual;

        // Compartilhamento.
        var online = Config.QrPeloSite;
        // QR defaults to on without a source. The gallery is forced off and disabled when
        // QrPeloSite is false, whatever the source had.
        ChkQrNovo.IsChecked = origem?.Config.MostrarQrCode ?? true;
        ChkGaleriaNovo.IsEnabled = online;
        ChkGaleriaNovo.IsChecked = online && (origem?.Config.GaleriaOnline ?? true);
        TxtDicaGaleriaNovo.Text = online
            ? "Um link com todas as fotos para mandar ao cliente depois."
            : "Precisa da entrega pela nuvem (aba Compartilhar).";
        PreencherEntregaNovo(origem);
        AtualizarAvisoTemposNovo();
    }

    /// <summary>
    /// Unlike AtualizarAvisosEspelho, only the new event's radio and the global animation switch
    /// count, since a new event has no AnimacoesNoEspelho yet.
    /// </summary>
    private void AtualizarAvisoTemposNovo()
    {
        // Espelho com animações ativas: mostra o aviso junto aos tempos do evento novo.
        TxtAvisoTemposNovo.Visibility = EquipamentoNovo() == TipoEquipamento.Espelho
                                        && Config.Animacoes.Ativas
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
