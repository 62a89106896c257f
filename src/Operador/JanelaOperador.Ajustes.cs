/*
 * Builds the operator window's settings and event tabs and keeps them in sync with the shared
 * context. Event edits go through AlterarEvento and SalvarEventoAgora. Machine settings are
 * written straight into Config, and the counter into Estado. Combo handlers are added once and
 * skip their work while _preenchendoCombos is set, so filling a combo from code never writes it
 * back. Camera tests, test pages and status lines read the camera, print queue, photo server and
 * update service held by _contexto.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Cabine.App.Compartilhar;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.App.Licencas;
using Cabine.Core;
using Cabine.Core.Config;
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.App.Operador;

/// <summary>
/// Janela do Operador.
/// </summary>
public partial class JanelaOperador
{
    /// <summary>Abre a caixa de escolher uma imagem e guarda uma cópia dela na pasta do evento, como plano de fundo das telas.</summary>
    private void EscolherImagemFundo()
    {
        // Without a current event there is no folder to copy into, so the method returns before
        // any dialog opens.
        Evento? evento = _contexto.Evento;
        if (evento == null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Imagem da tela inicial",
            Filter = "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            string pasta = _contexto.Repositorio.Pasta(evento);
            // The target name is "fundo" plus the source extension in lowercase, e.g. Praia.JPG
            // becomes fundo.jpg, and it is passed through NomesArquivo.CaminhoLivre before the
            // copy.
            string destino = NomesArquivo.CaminhoLivre(Path.Combine(pasta,
                "fundo" + Path.GetExtension(dlg.FileName).ToLowerInvariant()));
            // File.Copy is called without overwrite, so an existing target makes it throw; the
            // catch below logs this and tells the operator.
            File.Copy(dlg.FileName, destino);
            // Only the file name is stored, so the setting is read relative to the event folder
            // returned by Repositorio.Pasta.
            AlterarEvento(c => c.ImagemFundo = Path.GetFileName(destino));
        }
        catch (Exception ex)
        {
            Log.Erro("Falha ao copiar a imagem de fundo.", ex);
            System.Windows.MessageBox.Show(this, "Não foi possível copiar a imagem.", "Imagem de fundo");
        }
    }

    /// <summary>Copia uma imagem escolhida pelo operador para a pasta do evento e avisa onde ela ficou.</summary>
    private void CopiarImagemDoEvento(string prefixo, Action<string> definir)
    {
        // Same flow as EscolherImagemFundo, but the file prefix and where the name is stored come
        // from the caller. Failures go to the status line instead of a message box.
        Evento? evento = _contexto.Evento;
        if (evento == null) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Escolha a imagem",
            Filter = "Imagens (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            string pasta = _contexto.Repositorio.Pasta(evento);
            string destino = NomesArquivo.CaminhoLivre(Path.Combine(pasta,
                prefixo + Path.GetExtension(dlg.FileName).ToLowerInvariant()));
            File.Copy(dlg.FileName, destino);
            // The caller's delegate receives only the file name. Nothing is saved here, so saving
            // is up to what definir does.
            definir(Path.GetFileName(destino));
        }
        catch (Exception ex)
        {
            Log.Erro("Falha ao copiar a imagem para o evento.", ex);
            TxtStatusGeral.Text = "Não foi possível copiar a imagem.";
        }
    }

    /// <summary>Abre a janela nativa do Windows para escolher uma cor e aplica o resultado ao evento.</summary>
    private void EscolherCor(Func<ConfigEvento, string> ler, Action<ConfigEvento, string> gravar, System.Windows.Media.Color padrao)
    {
        Evento? evento = _contexto.Evento;
        if (evento == null) return;
        try
        {
            // The stored colour text is turned into a WPF colour by MainWindow.Cor, with padrao
            // passed in, so the dialog opens on the current colour.
            System.Windows.Media.Color atual = MainWindow.Cor(ler(evento.Config), padrao);
            // Only R, G and B are handed to the Windows Forms dialog, so any alpha in the stored
            // colour is dropped.
            var dialogo = new Forms.ColorDialog
            {
                FullOpen = true,
                AnyColor = true,
                Color = Drawing.Color.FromArgb(atual.R, atual.G, atual.B)
            };
            // The using block disposes the dialog on every path, including the early return on
            // cancel.
            using (dialogo)
            {
                if (dialogo.ShowDialog() != Forms.DialogResult.OK) return;
                Drawing.Color escolhida = dialogo.Color;
                // The colour is always stored with full alpha, e.g. R=255, G=128, B=0 gives
                // "#FFFF8000".
                AlterarEvento(c => gravar(c, $"#FF{escolhida.R:X2}{escolhida.G:X2}{escolhida.B:X2}"));
                // Saved at once rather than waiting for a later save, so the new colour is
                // persisted as soon as it is chosen.
                SalvarEventoAgora();
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao escolher a cor.", ex);
            TxtStatusGeral.Text = "Não foi possível abrir a escolha de cor.";
        }
    }

    /// <summary>Zera o contador de impressões do evento atual, depois de uma confirmação.</summary>
    private void ZerarContador()
    {
        // With no event, nothing is asked and nothing changes.
        if (_contexto.Evento == null) return;
        if (System.Windows.MessageBox.Show(this, "Zerar o contador de impressões deste evento?", "Contador",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return;
        // The counter lives in the shared Estado, not in the event config. It is saved and then
        // the event list is redrawn to show zero.
        _contexto.Estado.TotalImpressoes = 0;
        _contexto.SalvarEstado();
        AtualizarEventos();
    }

    /// <summary>
    /// Combos de escolha do evento (tipo da arte, filtro e fundo da foto).
    /// </summary>
    private void IniciarCombosEvento()
    {
        // Each handler casts the selected index directly to the enum, so the combo items must be
        // listed in enum value order.
        CmbTipoExemplo.SelectionChanged += (_, _) => AoMudarComboEvento(CmbTipoExemplo,
            (c, i) =>
            {
                var tipo = (TipoExemplo)i;
                if (c.TipoExemplo == tipo) return false;
                c.TipoExemplo = tipo;
                return true;
            }, regerarPrevias: true);
        // A second handler on the same combo refreshes the event animations. It is skipped while
        // the combos are filled from code, like the first one.
        CmbTipoExemplo.SelectionChanged += (_, _) =>
        {
            if (!_preenchendoCombos) PreencherAnimacoesEvento(_contexto.Evento);
        };
        CmbFiltro.SelectionChanged += (_, _) => AoMudarComboEvento(CmbFiltro,
            (c, i) =>
            {
                var filtro = (FiltroFoto)i;
                if (c.Filtro == filtro) return false;
                c.Filtro = filtro;
                return true;
            }, regerarPrevias: true);
        CmbFundoFoto.SelectionChanged += (_, _) =>
        {
            // This runs before AoMudarComboEvento's guard, so the image row's visibility follows
            // the combo even when the selection is set from code.
            AtualizarLinhaImagemFundo();
            AoMudarComboEvento(CmbFundoFoto, (c, i) =>
            {
                ModoFundo modo = FundoDoIndice(i);
                if (c.Fundo == modo) return false;
                c.Fundo = modo;
                return true;
            }, regerarPrevias: false);
        };
    }

    /// <summary>
    /// Guarda a opção escolhida em um combo e, quando ela muda e <paramref name="regerarPrevias"/> é verdadeiro,
    /// regera as prévias das artes.
    /// </summary>
    private void AoMudarComboEvento(System.Windows.Controls.ComboBox combo, Func<ConfigEvento, int, bool> aplicar, bool regerarPrevias)
    {
        // While the combos are filled from code, selection events must not write back into the
        // event.
        if (_preenchendoCombos) return;
        Evento? evento = _contexto.Evento;
        if (evento == null || combo.SelectedIndex < 0) return;
        try
        {
            // aplicar returns false when the value already matches, so an unchanged choice neither
            // saves nor regenerates previews.
            if (!aplicar(evento.Config, combo.SelectedIndex)) return;
            SalvarEventoAgora();
            // Previews are started for every art item without being awaited.
            if (regerarPrevias && ListaArtes.ItemsSource is IEnumerable<ItemArte> itens)
                foreach (var item in itens) GerarPreviaCartaoAsync(item);
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao aplicar a escolha do evento.", ex);
        }
    }

    /// <summary>
    /// Mostra ou esconde a linha da imagem de fundo da foto, conforme o modo escolhido.
    /// </summary>
    private void AtualizarLinhaImagemFundo()
    {
        ModoFundo modo = FundoDoIndice(CmbFundoFoto.SelectedIndex);
        // The image row is shown only for the TelaVerde and Imagem modes, the two that use a
        // background image.
        BlocoImagemFundoFoto.Visibility = modo == ModoFundo.TelaVerde || modo == ModoFundo.Imagem
            ? Visibility.Visible
            : Visibility.Collapsed;
        PreencherFundosEvento();
        AtualizarBlocoTelaVerde();
    }

    /// <summary>
    /// Liga os combos da aba Configurações, já com a configuração atual escolhida. A lista de webcams é
    /// preenchida em segundo plano.
    /// </summary>
    private void PreencherCombos()
    {
        CmbTipoCamera.ItemsSource = new[] { "Câmera Canon (pelo cabo USB)", "Webcam (Logitech e outras USB)", "Câmera de teste (simulada)", "Câmera Nikon (pelo cabo USB, em teste)", "Câmera Sony (pelo cabo USB, em teste)" };
        // Any camera type not listed, the first one included, maps to index 0.
        CmbTipoCamera.SelectedIndex = Config.Camera switch { TipoCamera.Webcam => 1, TipoCamera.Simulada => 2, TipoCamera.Nikon => 3, TipoCamera.Sony => 4, _ => 0 };
        // The handler is attached after the initial index is set, which is why the panels are
        // updated explicitly on the next line.
        CmbTipoCamera.SelectionChanged += (_, _) => AtualizarPaineisCamera();
        AtualizarPaineisCamera();
        // Not awaited, so the webcam list fills in later while the rest of the tab is built.
        PreencherWebcamsAsync();
        CmbResolucaoWebcam.ItemsSource = ResolucoesWebcam.Select(r => r.Item1).ToList();
        // FindIndex gives -1 when the saved value is not in the table. Math.Max turns that into 0,
        // the first entry.
        CmbResolucaoWebcam.SelectedIndex = Math.Max(0, Array.FindIndex(ResolucoesWebcam, r => r.Item2 == Config.ResolucaoWebcam));
        CmbFrequenciaWebcam.ItemsSource = FrequenciasWebcam.Select(f => f.Item1).ToList();
        CmbFrequenciaWebcam.SelectedIndex = Math.Max(0, Array.FindIndex(FrequenciasWebcam, f => f.Item2 == Config.WebcamFrequenciaRede));
        CmbRotacaoCamera.ItemsSource = Rotacoes.Select(r => $"{r}°").ToList();
        // The saved rotation is normalised into 0–359 before lookup, e.g. -90 becomes ((-90 % 360)
        // + 360) % 360 = 270 and 450 becomes 90.
        CmbRotacaoCamera.SelectedIndex = Math.Max(0, Array.IndexOf(Rotacoes, ((Config.RotacaoCamera % 360) + 360) % 360));
        CmbRotacaoCamera.SelectionChanged += (_, _) =>
        {
            // Writes straight into Config without saving. The live image is rotated at once only
            // when it already shows a frame.
            Config.RotacaoCamera = Rotacoes[Math.Max(0, CmbRotacaoCamera.SelectedIndex)];
            if (ImgAoVivo.Source != null) ImgAoVivo.LayoutTransform = new RotateTransform(Config.RotacaoCamera);
        };
        CmbRotacaoTela.ItemsSource = Rotacoes.Select(r => $"{r}°").ToList();
        CmbRotacaoTela.SelectedIndex = Math.Max(0, Array.IndexOf(Rotacoes, ((Config.RotacaoTela % 360) + 360) % 360));
        CmbIsoLiveView.ItemsSource = IsosLiveView.Select(i => i.Texto).ToList();
        CmbIsoLiveView.SelectedIndex = Math.Max(0, Array.FindIndex(IsosLiveView, i => i.Valor == Config.LiveViewIso));
        CmbTvLiveView.ItemsSource = VelocidadesLiveView.Select(v => v.Texto).ToList();
        CmbTvLiveView.SelectedIndex = Math.Max(0, Array.FindIndex(VelocidadesLiveView, v => v.Valor == Config.LiveViewTv));
        // Entry 0 is the automatic choice, so a saved printer that is no longer installed falls
        // back to it.
        var impressoras = new List<string> { "Automático (impressora de foto ligada)" };
        impressoras.AddRange(ServicoImpressao.ListarImpressoras());
        CmbImpressora.ItemsSource = impressoras;
        CmbImpressora.SelectedIndex = Math.Max(0, impressoras.FindIndex(i => string.Equals(i, Config.Impressora, StringComparison.OrdinalIgnoreCase)));

        // Telas (monitores) disponíveis: em qual a cabine cheia abre.
        var monitores = new List<(string Rotulo, string? Nome)> { ("Monitor principal", null) };
        // Each label shows position, size and orientation, e.g. a 1080x1920 second screen becomes
        // "Tela 2 — 1080x1920 (vertical)".
        Forms.Screen[] telas = Forms.Screen.AllScreens;
        for (int i = 0; i < telas.Length; i++)
        {
            Forms.Screen tela = telas[i];
            bool vertical = tela.Bounds.Height > tela.Bounds.Width;
            monitores.Add(($"Tela {i + 1} — {tela.Bounds.Width}x{tela.Bounds.Height}{(vertical ? " (vertical)" : "")}{(tela.Primary ? " (principal)" : "")}", tela.DeviceName));
        }
        // A saved monitor that is not connected now is kept as an extra entry, so the choice is
        // not lost just by opening this tab.
        if (!string.IsNullOrWhiteSpace(Config.Monitor)
            && !monitores.Any(m => string.Equals(m.Nome, Config.Monitor, StringComparison.OrdinalIgnoreCase)))
        {
            monitores.Add(("Tela escolhida antes (desligada agora)", Config.Monitor));
        }
        CmbMonitor.ItemsSource = monitores.Select(m => m.Rotulo).ToList();
        // The Tag keeps the full list so a selected index can be mapped back to the device name;
        // the main monitor's name is null.
        CmbMonitor.Tag = monitores;
        // Requiring a non-null name keeps the main-monitor entry from matching. With no match,
        // index 0, the main monitor, is chosen.
        CmbMonitor.SelectedIndex = Math.Max(0, monitores.FindIndex(m => m.Nome != null
            && string.Equals(m.Nome, Config.Monitor, StringComparison.OrdinalIgnoreCase)));

        DescreverExposicao();
    }

    /// <summary>Mostra, na aba, o painel de configuração da câmera do tipo escolhido.</summary>
    private void AtualizarPaineisCamera()
    {
        int indice = CmbTipoCamera.SelectedIndex;
        // Index 1 shows the webcam panel and index 0 the two panels for that camera type. Indexes
        // 3 and 4 show only the connection tip below.
        PainelWebcam.Visibility = indice == 1 ? Visibility.Visible : Visibility.Collapsed;
        PainelCanon.Visibility = indice == 0 ? Visibility.Visible : Visibility.Collapsed;
        PainelCanonDisparo.Visibility = indice == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtDicaPtp.Text = indice switch
        {
            3 => "Nikon: ligue a câmera no USB do computador e feche o NX Tether, o Camera Control Pro e outros programas da Nikon. Na câmera, deixe a qualidade da imagem em JPEG (ou RAW + JPEG). A foto vem direto para o computador, sem cartão. Em teste: confira a câmera antes de cada evento.",
            4 => "Sony: na câmera, Menu › Rede (ou Conexão) › Conexão USB › \"PC Remote\", e o destino de gravação em \"Só PC\" ou \"PC + Câmera\". Deixe o formato do arquivo em JPEG (ou RAW + JPEG) e feche o Imaging Edge. Em teste: confira a câmera antes de cada evento.",
            _ => ""
        };
        TxtDicaPtp.Visibility = indice is 3 or 4 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Mostra na aba os valores de foto guardados, já descritos (ex.: "1/30s, f/4.5").</summary>
    private void DescreverExposicao()
    {
        // Both values must be saved for the description. The fixed codes passed to
        // ValoresCanon.Descrever select how each value is worded.
        TxtExposicao.Text = Config.FotoIso != null && Config.FotoTv != null
            ? $"Exposição da foto guardada: {Camera.ValoresCanon.Descrever(1026, Config.FotoIso.Value)}, velocidade {Camera.ValoresCanon.Descrever(1030, Config.FotoTv.Value)}. Para mudar: desligue o ajuste, mude na câmera e leia de novo."
            : "Nenhuma exposição de foto guardada: o ajuste da imagem ao vivo fica desligado até você ler a exposição da câmera.";
    }

    /// <summary>
    /// Lê a exposição que a câmera Canon está usando agora e a guarda como exposição da foto.
    /// </summary>
    private async Task LerExposicaoAsync()
    {
        // Reading exposure needs the Camera.CameraCanon type; any other camera gets only this
        // message.
        if (_contexto.Camera is not Camera.CameraCanon canon)
        {
            TxtExposicao.Text = "Disponível só com a câmera Canon.";
            return;
        }
        // The flash adjustment flag is saved so the finally block can restore it whatever happens
        // during the read.
        bool ajusteEstavaLigado = Config.AjusteLiveViewFlash;
        (uint Iso, uint Tv)? exposicao = null;
        try
        {
            // The adjustment is turned off and live view is stopped, then the method waits 400 ms
            // before asking for the exposure.
            Config.AjusteLiveViewFlash = false;
            canon.DesligarLiveView();
            await Task.Delay(400);
            (uint Iso, uint Tv)? lida = await canon.LerExposicaoAtualAsync();
            if (lida != null) exposicao = (lida.Value.Iso, lida.Value.Tv);
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao ler a exposição da câmera.", ex);
        }
        finally
        {
            Config.AjusteLiveViewFlash = ajusteEstavaLigado;
            // Live view is turned back on only when the panel had it running and the camera tab is
            // still the one selected.
            if (_liveViewDoPainel && Abas.SelectedItem == AbaCamera) canon.LigarLiveView();
        }
        // On a failed read the stored ISO and speed are left as they were.
        if (exposicao == null)
        {
            TxtExposicao.Text = "Não foi possível ler a exposição. Confira se a câmera está conectada e no modo M.";
            return;
        }
        // Config is updated in memory here; this method does not save it.
        Config.FotoIso = exposicao.Value.Iso;
        Config.FotoTv = exposicao.Value.Tv;
        DescreverExposicao();
    }

    /// <summary>Tira uma foto de teste e a mostra na aba, com a rotação escolhida.</summary>
    private async Task FotoTesteAsync()
    {
        // The button stays disabled until the attempt ends, so a second capture cannot start while
        // one is pending.
        BtnFotoTeste.IsEnabled = false;
        try
        {
            // The capture is cancelled after 25 seconds and the exception shows up in the status
            // line.
            using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            byte[] bytes = await _contexto.Camera.TirarFotoAsync(limite.Token);
            ImgFotoTeste.Source = Decodificador.Abrir(bytes, 900);
            // The rotation is taken from the combo, whose handler also writes it into Config, so
            // the test photo matches the live image.
            int rotacao = Rotacoes[Math.Max(0, CmbRotacaoCamera.SelectedIndex)];
            ImgFotoTeste.LayoutTransform = new RotateTransform(rotacao);
            // Size uses integer division, e.g. 2,500,000 bytes is shown as 2441 KB.
            TxtStatusGeral.Text = $"Foto de teste recebida ({bytes.Length / 1024} KB).";
        }
        catch (Exception ex)
        {
            Log.Aviso("Foto de teste falhou.", ex);
            TxtStatusGeral.Text = "A foto de teste falhou: " + ex.Message;
        }
        finally
        {
            BtnFotoTeste.IsEnabled = true;
        }
    }

    /// <summary>Mostra os campos de calibração da impressora selecionada (e os desativa se ela não for encontrada).</summary>
    private void AtualizarCalibracao()
    {
        var impressora = ServicoImpressao.Resolver(Config.Impressora);
        // The calibration grid is bound to the settings for the resolved printer's second tuple
        // item. With no printer it is unbound and disabled.
        GradeCalibracao.DataContext = impressora == null ? null : Config.CalibracaoDe(impressora.Value.Item2);
        GradeCalibracao.IsEnabled = impressora != null;
    }

    /// <summary>Gera a página de teste do formato (10x15 ou tirinha) e a envia para a impressora.</summary>
    private void PaginaDeTeste(FormatoArte formato)
    {
        try
        {
            using SkiaSharp.SKBitmap pagina = PaginaTeste.Gerar(formato);
            // Config is saved before the job is queued, so settings edited in the tab are written
            // first.
            _contexto.SalvarConfig();
            _contexto.Impressao.Enfileirar(new TrabalhoImpressao(
                Imagens.ParaJpeg(pagina, 95, 300), formato, 1, "Teste " + Formatos.Nome(formato)));
            // One sheet is counted for each test page sent.
            _principal.ContarPapel(1);
            TxtStatusGeral.Text = "Página de teste (" + Formatos.Nome(formato) + ") enviada para a impressora.";
        }
        catch (Exception ex)
        {
            Log.Erro("Falha ao gerar a página de teste.", ex);
            TxtStatusGeral.Text = "Não foi possível gerar a página de teste.";
        }
    }

    /// <summary>Avisa (nas configurações) se a porta do QR code sem internet não está disponível.</summary>
    private string? AvisoPortaQr()
    {
        ServidorFotos? servidor = _contexto.ServidorFotos;
        if (servidor == null) return null;
        // Stopped with a reason gives the port-in-use warning, and running on another port gives
        // the informational one. Every other state returns null.
        if (!servidor.Rodando && servidor.Motivo != null)
        {
            return "O QR code sem internet está desligado: a porta está em uso por outro programa. O programa tenta de novo sozinho a cada 30 segundos.";
        }
        if (servidor.Rodando && servidor.Porta != Config.PortaServidor)
        {
            return $"A porta {Config.PortaServidor} está em uso por outro programa: o QR code usa a porta {servidor.Porta}. Funciona normalmente.";
        }
        return null;
    }

    /// <summary>Avisa (nas configurações) se a pasta de eventos escolhida não foi encontrada.</summary>
    private string? AvisoPastaEventos()
    {
        // The warning shows both the chosen folder and the backup root the photos are going to
        // now.
        if (!_contexto.PastaEventosIndisponivel) return null;
        return $"A pasta de eventos escolhida não foi encontrada ({Config.PastaEventos}). "
            + $"As fotos estão indo para a pasta reserva: {_contexto.Repositorio.PastaRaiz}. "
            + "Ligue o disco ou escolha outra pasta.";
    }

    /// <summary>
    /// Atualiza o assistente, as linhas de estado da impressora, a nuvem e a aba Conferência.
    /// </summary>
    private void AtualizarSituacao()
    {
        AtualizarAssistente();
        StatusImpressora st = _contexto.Impressao.UltimoStatus;
        LeituraDnp? leituraDnp = _principal.LeituraDnpAtual;
        // The printer reading, when there is one, is added to the status text with its series and
        // remaining prints.
        TxtStatusImpressora.Text = st.Mensagem
            + (leituraDnp is { } leitura ? $"  ·  DNP série {leitura.Serie}, restam {leitura.Restantes} impressões" : "");
        TxtStatusImpressora.Foreground = st.Ok ? TextoOk : TextoErro;
        string? modeloImpressora = st.Modelo is { Length: > 0 } nomeModelo ? "Modelo: " + nomeModelo : null;
        string? situacaoTirinha = st.SituacaoCorte is { Length: > 0 } corte ? "Tirinha: " + corte : null;
        // Only parts that are not null are joined. With neither, the text is empty and the line is
        // collapsed.
        string juntas = string.Join("  ·  ", new[] { modeloImpressora, situacaoTirinha }.Where(t => t != null));
        TxtModeloImpressora.Text = juntas;
        TxtModeloImpressora.Visibility = juntas.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtDicaImpressora.Text = st.Dica ?? "";
        TxtDicaImpressora.Visibility = string.IsNullOrEmpty(st.Dica) ? Visibility.Collapsed : Visibility.Visible;
        // Linha de estado da impressora do assistente de primeira instalação
        TxtImpressoraNovo.Text = "Impressora agora: " + st.Mensagem;
        TxtImpressoraNovo.Foreground = TxtStatusImpressora.Foreground;

        // The cloud and Conferência tab are refreshed last, on every call, so one call updates
        // every status area.
        AtualizarNuvem();
        // A simulação de queda desliga sozinha: a linha dela acompanha.
        AtualizarSimulacao();
        AtualizarConferencia();
    }

    /// <summary>Mostra na aba Atualizações a situação e as novidades da verificação mais recente.</summary>
    private void MostrarAtualizacao()
    {
        ServicoAtualizacao atualizacao = _contexto.Atualizacao;
        // An empty Situacao means no check has run. Release notes are added only when present.
        TxtAtualizacao.Text = string.IsNullOrEmpty(atualizacao.Situacao)
            ? "Ainda não verificou atualizações."
            : atualizacao.Situacao + (string.IsNullOrEmpty(atualizacao.Notas) ? "" : Environment.NewLine + "Novidades: " + atualizacao.Notas);
        // The install button appears only once an installer is ready.
        BtnInstalarAtualizacao.Visibility = atualizacao.InstaladorPronto != null ? Visibility.Visible : Visibility.Collapsed;
    }
}
