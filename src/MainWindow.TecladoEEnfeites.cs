/*
 * Runs the guest sign-up keyboard and the sticker step of the kiosk window. On-screen keys arrive
 * through TocarTecla and physical keys through TeclaNoCadastro and AoDigitarCadastro. All of them
 * end in InserirCadastro or ApagarCadastro, which edit _textoCadastro; AtualizarCampoCadastro then
 * copies that text into _valoresCadastro for the current step and redraws the field, the hint and
 * the key highlights. Choice steps are rebuilt by MontarOpcoesCadastro after every change,
 * AvancarCadastro validates with ErroDoPasso and completes _fimCadastro after the last step, and
 * MontarRespostaCadastro keeps only values that still pass validation. The sticker step waits on
 * _fimEnfeite or a clamped timeout, then reads the stickers and clears the canvas.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cabine.Core.Eventos;
using Cabine.Core.Layout;
using Cabine.App.Camera;
using Cabine.App.Impressao;
using Cabine.App.Infra;

namespace Cabine.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one on-screen key and registers it in _teclasCadastro under its label, so
    /// AtualizarTeclasCadastro can later relabel and highlight it; a second key with the same label
    /// replaces the earlier dictionary entry.
    /// </summary>
    private Button CriarTecla(string tecla, double largura, double altura, double fonte)
    {
        var botao = new Button
        {
            Style = (Style)FindResource("TeclaCadastro"),
            Width = largura,
            Height = altura,
            Margin = new Thickness(6),
            Padding = new Thickness(8, 4, 8, 4),
            Content = ConteudoTecla(tecla, fonte)
        };
        // The lambda captures tecla, so each button always sends its own label to TocarTecla.
        botao.Click += (_, _) => TocarTecla(tecla);
        _teclasCadastro[tecla] = botao;
        return botao;
    }

    // Apagar vem como ícone; maiúscula como seta; espaço escrito por extenso.
    private object ConteudoTecla(string tecla, double fonte)
    {
        // Picks the text shown and whether it needs the "Icones" font; only the delete key is
        // drawn from that font.
        var (rotulo, icone) = tecla switch
        {
            TeclaApagar => ("\uE750", true),
            TeclaMaiuscula => ("⇧", false),
            TeclaEspaco => (TeclaEspaco, false),
            _ => (tecla, false)
        };
        // Font sizes are fixed for space (32), shift (58) and the icon (44); every other key uses
        // the caller's size.
        var texto = new TextBlock
        {
            Text = rotulo,
            FontSize = tecla == TeclaEspaco ? 32 : tecla == TeclaMaiuscula ? 58 : icone ? 44 : fonte,
            FontWeight = tecla == TeclaEspaco ? FontWeights.Normal : FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (icone)
            texto.FontFamily = (FontFamily)FindResource("Icones");
        // A DownOnly Viewbox shrinks a label that does not fit the key but never enlarges it.
        return new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = texto };
    }

    private void AtualizarTeclasCadastro()
    {
        // Computed once before the loop, so all letter keys show the same case.
        bool maiuscula = ProximaMaiuscula();
        foreach (var (tecla, botao) in _teclasCadastro)
        {
            // As letras mostram se a próxima sai maiúscula ou minúscula.
            if (tecla.Length == 1 && char.IsLetter(tecla[0]) && botao.Content is Viewbox viewbox
                && viewbox.Child is TextBlock texto)
                texto.Text = maiuscula ? tecla.ToUpperInvariant() : tecla;

            // A maiúscula fica destacada enquanto ligada; o acento, enquanto espera a letra.
            bool segurada = tecla == TeclaMaiuscula && _maiusculaCadastro
                || tecla.Length == 1 && _acentoCadastro is { } acento && string.Equals(acento.ToString(), tecla, StringComparison.Ordinal)
                    && Acentos.Contains(tecla);
            // The shift key is highlighted while it is on; an accent key is highlighted only while
            // its character equals the pending _acentoCadastro.
            if (segurada)
            {
                // A resource reference keeps the colours tied to the "Destaque" resources;
                // ClearValue below returns the button to its style's colours instead of fixing new
                // ones.
                botao.SetResourceReference(BackgroundProperty, "Destaque");
                botao.SetResourceReference(ForegroundProperty, "TextoSobreDestaque");
            }
            else
            {
                botao.ClearValue(BackgroundProperty);
                botao.ClearValue(ForegroundProperty);
            }
        }
    }

    // A próxima letra sai maiúscula: tecla de maiúscula ligada, começo de palavra no nome
    // ou começo do texto.
    private bool ProximaMaiuscula() => TecladoDo(PassoAtual) switch
    {
        TipoTeclado.Nome => _maiusculaCadastro || CadastroConvidado.ComecaPalavra(_textoCadastro),
        TipoTeclado.Texto => _maiusculaCadastro || _textoCadastro.Length == 0,
        _ => false // e-mail nunca sai maiúsculo
    };

    /// <summary>
    /// Ignored while no sign-up is waiting. Each touch stamps the time, applies the key and then
    /// redraws through AtualizarCampoCadastro.
    /// </summary>
    private void TocarTecla(string tecla)
    {
        if (_fimCadastro is null) return;
        _ultimoToqueCadastro = Environment.TickCount64;
        switch (tecla)
        {
            case TeclaApagar: ApagarCadastro(); break;
            // Shift only toggles here; InserirCadastro switches it off again after one letter
            // typed on screen.
            case TeclaMaiuscula: _maiusculaCadastro = !_maiusculaCadastro; break;
            case TeclaEspaco: InserirCadastro(" ", fisico: false); break;
            // Accent keys type nothing. They set a pending accent that AtualizarCampoCadastro
            // shows after the text and that the next screen letter absorbs.
            case "^" or "`" or "~" or "´":
                // Segundo toque no mesmo acento cancela; outro troca.
                _acentoCadastro = _acentoCadastro == tecla[0] ? null : tecla[0];
                break;
            default: InserirCadastro(tecla, fisico: false); break;
        }
        AtualizarCampoCadastro();
    }

    // Digita o texto num passo. Teclas da tela (fisico: false) aplicam o acento pendente e a
    // maiúscula; o teclado físico (fisico: true) chega como digitado, e só o começo de cada
    // palavra do nome sai maiúsculo.
    private void InserirCadastro(string texto, bool fisico)
    {
        TipoTeclado tipo = TecladoDo(PassoAtual);
        // Choice and consent steps have no text to edit.
        if (tipo == TipoTeclado.Nenhum) return;

        // Digits are appended and DigitosDoCelular then runs over the whole number, not over each
        // keystroke alone.
        if (tipo == TipoTeclado.Numeros)
            _textoCadastro = CadastroConvidado.DigitosDoCelular(_textoCadastro + CadastroConvidado.SoDigitos(texto));
        else
        {
            // Length caps are 80 for a name, 100 for an e-mail and 120 for any other text.
            int max = tipo switch { TipoTeclado.Nome => 80, TipoTeclado.Email => 100, _ => 120 };
            // Um domínio novo (começando com @) troca o que já havia depois da @.
            if (tipo == TipoTeclado.Email && texto.StartsWith('@') && _textoCadastro.Contains('@'))
                _textoCadastro = _textoCadastro[.._textoCadastro.IndexOf('@')];
            // Every character is filtered and checked against the cap on its own, so a long paste
            // keeps what fits instead of being rejected whole.
            var sb = new StringBuilder(_textoCadastro);
            foreach (char letra in texto)
            {
                char c = letra;
                if (tipo == TipoTeclado.Email)
                {
                    // Spaces never reach an e-mail, whether they come from the space key or from
                    // pasted text.
                    if (char.IsWhiteSpace(c)) continue;
                    c = char.ToLowerInvariant(c); // e-mail nunca sai maiúsculo
                }
                else if (char.IsLetter(c))
                {
                    // Recomputed for each letter, so the word-start check sees letters already
                    // appended in this same call.
                    string atual = sb.ToString();
                    // On-screen path: the pending accent is applied first, and a letter that
                    // ComAcento cannot combine with it is kept as it is.
                    if (!fisico)
                    {
                        if (_acentoCadastro is { } acento)
                            c = CadastroConvidado.ComAcento(acento, c) ?? c;
                        // Maiúscula no começo de cada palavra do nome (ou do texto) ou com a
                        // tecla de maiúscula, que vale para uma letra só.
                        c = _maiusculaCadastro || (tipo == TipoTeclado.Nome
                                ? CadastroConvidado.ComecaPalavra(atual)
                                : atual.Length == 0)
                            ? char.ToUpper(c)
                            : char.ToLower(c);
                        // Shift holds for one letter only.
                        _maiusculaCadastro = false;
                    }
                    else if (tipo == TipoTeclado.Nome && CadastroConvidado.ComecaPalavra(atual))
                        c = char.ToUpper(c); // começo de palavra do nome sai maiúsculo
                }
                else if (c == ' ' && (sb.Length == 0 || sb[^1] == ' '))
                    continue; // sem espaço no começo nem repetido
                // The cap is checked after the filters, so skipped spaces do not use it up; break
                // drops the rest of texto.
                if (sb.Length >= max) break;
                sb.Append(c);
            }
            _textoCadastro = sb.ToString();
        }
        // Cleared after every insert, even when no letter took the accent, so it never carries
        // over to a later letter.
        _acentoCadastro = null;
        ErroCadastro.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Backspace removes a pending accent before it removes any character, so one press cancels one
    /// thing.
    /// </summary>
    private void ApagarCadastro()
    {
        if (_acentoCadastro is not null) { _acentoCadastro = null; return; } // primeiro o acento, depois a letra
        // For the mobile step this removes a digit, because _textoCadastro holds digits only and
        // the mask is added when displayed.
        if (_textoCadastro.Length > 0) _textoCadastro = _textoCadastro[..^1];
        ErroCadastro.Visibility = Visibility.Collapsed;
    }

    private void AtualizarCampoCadastro()
    {
        TipoTeclado tipo = TecladoDo(PassoAtual);
        if (tipo == TipoTeclado.Nenhum) return;

        // _valoresCadastro is what AvancarCadastro validates and MontarRespostaCadastro reads, so
        // every editing path must end here for an edit to count.
        if (_passoCadastro < _valoresCadastro.Length) _valoresCadastro[_passoCadastro] = _textoCadastro;
        // Celular aparece já com a máscara, e o que falta dela vem no exemplo.
        string exibido = tipo == TipoTeclado.Numeros ? CadastroConvidado.MascaraCelular(_textoCadastro) : _textoCadastro;
        // The pending accent is shown after the text so the guest can see it is waiting for a
        // letter.
        TxtCampoCadastro.Text = exibido + (_acentoCadastro?.ToString() ?? "");
        // The mobile hint is the tail of MascaraVaziaCelular from the masked length onwards, so
        // field and hint together always show the full mask.
        TxtExemploCadastro.Text = tipo switch
        {
            TipoTeclado.Email => _textoCadastro.Length == 0 ? "nome@gmail.com" : "",
            TipoTeclado.Numeros => exibido.Length < MascaraVaziaCelular.Length ? MascaraVaziaCelular[exibido.Length..] : "",
            _ => ""
        };
        // The hint is hidden whenever it is empty.
        TxtExemploCadastro.Visibility = TxtExemploCadastro.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        AtualizarTeclasCadastro();
    }

    private void MontarOpcoesCadastro()
    {
        // The options are rebuilt from scratch on every change, so the marked state always comes
        // from the stored values.
        OpcoesCadastro.Children.Clear();
        var passo = PassoAtual;
        if (passo is null) return;
        // In landscape, the space for two buttons the width of BtnProximoCadastro plus 48 is taken
        // off the grid width.
        double largura = TelaEmPe ? GradeCadastro.Width : GradeCadastro.Width - 2 * BtnProximoCadastro.Width - 48;

        // Consent is one full-width toggle kept in _aceiteCadastro, not in _valoresCadastro; each
        // click flips it and rebuilds this panel.
        if (passo.Tipo == TipoPassoCadastro.Aceite)
        {
            string texto = CadastroConvidado.TextoAceite(_cadastro, _textosCadastro.CadastroAceite);
            OpcoesCadastro.MaxWidth = double.PositiveInfinity; // o aceite ocupa a linha toda
            var aceite = CriarOpcao(texto, _aceiteCadastro, Math.Min(1100, largura - 20), 170,
                _aceiteCadastro ? "\uE73A" : "\uE739");
            aceite.Click += (_, _) => { _ultimoToqueCadastro = Environment.TickCount64; _aceiteCadastro = !_aceiteCadastro; MontarOpcoesCadastro(); };
            OpcoesCadastro.Children.Add(aceite);
            return;
        }

        // A yes/no question offers the two configured texts, other questions offer their own list,
        // and a step without a question offers nothing.
        var opcoes = passo.Pergunta?.Tipo == TipoPergunta.SimNao
            ? [Texto(_textosCadastro.CadastroSim, nameof(_textosCadastro.CadastroSim)), Texto(_textosCadastro.CadastroNao, nameof(_textosCadastro.CadastroNao))]
            : passo.Pergunta?.ListaOpcoes() ?? [];

        // Example: width 1400 gives floor(1400/340) = 4 columns, clamped to 3 when there are three
        // options; width 1100 gives 3.
        int colunas = Math.Clamp((int)Math.Floor(largura / 340.0), 1, Math.Max(1, opcoes.Count));
        if (opcoes.Count == 4 && colunas == 3) colunas = 2; // quatro opções ficam em duas linhas de duas
        // Example: width 1100 with 2 columns gives (1100 − 40) / 2 = 530, capped to 520.
        double larguraOpcao = Math.Min(520, (largura - colunas * 20) / colunas); // largura de cada opção, até 520
        // Each button takes its width plus 20 of margin, so the MaxWidth forces a wrap after the
        // last column. Example: 2 × 540 + 1 = 1081.
        OpcoesCadastro.MaxWidth = colunas * (larguraOpcao + 20) + 1; // quebra a linha depois da última coluna
        string? escolha = _valoresCadastro[_passoCadastro];
        foreach (string opcao in opcoes)
        {
            // An option is marked only when its text equals the stored value exactly.
            bool marcada = opcao == escolha;
            var botao = CriarOpcao(opcao, marcada, larguraOpcao, 130, marcada ? "\uE73E" : null);
            botao.Click += (_, _) => EscolherOpcaoCadastro(opcao);
            OpcoesCadastro.Children.Add(botao);
        }
    }

    private void EscolherOpcaoCadastro(string opcao)
    {
        if (_fimCadastro is null) return;
        _ultimoToqueCadastro = Environment.TickCount64;
        // Choosing the marked option again clears it, which leaves a required step unanswered.
        _valoresCadastro[_passoCadastro] = _valoresCadastro[_passoCadastro] == opcao ? null : opcao;
        ErroCadastro.Visibility = Visibility.Collapsed;
        MontarOpcoesCadastro();
    }

    // Mesmo estilo das teclas: a marcada aparece destacada. O ícone, quando vem, fica à
    // esquerda do texto.
    private Button CriarOpcao(string texto, bool marcada, double largura, double altura, string? icone)
    {
        var conteudo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (icone is not null)
        {
            conteudo.Children.Add(new TextBlock
            {
                Text = icone,
                FontFamily = (FontFamily)FindResource("Icones"),
                FontSize = 48,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 22, 0)
            });
        }
        // The text keeps at least 160 of width, minus 130 when there is an icon or 60 when there
        // is not.
        conteudo.Children.Add(new TextBlock
        {
            Text = texto,
            FontSize = 40,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MaxWidth = Math.Max(160, largura - (icone is not null ? 130 : 60)),
            VerticalAlignment = VerticalAlignment.Center
        });
        var botao = new Button
        {
            Style = (Style)FindResource("TeclaCadastro"),
            Width = largura,
            Height = altura,
            Margin = new Thickness(10),
            Padding = new Thickness(20, 8, 20, 8),
            Content = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = conteudo }
        };
        if (marcada)
        {
            botao.SetResourceReference(BackgroundProperty, "Destaque");
            botao.SetResourceReference(ForegroundProperty, "TextoSobreDestaque");
            // The white border sets the marked option apart beyond the colour change.
            botao.BorderBrush = Brushes.White; // moldura branca destaca a marcada
        }
        return botao;
    }

    private void AvancarCadastro()
    {
        var passo = PassoAtual;
        if (passo is null) return;
        _ultimoToqueCadastro = Environment.TickCount64;
        // Validates the stored value of the current step, not the text on screen.
        string? erro = ErroDoPasso(passo, _valoresCadastro[_passoCadastro]);
        if (erro is not null)
        {
            TxtErroCadastro.Text = erro;
            ErroCadastro.Visibility = Visibility.Visible;
            return;
        }
        // The last step completes _fimCadastro with true; any other step moves on by one.
        if (_passoCadastro >= _passosCadastro.Count - 1)
            _fimCadastro?.TrySetResult(true); // pronto
        else
            MostrarPassoCadastro(_passoCadastro + 1);
    }

    private void VoltarCadastro()
    {
        _ultimoToqueCadastro = Environment.TickCount64;
        // In e-mail mode, going back ends the sign-up with false; on the first step of a normal
        // sign-up it does nothing.
        if (_modoEmail)
            _fimCadastro?.TrySetResult(false); // no modo e-mail, voltar encerra o cadastro
        else if (_passoCadastro > 0)
            MostrarPassoCadastro(_passoCadastro - 1);
    }

    private string? ErroDoPasso(PassoCadastro passo, string? valor)
    {
        var textos = _textosCadastro;
        bool preenchido = !string.IsNullOrWhiteSpace(valor);
        switch (passo.Tipo)
        {
            // Consent always passes.
            case TipoPassoCadastro.Aceite:
                return null; // desligado conta como não
            case TipoPassoCadastro.Email:
                // Format is checked only when something was entered, so an empty optional e-mail
                // or mobile passes.
                if (preenchido && !CadastroConvidado.EmailValido(valor!)) return Texto(textos.CadastroEmailInvalido, nameof(textos.CadastroEmailInvalido));
                break;
            case TipoPassoCadastro.WhatsApp:
                if (preenchido && !CadastroConvidado.CelularValido(valor!)) return Texto(textos.CadastroCelularInvalido, nameof(textos.CadastroCelularInvalido));
                break;
        }
        // Empty required steps get different messages: one for steps typed on the keyboard, one
        // for steps chosen from options.
        if (!preenchido && passo.Obrigatorio)
            return TecladoDo(passo) != TipoTeclado.Nenhum
                ? Texto(textos.CadastroObrigatorio, nameof(textos.CadastroObrigatorio))
                : Texto(textos.CadastroEscolha, nameof(textos.CadastroEscolha));
        return null;
    }

    private RespostaCadastro MontarRespostaCadastro()
    {
        var resposta = new RespostaCadastro
        {
            Quando = DateTime.Now,
            AceitouContato = _aceiteCadastro && _cadastro.PedirAceiteContato,
            Respostas = Enumerable.Repeat<string?>(null, _cadastro.PerguntasValidas().Count).ToList()
        };
        for (int i = 0; i < _passosCadastro.Count; i++)
        {
            var passo = _passosCadastro[i];
            string? valor = _valoresCadastro[i]?.Trim();
            // Values are trimmed, and a value that fails validation is dropped without a message,
            // so the response holds only what passes ErroDoPasso.
            if (string.IsNullOrEmpty(valor) || ErroDoPasso(passo, valor) is not null) continue;
            switch (passo.Tipo)
            {
                case TipoPassoCadastro.Nome: resposta.Nome = valor; break;
                // The mobile number is stored as digits only, without the mask.
                case TipoPassoCadastro.WhatsApp: resposta.WhatsApp = CadastroConvidado.DigitosDoCelular(valor); break;
                case TipoPassoCadastro.Email: resposta.Email = CadastroConvidado.NormalizarEmail(valor); break;
                case TipoPassoCadastro.Pergunta:
                    // Out-of-range question indices are skipped.
                    if (passo.IndicePergunta >= 0 && passo.IndicePergunta < resposta.Respostas.Count)
                        resposta.Respostas[passo.IndicePergunta] = valor;
                    break;
            }
        }
        return resposta;
    }

    // Teclado físico da fila: Backspace apaga, Enter avança, Esc sai do cadastro (ou cancela
    // a sessão quando o cadastro vem antes). Tab, setas, páginas e F5 ficam presas aqui.
    private bool TeclaNoCadastro(KeyEventArgs e)
    {
        // Returns false when no sign-up is on screen, so the caller can handle the key itself.
        if (_fimCadastro is null || PainelCadastro.Visibility != Visibility.Visible) return false;
        _ultimoToqueCadastro = Environment.TickCount64;
        switch (e.Key)
        {
            case Key.Back: ApagarCadastro(); break;
            case Key.Enter: AvancarCadastro(); break;
            case Key.Escape:
                // When the sign-up comes before the photo, Escape cancels the whole session
                // instead of finishing the sign-up with false.
                if (_cadastroAntes) { CancelarSessao(); break; }
                _fimCadastro.TrySetResult(false);
                break;
            case Key.Space: InserirCadastro(" ", fisico: true); break;
            // These keys are swallowed so they cannot move focus or trigger anything else while
            // the sign-up is open.
            case Key.Tab or Key.PageUp or Key.PageDown or Key.Left or Key.Up or Key.Right or Key.Down or Key.F5:
                break;
            // Letters and digits are not handled here; they come as text through
            // AoDigitarCadastro.
            default: return false;
        }
        e.Handled = true;
        AtualizarCampoCadastro();
        return true;
    }

    // O texto do teclado físico entra como digitado (o espaço vem pela tecla Espaço); nos
    // passos de opções, o número escolhe a opção.
    private void AoDigitarCadastro(object sender, TextCompositionEventArgs e)
    {
        if (_fimCadastro is null || PainelCadastro.Visibility != Visibility.Visible || string.IsNullOrEmpty(e.Text)) return;
        // Spaces are removed because Space is handled as a key in TeclaNoCadastro, which would
        // otherwise insert them twice.
        string texto = new string(e.Text.Where(c => !char.IsControl(c) && c != ' ').ToArray());
        if (texto.Length == 0) return;
        e.Handled = true;
        _ultimoToqueCadastro = Environment.TickCount64;
        if (TecladoDo(PassoAtual) != TipoTeclado.Nenhum)
        {
            InserirCadastro(texto, fisico: true);
            AtualizarCampoCadastro();
        }
        // Sim/Não e opções: o número clica a opção correspondente.
        else if (PassoAtual?.Tipo != TipoPassoCadastro.Aceite
                 && OpcoesCadastro.Children.OfType<Button>().ToList() is var botoes
                 && int.TryParse(texto[..1], out int n) && n >= 1 && n <= botoes.Count)
            botoes[n - 1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    // Paleta de emojis mais apertada quando a tela deitada é estreita.
    private bool PaletaEstreita => !TelaEmPe && Tela.Width < 1700;

    /// <summary>
    /// Palette spacing is 96 on a narrow landscape screen and PassoEmoji otherwise.
    /// </summary>
    private double PassoPaleta => PaletaEstreita ? 96 : PassoEmoji;

    private void ConfigurarEnfeites()
    {
        // Handlers are attached only once; a second call would add duplicate handlers.
        if (_enfeitesConfigurados) return;
        _enfeitesConfigurados = true;
        // Done completes with true, while skip first removes every sticker and completes with
        // false.
        BtnProntoEnfeite.Click += (_, _) => _fimEnfeite?.TrySetResult(true);
        BtnPularEnfeite.Click += (_, _) =>
        {
            CanvasEnfeites.Children.Clear();
            Selecionar(null);
            _fimEnfeite?.TrySetResult(false);
        };
        BtnApagarEmoji.Click += (_, _) =>
        {
            if (_emojiSelecionado is not null)
            {
                CanvasEnfeites.Children.Remove(_emojiSelecionado);
                Selecionar(null);
            }
        };
        // Um segundo dedo no fundo, com o emoji selecionado já sendo tocado, também vai para
        // ele (girar e aumentar com dois dedos).
        CanvasEnfeites.TouchDown += (_, e) =>
        {
            // Only touches on the bare canvas are redirected, and only while the selected emoji
            // already holds a captured touch.
            if (e.OriginalSource == CanvasEnfeites && _emojiSelecionado is { } emoji && emoji.TouchesCaptured.Any())
            {
                e.TouchDevice.Capture(emoji);
                e.Handled = true;
            }
        };
        CanvasEnfeites.MouseLeftButtonDown += (_, e) =>
        {
            // Clicking the bare canvas clears the selection.
            if (e.OriginalSource == CanvasEnfeites) Selecionar(null);
        };
    }

    // Mostra a prévia para enfeitar e espera o convidado terminar, pular ou o tempo acabar.
    private async Task<List<Adesivo>> EnfeitarAsync(byte[] previa, ConfigEvento config, CancellationToken cancelamento)
    {
        // The preview is decoded, hands-on state is reset and the palette is built before the
        // panel is shown.
        PrepararTelaEnfeites(Decodificador.Abrir(previa, 0), config);
        CamadaLiveView.Visibility = Visibility.Collapsed;
        MostrarSomente(PainelEnfeitar);
        // RunContinuationsAsynchronously keeps the rest of this method from running inline inside
        // the button's Click handler.
        _fimEnfeite = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Example: 5 seconds becomes 10 and 600 becomes 300.
        TimeSpan limite = TimeSpan.FromSeconds(Math.Clamp(config.SegundosEnfeitar, 10, 300));
        // Ends on done, skip or timeout. Cancellation ends the delay, and the next line then
        // throws instead of returning stickers.
        await Task.WhenAny(_fimEnfeite.Task, Task.Delay(limite, cancelamento));
        cancelamento.ThrowIfCancellationRequested();
        // After this, late clicks on done or skip find no task to complete.
        _fimEnfeite = null;
        // Stickers must be read before the canvas is cleared.
        var adesivos = LerAdesivos();
        CanvasEnfeites.Children.Clear();
        Selecionar(null);
        return adesivos;
    }

    private void PrepararTelaEnfeites(BitmapSource? imagem, ConfigEvento config)
    {
        ConfigurarEnfeites();
        var textos = config.Textos;
        TxtEnfeiteTitulo.Text = textos.EnfeiteTitulo;
        // Eventos salvos com a dica antiga passam a mostrar a dica atual.
        TxtEnfeiteDica.Text = textos.EnfeiteDica == DicaAntigaEnfeite ? new TextosEvento().EnfeiteDica : textos.EnfeiteDica;
        BtnPularEnfeite.Content = textos.SemEnfeites;
        BtnProntoEnfeite.Content = textos.Pronto;
        ImgEnfeiteBase.Source = imagem;
        // Without an image the ratio falls back to 0.75; Math.Max(1, ...) keeps a zero height from
        // dividing by zero.
        double proporcao = imagem is null ? 0.75 : (double)imagem.PixelWidth / Math.Max(1, imagem.PixelHeight);
        CanvasEnfeites.Children.Clear();
        Selecionar(null);
        MontarPaleta(Emojis.Separar(config.Emojis), null);
        OrganizarEnfeites(proporcao);
    }
}
