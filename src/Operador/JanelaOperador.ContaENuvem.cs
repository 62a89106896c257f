/*
 * Handles part of the operator window: the account's devices with a release button each, the
 * license and trial status, the cloud upload and e-mail queue status with the gallery link, the
 * digits-only PIN and lock password, and the three ways of closing. Device data flows
 * CarregarAparelhosAsync → PreencherAparelhos → LiberarOutroAparelho, which either reruns the
 * pending login through _entrarDeNovo (limit panel) or redraws ListaAparelhosConta from the list
 * the release call returns. AtualizarNuvem refreshes the e-mail line first and ends with
 * AtivarBotoesGaleria, which reads the gallery text it has just written. FecharPrograma,
 * BloquearCabine and SalvarEFechar all call SalvarTudo and set _jaSalvou before Close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Cabine.App.Compartilhar;
using Cabine.App.Impressao;
using Cabine.App.Licencas;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Cabine.Core.Licencas;

namespace Cabine.App.Operador;

/// <summary>Painel do operador.</summary>
public partial class JanelaOperador : Window
{
    /// <summary>Busca os aparelhos da conta e mostra (um botão de liberar por aparelho).</summary>
    private async Task CarregarAparelhosAsync()
    {
        // Disabled while the request runs so a second click cannot start an overlapping fetch; it
        // is re-enabled once the call returns, whether or not it produced a list.
        BtnAtualizarAparelhos.IsEnabled = false;
        // No e-mail or password is passed, so the connected account's session is used; no device
        // is passed either, while LiberarOutroAparelho passes one to release it.
        var (aparelhos, problema) = await _contexto.Licenca.AparelhosDaContaAsync(null, null, null);
        BtnAtualizarAparelhos.IsEnabled = true;
        // A null list means failure; the problem text replaces the cards, in the error colour.
        if (aparelhos is null)
        {
            ListaAparelhosConta.Children.Clear();
            ListaAparelhosConta.Children.Add(new TextBlock { Text = problema, Foreground = TextoErro, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) });
            return;
        }
        // noLimite false: releasing from this list only redraws it and never triggers a new login.
        PreencherAparelhos(ListaAparelhosConta, aparelhos, noLimite: false);
    }

    /// <summary>
    /// Monta, num painel, um cartão por aparelho da conta, com o nome, a data em que foi usado por
    /// último e o botão Liberar (ou o aviso "Este computador", no aparelho aberto).
    /// </summary>
    /// <param name="painel">Painel que recebe os cartões (é esvaziado antes).</param>
    /// <param name="lista">Aparelhos, já em ordem.</param>
    /// <param name="noLimite">Se estiver num painel de limite atingido (aí, ao liberar uma vaga, o
    /// painel refaz a checagem para deixar entrar).</param>
    private void PreencherAparelhos(StackPanel painel, IReadOnlyList<AparelhoConta> lista, bool noLimite)
    {
        // Cleared first so repeated calls replace the cards instead of piling them up.
        painel.Children.Clear();
        foreach (var a in lista)
        {
            var tipo = a.EhIpad ? "iPad ou iPhone" : "Computador (Windows)";
            // The type goes into the detail line only when the device has a name, because an
            // unnamed device already uses the type as its title; an unnamed iPad shows the title
            // "iPad ou iPhone" and only the last-use date below it.
            var detalhe = string.IsNullOrWhiteSpace(a.Nome) ? "" : tipo;
            if (a.UltimoContato is { } ultimo)
            {
                // UltimoContato is converted to local time, giving for example "Usado por último
                // em 05/03/2024 às 21:40", appended after the type with " · ".
                var local = ultimo.ToLocalTime();
                detalhe = (detalhe.Length > 0 ? detalhe + " · " : "") + $"Usado por último em {local:dd/MM/yyyy} às {local:HH:mm}";
            }
            // Centraliza na vertical, para o botão ficar alinhado com os dois lados.
            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(a.Nome) ? tipo : a.Nome,
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
            });
            if (detalhe.Length > 0)
                textos.Children.Add(new TextBlock { Text = detalhe, Opacity = 0.75, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            FrameworkElement direita;
            // The device running this program gets a label instead of a button, so the operator
            // cannot release the machine in use from here.
            if (a.Este)
            {
                direita = new TextBlock
                {
                    Text = "Este computador",
                    Foreground = (Brush)FindResource("TurquesaForte"),
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
            else
            {
                var botao = new Button { Content = "Liberar", Style = (Style)FindResource("BotaoPerigo"), MinWidth = 110, VerticalAlignment = VerticalAlignment.Center };
                // Each handler captures its own device, flag and button (a foreach variable is new
                // on every pass), so a click releases that device and disables only that button.
                botao.Click += async (_, _) => await LiberarOutroAparelho(a, noLimite, botao);
                direita = botao;
            }
            // A star column for the texts and an auto column for the button or label keeps the
            // button at the right edge whatever the name's length.
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(direita, 1);
            direita.Margin = new Thickness(14, 0, 0, 0);
            grade.Children.Add(textos);
            grade.Children.Add(direita);
            painel.Children.Add(new Border
            {
                Child = grade,
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("BordaSuave"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8),
            });
        }
        // The empty-account message appears only outside the limit panel; there an empty list
        // leaves the panel blank.
        if (lista.Count == 0 && !noLimite)
            painel.Children.Add(new TextBlock { Text = "Nenhum aparelho na conta.", Opacity = 0.75, Margin = new Thickness(0, 2, 0, 6) });
    }

    private async Task LiberarOutroAparelho(AparelhoConta a, bool noLimite, Button botao)
    {
        // Same naming rule as the card title, but an unnamed PC is called just "Computador" in the
        // question.
        var nome = string.IsNullOrWhiteSpace(a.Nome) ? (a.EhIpad ? "iPad ou iPhone" : "Computador") : a.Nome;
        if (MessageBox.Show(this, $"Liberar \"{nome}\"? Ele sai da conta e a vaga fica livre para outro aparelho. Se ainda estiver em uso, ele vai pedir o e-mail e a senha de novo.",
                "Aparelhos da conta", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Disabled and relabelled while the request runs, so the same device cannot be released
        // twice.
        botao.IsEnabled = false;
        botao.Content = "Liberando…";
        IReadOnlyList<AparelhoConta>? restantes;
        string? problema;
        // On the limit panel the account is not connected yet, so the e-mail and password typed in
        // the login fields go along with the device; otherwise the stored session is used.
        if (noLimite)
            (restantes, problema) = await _contexto.Licenca.AparelhosDaContaAsync(TxtEmailConta.Text, TxtSenhaConta.Password, a);
        else
            (restantes, problema) = await _contexto.Licenca.AparelhosDaContaAsync(null, null, a);
        // On failure the button is restored so the operator can try again after reading the
        // warning.
        if (restantes is null)
        {
            botao.IsEnabled = true;
            botao.Content = "Liberar";
            MessageBox.Show(this, problema, "Aparelhos da conta", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // No painel de limite, agora pode entrar: refaz a entrada e o painel sai da frente.
        if (noLimite && _entrarDeNovo is not null)
        {
            await _entrarDeNovo();
            return;
        }
        // Redraws from the list returned by the release call, so the freed device disappears
        // without a second fetch.
        PreencherAparelhos(ListaAparelhosConta, restantes, noLimite: false);
        TxtStatusGeral.Text = $"\"{nome}\" foi liberado. A vaga ficou livre para outro aparelho.";
    }

    private void MostrarConta()
    {
        // Connection is judged only by a non-blank LicencaToken in the config.
        var avaliacao = _contexto.Licenca.Avaliacao;
        var conectado = !string.IsNullOrWhiteSpace(Config.LicencaToken);

        // O selo da aba Licença segue o que o painel diz, com a carência incluída.
        // Enquanto a licença ainda não for exigida, fala claro que não atrapalha.
        TxtSituacaoLicenca.Text = ExigenciaLicenca.Exigida(Config) || avaliacao.SemMarcaDagua
            ? avaliacao.Mensagem
            : "Licença ainda não exigida: as fotos saem sem marca d'água. (Passa a valer no lançamento do IxtaLia.)";
        // Green only when photos come out without a watermark; every other situation, including
        // the license not yet being required, uses the attention colour.
        TxtSituacaoLicenca.Foreground = avaliacao.SemMarcaDagua ? TextoOk : TextoAtencao;

        // Teste grátis: mostra os dias que faltam, em turquesa (cor do período de teste na
        // vitrine), virando para as cores de atenção nos últimos dias.
        if (conectado && avaliacao.EhTesteGratis && avaliacao.Dados is { } dadosTeste)
        {
            // Remaining days are counted from the current UTC time; in the last days the text
            // switches to the attention colour.
            var diasTeste = TesteGratis.DiasRestantes(dadosTeste, DateTime.UtcNow);
            TxtTesteGratis.Text = TesteGratis.Texto(diasTeste);
            TxtTesteGratis.Foreground = TesteGratis.NosUltimosDias(diasTeste) ? TextoAtencao : CorTesteGratis;
            BlocoTesteGratis.Visibility = Visibility.Visible;
        }
        else BlocoTesteGratis.Visibility = Visibility.Collapsed;

        // Botão de renovar: só aparece quando a assinatura está VENCIDA (a única
        // situação em que quem pagou precisa clicar em algo). Em carência, a
        // cabine renova sozinha na próxima checagem diária.
        BtnRenovarAssinatura.Visibility = conectado && avaliacao.Situacao == Cabine.Core.Licencas.SituacaoLicenca.Vencida && !avaliacao.EhTesteGratis
            ? Visibility.Visible : Visibility.Collapsed;

        // Blocos: login ou conta conectada.
        BlocoEntrarConta.Visibility = conectado ? Visibility.Collapsed : Visibility.Visible;
        // Exactly one of the two blocks is visible, decided only by the token.
        BlocoContaConectada.Visibility = conectado ? Visibility.Visible : Visibility.Collapsed;
        // Filled in even when disconnected; the block is hidden then.
        TxtContaConectada.Text = $"Conta: {Config.LicencaEmail}";
        // Prefills the login e-mail only when the box is empty, so text the operator is typing is
        // never overwritten.
        if (!conectado && string.IsNullOrEmpty(TxtEmailConta.Text))
            TxtEmailConta.Text = Config.LicencaEmail ?? "";
    }

    /// <summary>Mostra a situação da fila de envio para a nuvem e o link da galeria.</summary>
    private void AtualizarNuvem()
    {
        var nuvem = _contexto.Nuvem;
        // The e-mail line is refreshed first and on both branches, since it carries its own
        // instruction when delivery is off.
        AtualizarFilaEmails();
        if (!nuvem.Ativa)
        {
            // With delivery off, a leftover "Conectado…" or "Fila…" status, or any text while the
            // test button is disabled, is cleared; any other message stays.
            if (!BtnTestarNuvem.IsEnabled || TxtStatusNuvem.Text.StartsWith("Conectado") || TxtStatusNuvem.Text.StartsWith("Fila"))
                TxtStatusNuvem.Text = "";
            TxtLinkGaleria.Text = "Ligue a entrega pela nuvem (logo abaixo) para ter a galeria online.";
            // This text does not start with "http", so AtivarBotoesGaleria disables both gallery
            // buttons.
            AtivarBotoesGaleria();
            return;
        }
        // Pendentes 0 gives "tudo enviado"; otherwise the count of photos waiting; photos from
        // older events are added in parentheses.
        var resumo = nuvem.Pendentes == 0 ? "tudo enviado" : $"{Plural.Fotos(nuvem.Pendentes)} esperando para subir";
        if (nuvem.PendentesAntigos > 0) resumo += $" ({nuvem.PendentesAntigos} de eventos antigos, sobem depois das recentes)";
        var ultimoEnvio = nuvem.UltimoEnvio is { } quando ? $" · último envio às {quando:HH:mm:ss}" : "";
        // The last error is shown only while photos are still pending, so it disappears once the
        // queue empties.
        var falhou = nuvem.UltimoErro is not null && nuvem.Pendentes > 0 ? $" · {nuvem.UltimoErro}" : "";
        var paradas = FotosParadasNaNuvem(nuvem);
        // Não atropela o "Testando… até N segundos" do botão de testar.
        if (BtnTestarNuvem.IsEnabled && !TxtStatusNuvem.Text.StartsWith("Testando"))
        {
            TxtStatusNuvem.Text = $"Fila de envio: {resumo} · {Plural.De(nuvem.Enviados, "enviada", "enviadas")}{ultimoEnvio}{falhou}"
                + (paradas.Length > 0 ? "\n" + paradas : "");
            // Attention colour when an error is shown or any photo was refused, even if nothing is
            // pending.
            TxtStatusNuvem.Foreground = falhou.Length > 0 || nuvem.Recusadas > 0 ? TextoAtencao : TextoOk;
        }
        // Without an event in use, the text is not a link and the gallery buttons turn off.
        TxtLinkGaleria.Text = _contexto.Evento is { } evento ? _contexto.Nuvem.EnderecoGaleria(evento) : "Nenhum evento em uso.";
        AtivarBotoesGaleria();
    }

    /// <summary>
    /// Tudo o que a fila anda guardando no lugar, sem contar as esperando ou enviadas.
    /// </summary>
    internal static string FotosParadasNaNuvem(ServicoNuvem nuvem)
    {
        // Built only from the service's counters; all zero gives an empty string, which
        // AtualizarNuvem uses to skip the extra line.
        var avisos = new List<string>();
        if (nuvem.Recusadas > 0)
        {
            // The reason is trimmed and trailing periods dropped so the parenthesis reads cleanly:
            // "Arquivo grande." becomes "(último motivo: Arquivo grande)".
            var motivo = string.IsNullOrWhiteSpace(nuvem.UltimaRecusa) ? "" : $" (último motivo: {nuvem.UltimaRecusa.Trim().TrimEnd('.')})";
            avisos.Add($"{Plural.De(nuvem.Recusadas, "foto recusada", "fotos recusadas")} pela nuvem{motivo}");
        }
        if (nuvem.FotosOutraConta > 0)
            avisos.Add($"{Plural.Fotos(nuvem.FotosOutraConta)} de outra conta neste computador: ficam guardadas e não sobem");
        if (nuvem.Ignorados > 0)
            avisos.Add(Plural.De(nuvem.Ignorados, "foto não encontrada", "fotos não encontradas") ?? "");
        return string.Join(" · ", avisos);
    }

    /// <summary>Mostra os e-mails na fila e avisa quando a entrega pela nuvem está desligada.</summary>
    private void AtualizarFilaEmails()
    {
        var nuvem = _contexto.Nuvem;
        var naFila = nuvem.EmailsNaFila;
        // Singular and plural handled here: 1 gives "1 e-mail na fila", 3 gives "3 e-mails na
        // fila".
        var resumoFila = naFila == 1 ? "1 e-mail na fila" : $"{naFila} e-mails na fila";
        if (!nuvem.Ativa)
        {
            // Sem a entrega ligada não manda nada, e o botão E-mail some junto: diz o que o operador deve fazer.
            TxtFilaEmails.Text = "Ligue a entrega pela nuvem (logo abaixo) para o botão E-mail aparecer."
                + (naFila > 0 ? $" {resumoFila}: saem quando ela for ligada." : "");
            TxtFilaEmails.Foreground = TextoAtencao;
            return;
        }
        // The e-mail error is shown only while e-mails are waiting.
        var falhou = nuvem.UltimoErroEmail is not null && naFila > 0 ? $" · {nuvem.UltimoErroEmail}" : "";
        // Example: 2 queued, 0 sent, no error gives "2 e-mails na fila (cada um sai depois que a
        // foto da sessão subir)" in the OK colour.
        TxtFilaEmails.Text = (naFila == 0 ? "Nenhum e-mail na fila" : $"{resumoFila} (cada um sai depois que a foto da sessão subir)")
            + (nuvem.EmailsEnviados > 0 ? $" · {Plural.De(nuvem.EmailsEnviados, "mandado", "mandados")} desde que o programa abriu" : "")
            + falhou;
        TxtFilaEmails.Foreground = falhou.Length > 0 ? TextoAtencao : TextoOk;
    }

    private void AbrirPainelWeb()
    {
        var endereco = _contexto.Licenca.EnderecoPainel;
        try
        {
            // UseShellExecute lets the operating system open the address in the default browser
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
            TxtStatusGeral.Text = $"VelsaVio aberto no navegador: {endereco}";
        }
        catch (Exception ex)
        {
            // On failure the error is logged and the address is shown so the operator can type it.
            Log.Aviso("Não foi possível abrir o painel web no navegador.", ex);
            TxtStatusGeral.Text = $"Não deu para abrir o navegador. Digite o endereço: {endereco}";
        }
    }

    /// <summary>Abre a página de preços do VelsaVio.</summary>
    private void AbrirPrecos() => AbrirNoNavegador(_contexto.Licenca.EnderecoPrecos, "Página de preços");

    private void AbrirNoNavegador(string endereco, string oQue)
    {
        try
        {
            Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
            // The status uses the feminine "aberta", matching names such as "Página de preços".
            TxtStatusGeral.Text = $"{oQue} aberta no navegador: {endereco}";
        }
        catch (Exception ex)
        {
            Log.Aviso("Não foi possível abrir no navegador: " + endereco, ex);
            TxtStatusGeral.Text = $"Não deu para abrir o navegador. Digite o endereço: {endereco}";
        }
    }

    private void AtivarBotoesGaleria()
    {
        // Enabled only when the text starts with "http" (any case); the placeholder messages never
        // do.
        var temLink = TxtLinkGaleria.Text.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        BtnAbrirGaleria.IsEnabled = temLink;
        BtnCopiarGaleria.IsEnabled = temLink;
    }

    private void EscolherPasta(Action<string> definir, FrameworkElement painel)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog();
        if (dlg.ShowDialog(this) == true)
        {
            // The callback stores the chosen folder; cancelling the dialog changes nothing.
            definir(dlg.FolderName);
            // Atualiza o texto do botão do procurador: refresca o binding.
            var ctx = painel.DataContext;
            // Setting null first is required: assigning the same object again would not change
            // DataContext, and bindings would not read the new path.
            painel.DataContext = null;
            painel.DataContext = ctx;
        }
    }

    // ---------------------------------------------------------------- segurança (SÓ NÚMEROS)

    /// <summary>
    /// PIN e senha da tela de bloqueio aceitam só números, na caixa de digitar (por tecla) e também
    /// colando. Mantém um texto visível com o PIN e um botão de
    /// olhinho, como em qualquer campo de "ver a senha".
    /// </summary>
    private void IniciarSegurancaSoNumeros()
    {
        // A null PIN shows as an empty box.
        TxtPin.Password = Config.Pin ?? "";
        TxtPin.PasswordChanged += (_, _) =>
        {
            // Non-digits are filtered again because a paste such as " 1234 " passes the trimmed
            // paste check but still brings its spaces into the box.
            var soNumeros = new string(TxtPin.Password.Where(char.IsDigit).ToArray());
            // PIN fora do padrão (1 a 3 números, ou mais de 6): não grava.
            // Enquanto o operador está digitando, o PIN antigo continua valendo.
            if (PinAceito(soNumeros))
                Config.Pin = soNumeros;
            // While the PIN is shown it mirrors the saved PIN, not the typing: with 1234 saved,
            // typing "12" keeps showing 1234.
            if (!string.IsNullOrEmpty(TxtPinVisivel.Text)) TxtPinVisivel.Text = Config.Pin;
            AtualizarAvisoPin();
        };
        BtnMostrarPin.Click += (_, _) =>
        {
            var mostrando = !string.IsNullOrEmpty(TxtPinVisivel.Text);
            // Toggles between hidden and shown; with no PIN there is nothing to show, so the
            // button stays on "Mostrar".
            TxtPinVisivel.Text = mostrando || string.IsNullOrEmpty(Config.Pin) ? "" : Config.Pin;
            BtnMostrarPin.Content = string.IsNullOrEmpty(TxtPinVisivel.Text) ? "Mostrar" : "Esconder";
        };

        foreach (var caixa in new Control[] { TxtPin, TxtSenhaBloqueio })
        {
            // Typed characters that are not all digits are rejected before they reach the box.
            caixa.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
            // Pasting does not go through text input, so it needs its own handler.
            DataObject.AddPastingHandler(caixa, AoColarSoNumeros);
        }

        AtualizarAvisoPin();
    }

    /// <summary>Cola só se o texto inteiro for de números; caso contrário cancela.</summary>
    private static void AoColarSoNumeros(object sender, DataObjectPastingEventArgs e)
    {
        // Clipboard content without Unicode text counts as null and is rejected.
        var texto = e.DataObject.GetDataPresent(DataFormats.UnicodeText) ? e.DataObject.GetData(DataFormats.UnicodeText) as string : null;
        // Only surrounding whitespace is tolerated: " 1234 " pastes, "12 34" and "12a4" are
        // cancelled.
        if (texto is null || !texto.Trim().All(char.IsDigit))
            e.CancelCommand();
    }

    /// <summary>
    /// O PIN é de 4 a 6 números. Vazio pode: é o <b>modo desenvolvimento</b>, o painel abre sem
    /// senha.
    /// </summary>
    private static bool PinAceito(string pin) => string.IsNullOrEmpty(pin) || (pin.Length >= 4 && pin.Length <= 6);

    /// <summary>Diz ao operador o que vai acontecer antes dele tocar em SALVAR.</summary>
    private void AtualizarAvisoPin()
    {
        // Digits currently typed, compared with the saved PIN to choose the warning.
        var digitado = new string(TxtPin.Password.Where(char.IsDigit).ToArray());
        string? aviso = null;
        // Order matters: an invalid new entry is reported first (saved 1234, typed "12" keeps
        // 1234), then a missing PIN, then a saved PIN outside 4 to 6 digits.
        if (digitado != (Config.Pin ?? "") && !PinAceito(digitado))
            aviso = string.IsNullOrEmpty(Config.Pin)
                ? "O PIN precisa ter de 4 a 6 números. Até lá, o painel abre sem senha."
                : "O PIN precisa ter de 4 a 6 números. Até lá, continua valendo o PIN anterior (toque em Mostrar para ver).";
        else if (string.IsNullOrEmpty(Config.Pin))
            aviso = "Sem PIN: o painel abre sem senha e qualquer convidado pode mexer.";
        else if (!PinAceito(Config.Pin))
            aviso = "Troque este PIN por um de 4 a 6 números. Até lá, ele continua valendo.";
        TxtSemPin.Text = aviso ?? "";
        // The warning line takes no space when there is nothing to say.
        TxtSemPin.Visibility = aviso is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---------------------------------------------------------------- fechar (modo bloqueio)

    /// <summary>"Fechar" sai do evento e fecha o programa: pergunta antes.</summary>
    private void FecharPrograma()
    {
        // Nothing is saved or closed unless the operator confirms.
        if (MessageBox.Show(this, "Fechar o programa da cabine?", "Fechar", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        SalvarTudo();
        // Set only on this path; locking and starting the event also close the window but leave it
        // false.
        _fecharPrograma = true;
        _jaSalvou = true;
        Close();
    }

    /// <summary>
    /// Fecha o Operador e deixa o programa no bloqueio, de onde não volta sem o PIN.
    /// Confere a senha e o horário ANTES de salvar e leva até a aba em que o erro pode ser corrigido.
    /// </summary>
    private void BloquearCabine()
    {
        // Senha com algo que não seja número não vale: leva à aba onde se corrige.
        if ((Config.Bloqueio.Senha ?? "").Any(c => !char.IsDigit(c)))
        {
            // Checked before any save, so an invalid password writes nothing and the operator
            // lands on the field to fix.
            TxtStatusGeral.Text = "A senha da tela de bloqueio aceita só números. Corrija na aba Equipamento.";
            Abas.SelectedItem = AbaEquipamento;
            TxtSenhaBloqueio.Focus();
            return;
        }
        // An invalid release time also stops before saving; the message is already set.
        if (!LerHorarioLiberacao()) return;
        SalvarTudo();
        // Grava só os dígitos.
        Config.Bloqueio.Senha = new string((Config.Bloqueio.Senha ?? "").Where(char.IsDigit).ToArray());
        // The lock is switched on and written to disk right away.
        Config.Bloqueio.Ativo = true;
        _contexto.SalvarConfig();
        Log.Info("Cabine bloqueada pelo operador.");
        _jaSalvou = true;
        Close();
    }

    /// <summary>"Liberar às" como horário futuro mais próximo. False se o texto é inválido.</summary>
    private bool LerHorarioLiberacao()
    {
        // Spaces removed and "h" read as a separator: "21h30" becomes "21:30", "21 h" becomes
        // "21:".
        var texto = TxtLiberarAs.Text.Trim().Replace(" ", "").Replace('h', ':').Replace('H', ':');
        // An empty field clears LiberarEm and still counts as valid.
        if (texto.Length == 0)
        {
            Config.Bloqueio.LiberarEm = null;
            return true;
        }
        if (texto.EndsWith(':')) texto += "00"; // "21:" -> 21:00
        // A bare hour gets ":00" ("21" becomes "21:00"); the range check rejects parsed values
        // such as negative times or a day or more.
        if (!TimeSpan.TryParse(texto.Contains(':') ? texto : texto + ":00", out var hora)
                || hora < TimeSpan.Zero || hora >= TimeSpan.FromDays(1))
        {
            TxtStatusGeral.Text = "Horário de liberação inválido. Use o formato 21:00.";
            return false;
        }
        // The nearest future moment: at 22:10, "21:00" is already past today, so LiberarEm is
        // tomorrow at 21:00; a time equal to now also moves to tomorrow.
        var alvo = DateTime.Today + hora;
        Config.Bloqueio.LiberarEm = alvo > DateTime.Now ? alvo : alvo.AddDays(1);
        return true;
    }

    // ---------------------------------------------------------------- salvar e fechar

    private void SalvarEFechar()
    {
        // Saved first, so the checks below read the saved state and a cancelled start does not
        // lose changes.
        SalvarTudo();
        // Aviso: sair sem evento em uso ou sem arte visível é confuso.
        string? avisoSair = null;
        // With no event the guest sees a notice; with an event but no active art, the guest has no
        // template.
        if (_contexto.Evento is null)
            avisoSair = "Nenhum evento está em uso. O convidado verá um aviso. Iniciar mesmo assim?";
        else if (!_contexto.Evento.ArtesAtivas.Any())
            avisoSair = "O evento não tem modelo visível para o convidado. Iniciar mesmo assim?";
        if (avisoSair is not null &&
            MessageBox.Show(this, avisoSair, "Iniciar evento", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            // Answering No keeps the window open on the Eventos tab with its list refreshed.
            ReligarAoEventoRelido(); // a tela de evento não pode ficar muda
            Abas.SelectedItem = AbaEventos;
            return;
        }
        // Com impressão ligada e arte de tirinha de 2", confere se o corte já foi confirmado nesta impressora.
        var evento = _contexto.Evento;
        // Checked only when the event prints and some active art uses the 2-inch strip cut.
        if (evento is not null && evento.Config.UsaImpressao &&
            evento.ArtesAtivas.Any(a => Formatos.UsaCorteDuasPolegadas(a.Formato)))
        {
            // Only a false result prompts the operator.
            var calibrado = ServicoImpressao.CorteTirinhaGarantidoAgora(Config);
            if (calibrado == false)
            {
                var resposta = MessageBox.Show(this,
                    "O corte da tirinha ainda não foi confirmado nesta impressora.\n\n" +
                    "Sem a confirmação, as tirinhas ficam guardadas na fila (nunca saem inteiras) e só saem depois que você confirmar.\n\n" +
                    "Imprimir a tirinha de teste agora? Leva 1 minuto.\n\n" +
                    "Sim: imprime e pergunta se saiu cortada.\n" +
                    "Não: começa o evento assim mesmo.\n" +
                    "Cancelar: volta ao painel.",
                    "Corte da tirinha", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
                // Cancel keeps the window open on the printer tab.
                if (resposta == MessageBoxResult.Cancel)
                {
                    ReligarAoEventoRelido();
                    Abas.SelectedItem = AbaImpressora;
                    return;
                }
                // Yes prints the test strip and asks about the cut, then the event starts anyway;
                // No starts it directly.
                if (resposta == MessageBoxResult.Yes)
                {
                    PaginaDeTeste(FormatoArte.Tirinha);
                    PerguntarCorteTirinha(null);
                }
            }
        }
        _jaSalvou = true;
        Close();
    }

    /// <summary>
    /// Refaz a lista de eventos do painel depois de salvar; uma falha só vai para o log.
    /// </summary>
    private void ReligarAoEventoRelido()
    {
        // A failure here is only logged, so the caller's flow carries on.
        try { AtualizarEventos(); }
        catch (Exception ex) { Log.Aviso("Não foi possível atualizar o painel depois de salvar.", ex); }
    }
}
