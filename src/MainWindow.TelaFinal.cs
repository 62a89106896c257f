/*
 * Runs the end-of-session screen and the booth's button navigation inside the main window.
 * TelaFinalAsync shows the sheet preview and attaches local handlers for printing copies, the
 * enlarged QR, redo and finish. It then polls every 200 ms until a result is set or the countdown
 * expires, and switches to the offline layout through MostrarSemInternet and PrepararWifi when the
 * cloud watcher reports being out. MontarStatusCabine gathers the booth state for the heartbeat
 * service that IniciarSinalVida starts. BotoesDaTela lists the enabled buttons of the topmost
 * visible screen in reading order, and the arrow, Tab, number, wheel and right-click handlers move
 * or press the glowing ring that MarcarBotao draws over them.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cabine.App.Camera;
using Cabine.App.Compartilhar;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.App.Licencas;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;

namespace Cabine.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Tela do final da sessão.
    /// O método só termina quando a tela sai, pelo botão de concluir ou pela contagem decrescente.
    /// </summary>
    private async Task<bool> TelaFinalAsync(Evento evento, ArteEvento arte, byte[] folha, byte[] previa, string sessao, string codigo, BitmapSource? qr, int copiasSessao, int emailsPedidos, Func<byte[], byte[], Task<(byte[] Folha, byte[] Previa)?>>? enfeitar, CancellationToken cancelamento)
    {
        ConfigEvento config = evento.Config;
        // The emoji button appears only when a decoration callback was passed.
        BtnEmojis.Visibility = enfeitar != null ? Visibility.Visible : Visibility.Collapsed;
        BtnEmail.Visibility = PodeMandarEmail(config, emailsPedidos) ? Visibility.Visible : Visibility.Collapsed;
        // O botão de imprimir começa cada tela final como o evento pede, ativo e com o texto dele.
        BtnImprimir.Visibility = config.BotaoImprimirLigado ? Visibility.Visible : Visibility.Collapsed;
        BtnImprimir.IsEnabled = true;
        BtnImprimir.ClearValue(StyleProperty);
        BtnImprimir.Content = config.Textos.Imprimir;
        CopiasImpressas = 0;
        OrganizarTelaFinal();
        // The screen shows the preview bytes, while the full folha bytes are what go to
        // ImpressaoAgendada.
        ImgFolha.Source = Decodificador.Abrir(previa);
        ImgQr.Source = qr;
        PainelCopias.Visibility = Visibility.Collapsed;
        PainelQrGrande.Visibility = Visibility.Collapsed;
        MolduraFolha.Visibility = Visibility.Visible;
        BtnQrCode.Visibility = qr != null ? Visibility.Visible : Visibility.Collapsed;
        TxtStatusImpressao.Visibility = Visibility.Collapsed;
        PrepararWifi();
        // The current QR caption is saved so MostrarSemInternet can restore it when the offline
        // layout is switched off, both inside the loop and in finally.
        string textoQrNormal = TxtLeiaQr.Text;
        bool semInternet = false, refazer = false;
        // RunContinuationsAsynchronously keeps the awaiting loop from resuming inline inside the
        // click that sets the result. The result is true for redo and false for finish. Voltar
        // also completes it with true through _fimTelaFinal.
        TaskCompletionSource<bool> fim = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _fimTelaFinal = fim;
        // A SegundosTelaFinal of zero or less hides the countdown, but the screen still closes
        // after 10 minutes.
        TimeSpan duracao = config.SegundosTelaFinal > 0 ? TimeSpan.FromSeconds(config.SegundosTelaFinal) : TimeSpan.FromMinutes(10);
        Stopwatch relogio = Stopwatch.StartNew();
        // This optional deadline, measured on relogio, makes the loop close the large QR panel.
        // AbrirQr clears it.
        TimeSpan? qrSomeEm = null;
        TimeSpan fimEm = relogio.Elapsed + duracao;

        void AtualizarRotulos()
        {
            // The remaining seconds are clamped to the range 0 to SegundosTelaFinal. For example,
            // with 30 s configured and 12.7 s elapsed, (int) gives 12 and the label reads
            // "Concluir (18s)".
            BtnConcluir.Content = config.SegundosTelaFinal > 0 ? "Concluir (" + Math.Clamp(config.SegundosTelaFinal - (int)relogio.Elapsed.TotalSeconds, 0, config.SegundosTelaFinal) + "s)" : "Concluir";
        }
        AtualizarRotulos();

        void AtualizarTela()
        {
            AtualizarRotulos();
            // The layout is redrawn only when the watcher's out flag changes, so the offline QR is
            // not rebuilt on every tick.
            bool fora = _contexto.VigiaNuvem.Fora;
            if (fora != semInternet)
            {
                semInternet = fora;
                MostrarSemInternet(fora, config, codigo, textoQrNormal);
                BtnEmail.Content = fora ? TextoBotaoFinal(config.Textos.ReceberDepoisEmail) : config.Textos.EmailBotao;
            }
        }

        // The print status text is shown only when the session includes copies.
        if (copiasSessao > 0)
        {
            TxtStatusImpressao.Text = TextoImpressao(config, arte);
            TxtStatusImpressao.Visibility = Visibility.Visible;
        }
        int copiasEscolhidas = 1;
        void Imprimir(object? s, RoutedEventArgs? e)
        {
            Cabine.Core.Infra.SomAcao.Tocar();
            ImpressaoAgendada(evento, folha, sessao, arte, codigo);
            // CopiasImpressas is a window member rather than a local, so its count is shared with
            // code outside this method. It advances by the chosen count, never past the copies still
            // allowed. Once none is left, the button is disabled and restyled and
            // LiberarFilaImpressao is called. Both texts name the copies of the whole session.
            CopiasImpressas += Math.Min(copiasEscolhidas, copiasDisponiveis());
            PainelCopias.Visibility = Visibility.Collapsed;
            if (copiasDisponiveis() <= 0)
            {
                BtnImprimir.IsEnabled = false;
                BtnImprimir.Content = "VOCÊ JÁ TIROU" + Environment.NewLine + PluralImpressao(copiasSessao + CopiasImpressas, arte);
                BtnImprimir.Style = (Style)FindResource("Botao.Desativado");
                LiberarFilaImpressao(copiasSessao);
            }
            else
            {
                BtnImprimir.Content = "JÁ IMPRIMIU " + (copiasSessao + CopiasImpressas);
            }
            TxtStatusImpressao.Visibility = Visibility.Collapsed;
        }
        int copiasDisponiveis()
        {
            // This gives the copies still allowed: the event's limits with the automatic copies as
            // already printed, less those asked for here. For example, with `MaxCopiasPorSessao` = 3,
            // 1 automatic copy and none asked it returns 2, so Mais stops at copiasEscolhidas = 2.
            return CopiasDisponiveis(evento, copiasSessao) - CopiasImpressas;
        }
        void atualizarNumeroCopias()
        {
            TxtNumeroCopias.Text = copiasEscolhidas.ToString();
            // Minus is disabled at 1 and plus at the remaining count, so the chosen number stays
            // between 1 and copiasDisponiveis.
            BtnMenos.IsEnabled = copiasEscolhidas > 1;
            BtnMais.IsEnabled = copiasEscolhidas < copiasDisponiveis();
        }
        void Menos(object? _, RoutedEventArgs __)
        {
            Cabine.Core.Infra.SomAcao.Tocar();
            if (copiasEscolhidas > 1) { copiasEscolhidas--; }
            atualizarNumeroCopias();
        }
        void Mais(object? _, RoutedEventArgs __)
        {
            Cabine.Core.Infra.SomAcao.Tocar();
            if (copiasEscolhidas < copiasDisponiveis()) { copiasEscolhidas++; }
            atualizarNumeroCopias();
        }
        void ConfirmarCopias(object? s, RoutedEventArgs? e)
        {
            // Confirming prints through the same path as the print button, with the currently
            // chosen count.
            Imprimir(s, e);
        }
        void AbrirCopias(object? s, RoutedEventArgs? e)
        {
            // With more than one copy still allowed, the guest picks how many on the copies panel;
            // otherwise the print button asks at once for what is left (one copy, or none).
            if (copiasDisponiveis() <= 1) { Imprimir(s, e); return; }
            Cabine.Core.Infra.SomAcao.Tocar();
            copiasEscolhidas = 1;
            atualizarNumeroCopias();
            PainelCopias.Visibility = Visibility.Visible;
        }
        void FecharCopias(object? _, RoutedEventArgs __)
        {
            Cabine.Core.Infra.SomAcao.Tocar();
            PainelCopias.Visibility = Visibility.Collapsed;
        }
        void AbrirQr(object? _, RoutedEventArgs __)
        {
            Cabine.Core.Infra.SomAcao.Tocar();
            PainelQrGrande.Visibility = Visibility.Visible;
            qrSomeEm = null;
        }
        void FecharQr(object? _, RoutedEventArgs __)
        {
            Cabine.Core.Infra.SomAcao.Tocar();
            PainelQrGrande.Visibility = Visibility.Collapsed;
        }
        void TocarQr(object _, MouseButtonEventArgs __)
        {
            // Tapping anywhere on the enlarged QR panel closes it, as its close button does. The
            // null arguments are not read by FecharQr.
            FecharQr(null, null!);
        }
        void PedirRefazer(object? _, RoutedEventArgs __)
        {
            Cabine.Core.Infra.SomAcao.Tocar();
            refazer = true;
            // TrySetResult lets only the first of redo, finish or Voltar decide the outcome, and
            // later clicks do nothing instead of throwing.
            fim.TrySetResult(true);
        }
        void Concluir(object? _, RoutedEventArgs __)
        {
            // Finishing completes with false, so the method returns "no redo".
            fim.TrySetResult(false);
        }
        bool enfeitando = false;
        void AbrirEmojis(object? _, RoutedEventArgs __)
        {
            // The enfeitando and digitandoEmail flags block a second start while one run is going.
            // The loop condition also reads them, and either one being true keeps the screen open
            // past the countdown.
            if (enfeitando || enfeitar == null)
            {
                return;
            }
            _ = EnfeitarAsync();
        }
        bool digitandoEmail = false;
        void AbrirEmail(object? _, RoutedEventArgs __)
        {
            if (digitandoEmail || sessao == null)
            {
                return;
            }
            _ = EnviarEmailAsync();
        }
        // Enfeite: com emojis, a folha e a digital da sessão passam a ser as enfeitadas, na tela,
        // nos arquivos e na impressão.
        async Task EnfeitarAsync()
        {
            enfeitando = true;
            try
            {
                if (await enfeitar!(folha, previa) is { } enfeitada)
                {
                    folha = enfeitada.Folha;
                    previa = enfeitada.Previa;
                    ImgFolha.Source = Decodificador.Abrir(previa);
                    await GravarArquivoAsync(System.IO.Path.Combine(_contexto.Repositorio.PastaImpressoes(evento), NomesArquivo.Impressao(sessao)), folha);
                    await GravarArquivoAsync(System.IO.Path.Combine(_contexto.Repositorio.PastaDigital(evento), NomesArquivo.Impressao(sessao)), previa);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Aviso("Falha ao enfeitar a foto; a tela final segue com a folha como estava.", ex); }
            finally
            {
                enfeitando = false;
                relogio.Restart(); fimEm = duracao; // de volta à tela final, a contagem recomeça
                if (!fim.Task.IsCompleted && !cancelamento.IsCancellationRequested) MostrarSomente(PainelFinal);
            }
        }
        // E-mail: um endereço válido entra na fila de envios da sessão, e o convidado vê a
        // confirmação antes de voltar à tela final.
        async Task EnviarEmailAsync()
        {
            digitandoEmail = true;
            try
            {
                if (await PedirEmailAsync(config, cancelamento) is { } email)
                {
                    if (PedirFotoPorEmail(evento, sessao, codigo, email, "tela final")) emailsPedidos++;
                    await MensagemAsync(semInternet
                        ? Texto(config.Textos.ReceberDepoisPronto, nameof(TextosEvento.ReceberDepoisPronto))
                        : Texto(config.Textos.EmailPronto, nameof(TextosEvento.EmailPronto)), 3, cancelamento);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Log.Aviso("Falha na tela do e-mail; a tela final segue.", ex); }
            finally
            {
                digitandoEmail = false;
                relogio.Restart(); fimEm = duracao;
                BtnEmail.Visibility = PodeMandarEmail(config, emailsPedidos) ? Visibility.Visible : Visibility.Collapsed;
                OrganizarTelaFinal();
                if (!fim.Task.IsCompleted && !cancelamento.IsCancellationRequested) MostrarSomente(PainelFinal);
            }
        }
        // The handlers are local functions attached for this screen only. finally detaches the
        // same delegates, so a later call to TelaFinalAsync does not stack duplicate handlers.
        BtnImprimir.Click += AbrirCopias;
        BtnMenos.Click += Menos;
        BtnMais.Click += Mais;
        BtnConfirmarCopias.Click += ConfirmarCopias;
        BtnFecharCopias.Click += FecharCopias;
        BtnQrCode.Click += AbrirQr;
        BtnFecharQr.Click += FecharQr;
        PainelQrGrande.MouseLeftButtonUp += TocarQr;
        BtnRefazer.Click += PedirRefazer;
        BtnConcluir.Click += Concluir;
        BtnEmojis.Click += AbrirEmojis;
        BtnEmail.Click += AbrirEmail;
        try
        {
            PrepararPrevias();
            AtualizarTela();
            OrganizarTelaFinal();
            MostrarSomente(PainelFinal);
            AbrirVidros();
            // The loop runs until a result is set or the deadline passes.
            while (!fim.Task.IsCompleted && (enfeitando | digitandoEmail || relogio.Elapsed < fimEm))
            {
                // WhenAny para de esperar quando qualquer um acaba.
                await Task.WhenAny(fim.Task, Task.Delay(200, cancelamento));
                // On cancellation, Task.Delay completes cancelled and WhenAny returns anyway. This
                // line turns that into an OperationCanceledException, and finally still restores
                // the screen.
                cancelamento.ThrowIfCancellationRequested();
                if (qrSomeEm is { } some && relogio.Elapsed >= some)
                {
                    FecharQr(null, null!);
                }
                // While decorating or typing an email, the countdown label and the offline layout
                // are left as they are.
                if (!enfeitando && !digitandoEmail)
                {
                    // A failure here is only logged, and the loop keeps the screen as it is.
                    try { AtualizarTela(); }
                    catch (Exception ex) { Log.Aviso("Falha ao trocar a tela final para o modo sem internet; segue como está.", ex); }
                }
            }
            refazer = fim.Task.IsCompletedSuccessfully ? fim.Task.Result : refazer;
            Log.Info($"Sessão {sessao} {(refazer ? "vai ser refeita" : "concluída")}: {copiasSessao} cópia(s) impressa(s), {emailsPedidos} e-mail(s) pedido(s).");
            // The method returns true when the guest asked to redo the session, otherwise false.
            return refazer;
        }
        finally
        {
            BtnImprimir.Click -= AbrirCopias;
            BtnMenos.Click -= Menos;
            BtnMais.Click -= Mais;
            BtnConfirmarCopias.Click -= ConfirmarCopias;
            BtnFecharCopias.Click -= FecharCopias;
            BtnQrCode.Click -= AbrirQr;
            BtnFecharQr.Click -= FecharQr;
            PainelQrGrande.MouseLeftButtonUp -= TocarQr;
            BtnRefazer.Click -= PedirRefazer;
            BtnConcluir.Click -= Concluir;
            BtnEmojis.Click -= AbrirEmojis;
            BtnEmail.Click -= AbrirEmail;
            // Clearing this stops Voltar from completing a screen that has already closed.
            _fimTelaFinal = null;
            PainelCopias.Visibility = Visibility.Collapsed;
            PainelQrGrande.Visibility = Visibility.Collapsed;
            ImgFolha.Source = null;
            // If the offline layout was on, it is switched back so the next session starts from
            // the normal screen.
            if (semInternet)
            {
                MostrarSemInternet(false, config, null, textoQrNormal);
            }
            BtnEmail.Content = config.Textos.EmailBotao;
        }
    }

    private static TextBlock TextoBotaoFinal(string texto)
    {
        // Empty or whitespace text falls back to the default ReceberDepoisEmail text. MaxWidth 180
        // forces long text to wrap inside the button.
        return new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(texto) ? TextosEvento.Padrao(nameof(TextosEvento.ReceberDepoisEmail)) : texto,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = 180
        };
    }

    /// <summary>
    /// O que a tela final mostra quando o pessoal não tem como baixar a foto:
    /// o Wi-Fi e o QR da foto no computador. Com false, a tela final volta a ser a normal.
    /// </summary>
    private void MostrarSemInternet(bool ligar, ConfigEvento config, string? codigo, string? textoQrNormal)
    {
        TextosEvento textos = config.Textos;
        BitmapSource? qrServidor = null;
        // The local server QR is built only when switching on, with a code, and when a photo
        // server exists and returns an address.
        if (ligar && codigo != null && _contexto.ServidorFotos?.Endereco(codigo) is { } endereco)
        {
            qrServidor = Decodificador.Abrir(GeradorQr.Png(endereco));
            Log.Info("QR local da contingência: " + endereco);
        }
        // PrepararWifi first sets the Wi-Fi step from the settings, in both directions.
        PrepararWifi();
        if (!ligar)
        {
            // Da falha puxada de volta: a tela final volta a ser a normal
            BlocoSemInternet.Visibility = Visibility.Collapsed;
            BlocoQrLocal.Visibility = Visibility.Collapsed;
            ImgQrLocal.Source = null;
            TxtPassoFoto.Text = "2. Escaneie para receber a foto";
            // When switching off, textoQrNormal is the caption saved by TelaFinalAsync.
            TxtLeiaQr.Text = textoQrNormal!;
            return;
        }
        string txtFoto = Texto(textos.ReceberDepoisQr, nameof(textos.ReceberDepoisQr));
        string txtSem = Texto(textos.SemInternet, nameof(textos.SemInternet));
        // Without a local QR the Wi-Fi step is hidden even when configured, and temWifi below
        // reads that result.
        if (qrServidor == null)
        {
            BlocoWifi.Visibility = Visibility.Collapsed;
        }
        bool temWifi = BlocoWifi.Visibility == Visibility.Visible;
        ImgQrLocal.Source = qrServidor;
        BlocoQrLocal.Visibility = qrServidor != null ? Visibility.Visible : Visibility.Collapsed;
        // "2. " is prefixed only when the Wi-Fi step "1." is showing.
        TxtPassoLocal.Text = (temWifi ? "2. " : "") + Texto(textos.BaixarAgora, nameof(textos.BaixarAgora));
        TxtPassoFoto.Text = txtFoto;
        TxtPassoFoto.Visibility = Visibility.Visible;
        // With a local QR, the headline and caption use the no-internet text. Without it, both
        // fall back to the receive-later text.
        TxtSemInternet.Text = qrServidor != null ? txtSem : txtFoto;
        TxtLeiaQr.Text = qrServidor != null ? txtSem : txtFoto;
        BlocoSemInternet.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// O que a tela final manda conectar para escanear o QR e receber a foto
    /// pelo tablet/celular: se a rede estiver definida nas configurações, o
    /// passo do Wi-Fi aparece na frente.
    /// </summary>
    private void PrepararWifi()
    {
        string? wifi = Config.WifiNome?.Trim();
        // Trimming first makes a whitespace-only network name count as no Wi-Fi.
        bool temWifi = !string.IsNullOrEmpty(wifi);
        if (temWifi)
        {
            // A null password becomes empty, and an empty password leaves "(senha ...)" out of the
            // instruction.
            string senha = Config.WifiSenha ?? "";
            string conteudo = Contingencia.ConteudoQrWifi(wifi!, senha);
            ImgQrWifi.Source = Decodificador.Abrir(GeradorQr.Png(conteudo));
            TxtWifi.Text = "1. Conecte-se ao Wi-Fi \"" + wifi + "\"" + (senha == "" ? "" : " (senha " + senha + ")");
        }
        BlocoWifi.Visibility = temWifi ? Visibility.Visible : Visibility.Collapsed;
        // The photo step text is shown only together with the Wi-Fi step, since it is numbered
        // after it.
        TxtPassoFoto.Visibility = temWifi ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Tela cheia de avisos genéricos.
    /// </summary>
    private async Task MensagemAsync(string texto, int segundos, CancellationToken cancelamento)
    {
        TxtMensagem.Text = texto;
        CamadaLiveView.Visibility = Visibility.Collapsed;
        MostrarSomente(PainelMensagem);
        // Cancellation is swallowed, so the caller simply returns early. The message panel stays
        // up until another screen replaces it.
        try { await Task.Delay(TimeSpan.FromSeconds(segundos), cancelamento); } catch (OperationCanceledException) { }
    }


    private void IniciarSinalVida()
    {
        try
        {
            // The service gets two callbacks: one reads the current Config each time, and the
            // other builds the status through Dispatcher.InvokeAsync because MontarStatusCabine
            // runs on the UI thread.
            _sinalVida = new ServicoSinalVida(
                () => Config,
                () => Dispatcher.InvokeAsync(MontarStatusCabine).Task);
            // O que mudou na internet ou na impressora não espera o próximo sinal.
            _contexto.VigiaNuvem.Mudou += _ => _sinalVida?.Acordar();
            _contexto.Impressao.StatusMudou += _ => _sinalVida?.Acordar();
            _sinalVida.Iniciar();
        }
        catch (Exception ex)
        {
            // The ?. in the handlers tolerates _sinalVida staying null when construction fails.
            Log.Aviso("Sinal de vida não iniciou (a cabine segue normal).", ex);
        }
    }

    private void PararSinalVida()
    {
        try
        {
            ServicoSinalVida? s = _sinalVida;
            if (s != null)
            {
                // The service is disposed first, then one shutdown notice is sent with a status
                // built on the calling thread.
                s.Dispose();
                s.AvisarEncerramento(MontarStatusCabine(), TimeSpan.FromSeconds(3));
            }
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha ao parar o sinal de vida.", ex);
        }
    }

    /// <summary>
    /// Do estado da <see cref="ICamera"/> para o texto do painel.
    /// </summary>
    internal static string EstadoCameraPainel(ICamera camera)
    {
        // The warning flag is raised for the simulated camera or for any camera warning text.
        return PainelDono.EstadoCamera(camera.Estado == EstadoCamera.Pronta, camera.Estado == EstadoCamera.Erro, camera is CameraSimulada || !string.IsNullOrWhiteSpace(camera.Aviso));
    }


    /// <summary>
    /// O que a cabine está fazendo neste instante, no formato do sinal de vida.
    /// Roda na thread da tela.
    /// </summary>
    internal StatusCabine? MontarStatusCabine()
    {
        // Any exception while collecting returns null instead, so the heartbeat callback does not
        // throw.
        try
        {
            Evento? ultimoEvento = Evento;
            ConfigEvento? config = ultimoEvento?.Config;
            bool imprime = config?.UsaImpressao ?? false;
            StatusImpressora impressao = _contexto.Impressao.UltimoStatus;
            EstadoEvento estado = _contexto.Estado;
            ServicoNuvem nuvem = _contexto.Nuvem;
            ICamera camera = Camera;
            VigiaNuvem vigia = _contexto.VigiaNuvem;

            // ConferirDisco is called before _discoLivre and _falhaGravacao are read below.
            ConferirDisco(ultimoEvento, false);
            string versao = ServicoAtualizacao.VersaoAtual.ToString(3);
            string maquina = Environment.MachineName;
            // With no event, the cloud id is an empty string rather than null.
            string? eventoNuvem = ultimoEvento == null ? "" : nuvem.IdEventoNuvem(ultimoEvento);
            string? nomeEvento = ultimoEvento?.Nome;
            string? entrega = config == null ? null : TiposEntrega.Codigo(config.TipoEntrega);
            string estadoCamera = EstadoCameraPainel(camera);
            string? avisoCamera = camera.Aviso ?? camera.Nome;
            string estadoImpressora = PainelDono.EstadoImpressora(imprime, impressao.Ok, impressao.TrabalhosNaFila);
            // When the model is non-empty, the text reads "Model: message". A null or empty model
            // gives just the message. The value is null when the event does not print.
            string? modeloImpressora = imprime ? ((impressao.Modelo?.Length > 0) ? impressao.Modelo + ": " + impressao.Mensagem : impressao.Mensagem) : null;
            string estadoPapel = PainelDono.EstadoPapel(imprime, impressao.SemPapel, imprime ? PapelRestante : null, Config.Papel.AvisarQuandoRestar);
            // A negative paper count is reported as 0, for example -3 becomes 0. The value is null
            // when the event does not print.
            int? papelRestantes = imprime ? Math.Max(0, PapelRestante) : null;
            // A simulated outage is not reported to the panel as being offline.
            string estadoInternet = PainelDono.EstadoInternet(vigia.Fora && !vigia.SimulandoQueda, vigia.UltimoTempo);
            int fila = nuvem.Pendentes;
            DateTime? pendenteMaisAntiga = nuvem.PendenteMaisAntigaUtc;
            int emails = nuvem.EmailsNaFila;
            // With no event loaded, all session counters are sent as zero.
            int totalSessoes = ultimoEvento == null ? 0 : estado.TotalSessoes;
            int fotos = ultimoEvento == null ? 0 : estado.TotalFotos;
            int impressoes = ultimoEvento == null ? 0 : estado.TotalImpressoes;
            int falhas = ultimoEvento == null ? 0 : estado.FalhasImpressao;
            string estadoDisco = PainelDono.EstadoDisco(_discoLivre, _falhaGravacao != null);
            // This converts bytes to MiB, for example 5368709120 / 1048576 = 5120.
            long? discoLivreMb = _discoLivre.HasValue ? _discoLivre.Value / 1048576L : null;
            return new StatusCabine(versao, maquina, eventoNuvem, nomeEvento, entrega, estadoCamera, avisoCamera, estadoImpressora, modeloImpressora, estadoPapel, papelRestantes, estadoInternet, fila, pendenteMaisAntiga, emails, totalSessoes, fotos, impressoes, falhas, estadoDisco, discoLivreMb, false);
        }
        catch (Exception ex)
        {
            Log.Aviso("Sinal de vida: não deu para montar o status.", ex);
            return null;
        }
    }


    // As telas que têm ação para o botão verde
    private FrameworkElement? TelaComBotoes()
    {
        // The array order is the priority: the first visible panel wins, so overlays such as the
        // large QR and copies panels come before PainelFinal.
        return new FrameworkElement[] { PainelQrGrande, PainelCopias, PainelSemPapel, PainelEnfeitar, PainelFinal, PainelRevisao, PainelEscolha, PainelTermo, PainelCadastro, PainelCaptura }.FirstOrDefault(t => t.IsVisible);
    }


    /// <summary>
    /// Os botões ativos da tela, na ordem em que o olho os lê (de cima para baixo).
    /// </summary>
    private List<Button> BotoesDaTela()
    {
        FrameworkElement? tela = TelaComBotoes();
        List<Button> lista = new();
        if (tela == null)
        {
            return lista;
        }
        void Coletar(DependencyObject o)
        {
            // Visibility checks the button itself, while IsVisible is also false when an ancestor
            // is hidden. Recursion stops at a button, so elements inside a button are not
            // collected.
            if (o is Button b && b.IsEnabled && b.Visibility == Visibility.Visible && b.IsVisible)
            {
                lista.Add(b);
                return;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
            {
                Coletar(VisualTreeHelper.GetChild(o, i));
            }
        }
        Coletar(tela);
        // Buttons are grouped into rows whose height is max(20, 4% of the window height). For a
        // 1080 px window the row is 43.2 px, so centers at Y 480 and 510 both floor to row 11 and
        // are ordered left to right, while Y 530 falls in row 12.
        double linha = Math.Max(20, ActualHeight * 0.04);
        return lista.OrderBy(b => Math.Floor(b.TranslatePoint(new Point(b.ActualWidth / 2, b.ActualHeight / 2), this).Y / linha)).ThenBy(b => b.TranslatePoint(new Point(b.ActualWidth / 2, b.ActualHeight / 2), this).X).ToList();
    }


    private Point Centro(FrameworkElement e)
    {
        // This is the element's center in window coordinates, the same point BotoesDaTela sorts
        // by.
        return e.TranslatePoint(new Point(e.ActualWidth / 2, e.ActualHeight / 2), this);
    }


    /// <summary>
    /// Marca o controle verde no botão, contornando-o com um anel aceso (no estilo do operador).
    /// </summary>
    private void MarcarBotao(Button? botao)
    {
        // _botaoFoco is also set to null, so BotaoMarcadoValido then sees no mark.
        _botaoFoco = botao;
        // The ring and its layer are created lazily on the first non-null mark. An earlier null
        // mark just returns.
        if (_anelFoco == null)
        {
            if (botao == null)
            {
                return;
            }
            // If the "Destaque" resource is missing or is not a brush, a fixed color is used.
            Brush destaque = TryFindResource("Destaque") as Brush ?? new SolidColorBrush(Color.FromRgb(41, 178, 160));
            _anelFoco = new Border { BorderBrush = destaque, BorderThickness = new Thickness(5), IsHitTestVisible = false, Effect = new DropShadowEffect { Color = (destaque as SolidColorBrush)?.Color ?? Colors.Turquoise, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.9 } };
            // Hit testing is off so clicks pass through the ring to the buttons below. ZIndex and
            // the full row and column span place the layer over all of Raiz.
            _camadaFoco = new Canvas { IsHitTestVisible = false };
            Panel.SetZIndex(_camadaFoco, 1000);
            _camadaFoco.Children.Add(_anelFoco);
            Raiz.Children.Add(_camadaFoco);
            Grid.SetColumnSpan(_camadaFoco, Math.Max(1, Raiz.ColumnDefinitions.Count));
            Grid.SetRowSpan(_camadaFoco, Math.Max(1, Raiz.RowDefinitions.Count));
        }
        if (botao == null)
        {
            _anelFoco.Visibility = Visibility.Collapsed;
            return;
        }
        // The button bounds are converted to layer coordinates and grown 10 px on each side, so a
        // 200x80 button gets a 220x100 ring.
        Rect local = botao.TransformToVisual(_camadaFoco).TransformBounds(new Rect(botao.RenderSize));
        local.Inflate(10, 10);
        // The radius is half the smaller side, or 24 when that half exceeds 70. For example,
        // 220x100 gives 50, and 400x200 gives 24.
        double raio = Math.Min(local.Width, local.Height) / 2 > 70 ? 24 : Math.Min(local.Width, local.Height) / 2;
        _anelFoco.CornerRadius = new CornerRadius(raio);
        _anelFoco.Width = local.Width;
        _anelFoco.Height = local.Height;
        Canvas.SetLeft(_anelFoco, local.X);
        Canvas.SetTop(_anelFoco, local.Y);
        _anelFoco.Visibility = Visibility.Visible;
        // O anel se apaga sozinho quando o botão marcado sai da tela.
        _vigiaFoco ??= new DispatcherTimer(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background,
            delegate
            {
                // The single 250 ms timer, restarted on each mark, clears the ring once the button
                // is hidden or no longer among the screen's active buttons.
                if (_botaoFoco == null || !_botaoFoco.IsVisible || !BotoesDaTela().Contains(_botaoFoco)) { _vigiaFoco!.Stop(); MarcarBotao(null); }
            }, Dispatcher);
        _vigiaFoco.Start();
    }


    private Button? BotaoMarcadoValido(List<Button> botoes)
    {
        // A mark left on a button that is not on the current screen counts as no mark.
        return _botaoFoco != null && botoes.Contains(_botaoFoco) ? _botaoFoco : null;
    }


    /// <summary>
    /// Seta: vai para o botão mais próximo na direção pressionada (ou, se não houver
    /// botão naquela direção, para o próximo da ordem de leitura).
    /// </summary>
    private bool MoverFoco(int dx, int dy)
    {
        List<Button> botoes = BotoesDaTela();
        if (botoes.Count == 0)
        {
            // This returns false when the screen has no active buttons.
            return false;
        }
        Button? atual = BotaoMarcadoValido(botoes);
        if (atual == null)
        {
            // With no valid mark, the first press only marks the first button in reading order.
            MarcarBotao(botoes[0]);
            return true;
        }
        Point centro = Centro(atual);
        Button? melhor = null;
        double custoMelhor = double.MaxValue;
        foreach (Button b in botoes.Where(b => b != atual))
        {
            Point outro = Centro(b);
            // avanco is the distance along the pressed direction, and candidates must lie more
            // than 1 px ahead.
            double avanco = (outro.X - centro.X) * dx + (outro.Y - centro.Y) * dy;
            if (avanco <= 1)
            {
                continue;
            }
            // traves is the sideways offset. Weighting it double favors buttons in line: moving
            // right from (100,100), a button at (300,110) costs 200+20=220 and beats one at
            // (150,200), which costs 50+200=250.
            double traves = Math.Abs((outro.X - centro.X) * dy - (outro.Y - centro.Y) * dx);
            double custo = avanco + traves * 2;
            if (custo < custoMelhor)
            {
                custoMelhor = custo;
                melhor = b;
            }
        }
        // When nothing lies ahead, right and down take the next button in reading order and left
        // and up take the previous one, wrapping around. For example, with 4 buttons at index 0,
        // left gives (0+3)%4 = 3.
        melhor ??= botoes[(botoes.IndexOf(atual) + (dx + dy > 0 ? 1 : botoes.Count - 1)) % botoes.Count];
        MarcarBotao(melhor);
        return true;
    }


    /// <summary>
    /// Tab: percorre os botões em ordem de leitura (shift volta).
    /// </summary>
    private bool PassarFoco(bool proximo)
    {
        List<Button> botoes = BotoesDaTela();
        if (botoes.Count == 0)
        {
            return false;
        }
        Button? atual = BotaoMarcadoValido(botoes);
        // With no mark, forward starts at the first button and backward at the last. Otherwise the
        // index wraps, so forward from index 2 of 3 goes to 0.
        int i = atual == null ? (proximo ? 0 : botoes.Count - 1) : (botoes.IndexOf(atual) + (proximo ? 1 : botoes.Count - 1)) % botoes.Count;
        MarcarBotao(botoes[i]);
        return true;
    }


    private static void Apertar(Button botao)
    {
        // This raises ClickEvent on the button itself, so the same handlers run as for a real
        // click.
        botao.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, botao));
    }


    private bool AtivarFoco()
    {
        // The ring is cleared whether or not there is a valid mark, before any click runs.
        Button? botao = BotaoMarcadoValido(BotoesDaTela());
        if (botao == null)
        {
            MarcarBotao(null);
            return false;
        }
        MarcarBotao(null);
        Apertar(botao);
        return true;
    }


    private bool TeclaNumero(Key tecla)
    {
        // Keys 1–9 on the main row or the numpad map to a position in reading order, for example
        // NumPad3 presses the third button. Other keys give 0.
        int n = tecla >= Key.D1 && tecla <= Key.D9 ? tecla - Key.D1 + 1 : tecla >= Key.NumPad1 && tecla <= Key.NumPad9 ? tecla - Key.NumPad1 + 1 : 0;
        if (n == 0)
        {
            return false;
        }
        List<Button> botoes = BotoesDaTela();
        // A number larger than the button count is ignored and returns false.
        if (n > botoes.Count)
        {
            return false;
        }
        MarcarBotao(null);
        Apertar(botoes[n - 1]);
        return true;
    }


    /// <summary>
    /// Botão de voltar/cancelar da tela que estiver aberta.
    /// </summary>
    private void Voltar()
    {
        // Open overlays are closed first, before the screen underneath is considered.
        MarcarBotao(null);
        if (PainelQrGrande.IsVisible)
        {
            Apertar(BtnFecharQr);
            return;
        }
        if (PainelCopias.IsVisible)
        {
            Apertar(BtnFecharCopias);
            return;
        }
        FrameworkElement? tela = TelaComBotoes();
        if (tela == PainelFinal)
        {
            // Back on the final screen completes it with true, the same outcome as redo.
            _fimTelaFinal?.TrySetResult(true);
            return;
        }
        // && binds tighter than ||, so this matches capture with a visible cancel button, choice
        // with a visible cancel button, or the terms screen. The choice screen presses its own
        // cancel button, and the others call CancelarSessao.
        if (tela == PainelCaptura && BtnCancelarCaptura.IsVisible || tela == PainelEscolha && BtnCancelarEscolha.IsVisible || tela == PainelTermo)
        {
            if (tela == PainelEscolha)
            {
                Apertar(BtnCancelarEscolha);
            }
            else
            {
                CancelarSessao();
            }
        }
    }

    /// <summary>
    /// Só para cabine com a opção ligada, e só enquanto sessão em andamento: fora disso as teclas
    /// seguem para as janelas normais.
    /// </summary>
    private bool TeclaDeNavegacao(KeyEventArgs e)
    {
        // Outside a session, or with the option off, this returns false and handles nothing.
        if (!_sessaoEmAndamento || !_contexto.Config.SetasEscolhemBotao)
        {
            return false;
        }
        // Shift reverses Tab only. The default branch tries the number keys, and any other key
        // returns false.
        bool volta = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        return e.Key switch
        {
            // As setas vão por proximidade na tela; Tab passa na ordem de leitura.
            Key.Left => MoverFoco(-1, 0),
            Key.Right => MoverFoco(1, 0),
            Key.Up => MoverFoco(0, -1),
            Key.Down => MoverFoco(0, 1),
            Key.Tab => PassarFoco(!volta),
            _ => TeclaNumero(e.Key)
        };
    }

    /// <summary>
    /// Mouse em cabine: qualquer toque apaga o anel (volta a valer o controle); botão direito = voltar;
    /// roda = trocar de botão. Canetão e dedo no touch (StylusDevice) não mexem no anel nem no botão direito.
    /// </summary>
    private void LigarMouseControle()
    {
        PreviewMouseDown += (_, e) =>
        {
            // The Preview event tunnels, so this runs before the clicked button handles the press.
            // Only a non-stylus left press clears the ring.
            if (e.ChangedButton == MouseButton.Left && e.StylusDevice == null)
            {
                MarcarBotao(null);
            }
        };
        MouseRightButtonUp += (_, e) =>
        {
            if (e.StylusDevice != null)
            {
                return;
            }
            // The choice screen without an active preview also accepts right-click back outside a
            // session.
            bool semPrevia = PainelEscolha.IsVisible && !_previaAtiva;
            if ((_sessaoEmAndamento || semPrevia) && !_operadorAberto && !GaleriaAberta && TelaComBotoes() != PainelCadastro)
            {
                // The right-click is consumed only when it is turned into Voltar. It is blocked
                // while the operator window or gallery is open, or on the registration screen.
                e.Handled = true;
                Voltar();
            }
        };
        MouseWheel += (_, e) =>
        {
            if (!e.Handled && _sessaoEmAndamento && !_operadorAberto && _contexto.Config.SetasEscolhemBotao)
            {
                // Wheel down (negative Delta) moves forward and wheel up moves back. The event is
                // marked handled only when there were buttons to move between.
                e.Handled = PassarFoco(e.Delta < 0);
            }
        };
    }

}
