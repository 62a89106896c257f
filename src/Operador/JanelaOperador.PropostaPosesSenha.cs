/*
 * Manages the client customisation link, the per-pose timers, the gallery password and the
 * window's fit to the screen. A link's lifecycle runs through these methods: copy or share it,
 * poll the service for the client's proposal, download its files into the event folder, review
 * them in the screen editor, and apply or discard them. The fields _propostaMarca and
 * _consultandoMarca hold the latest proposal and a re-entry guard, and every path ends in
 * MostrarLinkMarca so the panel matches that state. Because the open event can change during an
 * await, writes are checked against _contexto.Evento by reference or routed through
 * EventoParaGravar and GravarEvento. Layout handlers switch between compact, low and stacked modes
 * as the window and its grids change size.
 */
using System;
using System.Collections.Generic;

using Brushes = System.Windows.Media.Brushes;

using System.IO;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Threading.Tasks;
using Cabine.App.Compartilhar;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Microsoft.Win32;

namespace Cabine.App.Operador;

/// <summary>
/// Janela do operador: link do cliente, tempos das poses, senha da galeria e ajuste ao tamanho da tela.
/// </summary>
public partial class JanelaOperador : Window
{
    /// <summary>
    /// Pergunta se o link do cliente é para tela vertical ou horizontal. Cancelar volta sem escolher nada.
    /// O equipamento e a tela da cabine dão a sugestão.
    /// </summary>
    private bool? PerguntarFormatoLink(Evento evento, TipoEquipamento equipamento)
    {
        // True when the equipment is a totem or magic mirror, or when the main window's drawing
        // size is taller than wide; for example, a 1080 by 1920 screen gives true.
        bool sugestao = equipamento is TipoEquipamento.Totem or TipoEquipamento.Espelho
                        || _principal.TamanhoDesenhoTela is var t && t.Altura > t.Largura;
        Window? janela = null;
        bool? escolha = null;
        // The dialog is owned by this window and centred on it, and its height follows the
        // content, so the two cards and the button set its size.
        janela = new Window
        {
            Title = "Link do cliente",
            Owner = this,
            Width = 640,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Background = Brushes.White,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
        };
        var painel = new StackPanel { Margin = new Thickness(26) };
        painel.Children.Add(new TextBlock
        {
            Text = $"Como vai estar a tela no evento \"{evento.Nome}\"?",
            FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = TextoNormalLink,
        });
        painel.Children.Add(new TextBlock
        {
            Text = $"Equipamento: {TiposEquipamento.Nome(equipamento)}. O cliente só vai ver as telas neste " +
                   "formato, para não errar o tamanho das artes." +
                   (equipamento == TipoEquipamento.Espelho
                       ? " No espelho, tudo fica no meio da tela, na altura dos olhos." : ""),
            FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 16),
        });
        // The boolean passed to each card is true for the vertical card and false for the
        // horizontal one, matching the 1080×1920 and 1920×1080 texts.
        painel.Children.Add(CartaoFormatoLink("Tela vertical",
            "Totem, espelho mágico ou TV vertical. As artes de fundo são 1080×1920.", true));
        painel.Children.Add(CartaoFormatoLink("Tela horizontal",
            "Cabine com TV ou monitor horizontal. As artes de fundo são 1920×1080.", false));
        // IsCancel makes Esc and this button close the dialog, leaving escolha null.
        var cancelar = new Button
        {
            Content = "Cancelar", Padding = new Thickness(24, 9, 24, 9),
            IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right,
        };
        painel.Children.Add(cancelar);
        janela.Content = painel;
        // ShowDialog blocks until the dialog closes; the method then returns whatever escolha
        // holds at that moment.
        janela.ShowDialog();
        return escolha;

        // Um cartão por formato; o sugerido vem destacado e atende ao Enter. Tocar escolhe e fecha.
        Button CartaoFormatoLink(string titulo, string texto, bool vertical)
        {
            var cartao = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(18, 12, 18, 12),
                Margin = new Thickness(0, 0, 0, 12),
                Background = Brushes.White,
                BorderThickness = new Thickness(2),
                BorderBrush = vertical == sugestao ? AjudaPainel.TurquesaForte : AjudaPainel.Borda,
                IsDefault = vertical == sugestao,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = titulo + (vertical == sugestao ? " (sugerido)" : ""), FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = TextoNormalLink },
                        new TextBlock { Text = texto, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) },
                    },
                },
            };
            cartao.Click += (_, _) =>
            {
                escolha = vertical;
                janela?.Close();
            };
            return cartao;
        }
    }

    /// <summary>Copia o link inteiro para a área de transferência, para ir para a conversa com o cliente.</summary>
    private void CopiarLinkMarca()
    {
        // With no open event or no link there is nothing to copy, and the method returns silently.
        var link = _contexto.Evento?.Config.LinkMarca;
        if (link is null) return;
        try
        {
            // Clipboard.SetText can throw COMException when another process holds the clipboard
            // open; the catch turns that into a hint to copy by hand instead of an error.
            System.Windows.Clipboard.SetText(link.Link);
            TxtStatusGeral.Text = "Link copiado. Cole na conversa com o seu cliente.";
        }
        catch (COMException)
        {
            TxtStatusGeral.Text = "Não deu para copiar agora. Selecione o link e copie com Ctrl+C.";
        }
    }

    /// <summary>
    /// Abre o WhatsApp com o recado do link pronto: sem número, o operador escolhe o contato na hora.
    /// </summary>
    private void MandarLinkMarcaWhatsApp()
    {
        var evento = _contexto.Evento;
        // The pattern binds link only when the event, its config and its link are all non-null.
        if (evento?.Config?.LinkMarca is not { } link) return;
        string recado = $"Olá! Personalize as telas da cabine de fotos do evento {evento.Nome} por este link: " +
                        $"{link.Link}\n\n" +
                        "Você escolhe logo, cores e textos vendo cada tela, testa com a câmera do seu celular e pode mandar a arte da moldura. " +
                        "Quando terminar, toque em Enviar.";
        // A wa.me URL with only a text parameter and no phone number lets WhatsApp ask for the
        // contact. EscapeDataString encodes the spaces, line breaks and the link's own ':' and '/'
        // so the whole message survives inside the query string.
        AbrirNoNavegador("https://wa.me/?text=" + Uri.EscapeDataString(recado), "WhatsApp");
    }

    /// <summary>
    /// Vê se o cliente enviou a personalização. Sem link ou com uma consulta já em andamento, só
    /// atualiza o que está na tela.
    /// </summary>
    private async Task ConsultarLinkMarcaAsync(bool avisar)
    {
        var link = _contexto.Evento?.Config.LinkMarca;
        // _consultandoMarca stops a second query from starting while one is still awaiting. That
        // call, and a call with no link or an empty code, only redraws the panel from the current
        // state.
        if (_consultandoMarca || link is null || string.IsNullOrEmpty(link.Codigo))
        {
            MostrarLinkMarca();
            return;
        }
        // The flag is set before the await and cleared in finally, so a query that throws does not
        // block every later query.
        _consultandoMarca = true;
        try
        {
            var resultado = await ServicoMarcaCliente.ConsultarAsync(Config, link.Codigo);
            if (resultado.Ok)
            {
                // The proposal is stored whatever avisar says. avisar only decides whether the
                // status line changes, so silent calls also leave a service error off the screen.
                _propostaMarca = resultado.Valor;
                if (avisar)
                    TxtStatusGeral.Text = resultado.Valor.Enviada
                        ? "O cliente já enviou a personalização."
                        : "O cliente ainda não enviou.";
            }
            else if (avisar)
                TxtStatusGeral.Text = resultado.Erro;
        }
        finally
        {
            _consultandoMarca = false;
            // MostrarLinkMarca runs on every outcome, success, error or exception, so the panel
            // reflects the newest _propostaMarca.
            MostrarLinkMarca();
        }
    }

    /// <summary>
    /// O operador abre o envio do cliente (ou o que ele fez até agora) e vê no editor de telas da cabine.
    /// Salvar aplica no evento; Cancelar não muda nada e apaga o que foi baixado sem uso.
    /// </summary>
    private async Task VerEAplicarMarcaAsync()
    {
        var evento = _contexto.Evento;
        var link = evento?.Config?.LinkMarca;
        if (link is null) return;
        // The button stays disabled through the query, the download and the editor, and finally
        // turns it back on, so one click cannot start a second download while the first is
        // running.
        BtnVerLinkMarca.IsEnabled = false;
        try
        {
            TxtStatusGeral.Text = "Buscando a personalização do cliente…";
            // The query is repeated here instead of reusing _propostaMarca, so the editor works on
            // the version the service holds right now.
            var consulta = await ServicoMarcaCliente.ConsultarAsync(Config, link.Codigo);
            if (!consulta.Ok)
            {
                TxtStatusGeral.Text = consulta.Erro;
                return;
            }
            var proposta = consulta.Valor;
            _propostaMarca = proposta;
            // The folder comes from the event captured at the start, so the downloaded files land
            // beside that event even if the cabin switches events later.
            var pasta = _contexto.Repositorio.Pasta(evento);
            TxtStatusGeral.Text = "Baixando os arquivos do cliente…";
            // Valor.PorVaga maps each slot key to its downloaded file. Valor.Criados lists the
            // files this download created, which are the only ones the cleanup calls below may
            // delete.
            var baixados = await ServicoMarcaCliente.BaixarAsync(Config, proposta, pasta);
            if (!baixados.Ok)
            {
                TxtStatusGeral.Text = baixados.Erro;
                MessageBox.Show(this, baixados.Erro, "Link do cliente", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var arquivos = baixados.Valor.PorVaga;
            var criados = baixados.Valor.Criados;
            // The comparison is by reference, so a reloaded copy of the same event also counts as
            // a change and nothing is applied.
            if (!ReferenceEquals(evento, _contexto.Evento))
            {
                // O evento da cabine mudou durante a busca; não grava no acervo errado. Mas apaga
                // o que acabou de baixar e nunca foi a resposta para esta consulta, para não acumular lixo.
                ApagarBaixadosSemUso(evento, criados, comMolduras: true);
                TxtStatusGeral.Text = "O evento mudou enquanto os arquivos do cliente baixavam. Nada foi aplicado: toque de novo no botão para ver o que o cliente fez.";
                return;
            }
            // Frames are the downloaded files whose slot key appears in MarcaCliente.VagasMoldura;
            // their count drives the extra hint and the closing question.
            var molduras = arquivos.Where(a => MarcaCliente.VagasMoldura.Contains(a.Key)).Select(a => a.Value).ToList();

            // Example: an unsent proposal, with EmPe null, no frames and blank notes, gives the
            // "até agora" sentence, then " Confira cada tela", then the Save and Cancel sentence.
            // Enviado is shown in local time.
            string dica =
                (proposta.Enviada ? $"Personalização enviada pelo cliente em {proposta.Enviado?.ToLocalTime():dd/MM 'às' HH:mm}." :
                                    "Personalização que o cliente fez até agora (ele ainda não tocou em Enviar).") +
                (link.EmPe is { } emPe ? $" O cliente viu só a tela {(emPe ? "vertical" : "horizontal")}: confira cada tela nessa posição" : " Confira cada tela") +
                " e toque em Salvar para aplicar. Cancelar não muda nada." +
                (molduras.Count > 0 ? $" Molduras do cliente: {molduras.Count}, na pasta \"Molduras do cliente\" do evento." : "") +
                (string.IsNullOrWhiteSpace(proposta.Observacoes) ? "" : "\nRecado do cliente: " + proposta.Observacoes);

            // The editor receives a delegate that runs MarcaCliente.Aplicar with the proposal, the
            // downloaded files and the link's VagasNaoEnviadas on the draft it is given.
            Evento evt = evento;
            var janela = new JanelaEditorTelas(this, _principal, _contexto.Repositorio, evt,
                rascunho => MarcaCliente.Aplicar(proposta, rascunho, arquivos, link.VagasNaoEnviadas), dica)
            { Owner = this };
            // EncerrarPrevia sits in finally so the main window's preview ends even if the editor
            // throws.
            try { janela.ShowDialog(); }
            finally { _principal.EncerrarPrevia(); }
            // Cancelling deletes every created file the event does not use, including the frames,
            // so a discarded review leaves nothing behind.
            if (!janela.Salvou)
            {
                ApagarBaixadosSemUso(evt, criados, comMolduras: true);
                TxtStatusGeral.Text = "Nada foi aplicado. A personalização do cliente continua no link.";
                return;
            }
            // VersaoAplicada is set before SalvarEvento so the saved event records which proposal
            // version it carries.
            link.VersaoAplicada = proposta.Versao;
            _contexto.SalvarEvento();
            // After a save, comMolduras is false: unused files go, but the client's frames stay in
            // "Molduras do cliente" for the operator to build templates from.
            ApagarBaixadosSemUso(evt, criados, comMolduras: false);
            // Depois de salvar, apaga as versões antigas que o evento não usa mais.
            ServicoMarcaCliente.ApagarArquivos(ServicoMarcaCliente.VersoesAntigas(pasta, link.Codigo, proposta.Versao, ArquivosEmUso(evt)));
            // Refreshes the event list so the saved change is shown.
            AtualizarEventos();
            // Only a proposal the client actually sent is marked applied on the service; an unsent
            // draft stays open for the client to keep editing.
            if (proposta.Enviada) await ServicoMarcaCliente.MarcarAplicadaAsync(Config, link.Codigo);
            Log.Info($"Personalização do cliente aplicada no evento {evt.Nome} (versão {proposta.Versao}).");
            TxtStatusGeral.Text = "Personalização do cliente aplicada. Vale a partir da próxima sessão.";
            // The question is asked only when frames arrived, and its wording switches between one
            // frame and several. Answering Yes opens the event's frames folder.
            if (molduras.Count > 0
                && MessageBox.Show(this,
                    $"{(molduras.Count == 1 ? "O cliente mandou 1 moldura. Ela está na pasta \"Molduras do cliente\" do evento.\n\n" : $"O cliente mandou {molduras.Count} molduras. Elas estão na pasta \"Molduras do cliente\" do evento.\n\n")}" +
                    "Para usar, crie um modelo novo com a arte em Eventos > Modelos deste evento.\n\nAbrir a pasta agora?",
                    "Molduras do cliente", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                AbrirPastaMolduras(pasta);
            // A silent query reloads _propostaMarca after applying, so the panel compares the new
            // VersaoAplicada with the service's state.
            await ConsultarLinkMarcaAsync(false);
        }
        catch (Exception excecao)
        {
            // Any failure in the flow, including from the editor or the final query, is logged and
            // shown on the status line; the finally block still re-enables the button.
            Log.Erro("Não foi possível abrir a personalização do cliente.", excecao);
            TxtStatusGeral.Text = "Não foi possível abrir a personalização do cliente: " + excecao.Message;
        }
        finally
        {
            BtnVerLinkMarca.IsEnabled = true;
            MostrarLinkMarca();
        }
    }

    /// <summary>
    /// Nomes de arquivo que o evento ainda usa na aparência das telas, sem diferença de maiúsculas.
    /// </summary>
    private static HashSet<string> ArquivosEmUso(Evento evento) => AparenciaTelas.ArquivosUsados(evento.Config)
        .Select(Path.GetFileName).Where(a => a.Length > 0)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Apaga os arquivos que o link baixou e que o evento não usa (salvar cancelado, evento mudado no
    /// meio). <paramref name="comMolduras"/> apaga também o que veio para a pasta "Molduras do cliente";
    /// sem ele, essas molduras ficam na pasta do evento.
    /// </summary>
    private static void ApagarBaixadosSemUso(Evento evento, IEnumerable<string> criados, bool comMolduras)
    {
        // Files count as in use by name alone, ignoring case and folder. Example: with criados
        // holding a used a.png, an unused b.png and "Molduras do cliente\m.png", and comMolduras
        // false, only b.png is deleted.
        var emUso = ArquivosEmUso(evento);
        var apagados = ServicoMarcaCliente.ApagarArquivos(
            criados.Where(c => !emUso.Contains(Path.GetFileName(c))
                               && (comMolduras || !string.Equals(Path.GetFileName(Path.GetDirectoryName(c)),
                                       "Molduras do cliente", StringComparison.OrdinalIgnoreCase))).ToList());
        // ApagarArquivos returns the number of files it removed, and a log line is written only
        // when at least one was deleted.
        if (apagados > 0) Log.Info($"Link do cliente: {apagados} arquivo(s) baixado(s) e sem uso apagado(s) da pasta do evento.");
    }

    /// <summary>Abre no explorador a pasta das molduras que o cliente mandou.</summary>
    private static void AbrirPastaMolduras(string pastaEvento)
    {
        // UseShellExecute hands the folder path to the shell, which opens it in Explorer. Only
        // Win32Exception and InvalidOperationException are caught and logged as warnings; any
        // other exception propagates.
        var pasta = Path.Combine(pastaEvento, "Molduras do cliente");
        try { Process.Start(new ProcessStartInfo(pasta) { UseShellExecute = true }); }
        catch (Exception excecao) when (excecao is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Aviso("Não foi possível abrir a pasta das molduras do cliente.", excecao);
        }
    }

    /// <summary>Apaga o link: o cliente não consegue mais abrir e a proposta some da nuvem.</summary>
    private async Task ApagarLinkMarcaAsync()
    {
        // The event is captured before the confirmation and the await, so the link code used below
        // belongs to the event the operator saw.
        var evento = _contexto.Evento;
        if (evento?.Config?.LinkMarca is not { } link) return;
        if (MessageBox.Show(this,
                "Apagar o link? O cliente não consegue mais abrir, e o que ele fez e mandou some da nuvem.\n\n" +
                "O que já foi aplicado no evento continua.",
                "Apagar o link do cliente", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // ApagarAsync returns null on success or an error message; on error the local link is left
        // untouched, so the operator can try again.
        var erro = await ServicoMarcaCliente.ApagarAsync(Config, link.Codigo);
        if (erro is not null)
        {
            TxtStatusGeral.Text = erro;
            return;
        }
        // O evento da cabine pode ter mudado durante o apagar: tira o link do evento certo.
        var paraGravar = EventoParaGravar(evento);
        // The code comparison keeps this from clearing a different link that was created on that
        // event in the meantime. A null from EventoParaGravar means the event could not be loaded,
        // and nothing is written.
        if (paraGravar is not null && paraGravar.Config.LinkMarca?.Codigo == link.Codigo)
        {
            paraGravar.Config.LinkMarca = null;
            GravarEvento(paraGravar);
        }
        // The cached proposal is cleared even when no event was rewritten, so the panel stops
        // showing the deleted link's state.
        _propostaMarca = null;
        TxtStatusGeral.Text = "Link do cliente apagado.";
        MostrarLinkMarca();
    }

    /// <summary>
    /// O evento a gravar: o aberto na cabine quando é o mesmo, senão o que está em disco.
    /// </summary>
    private Evento? EventoParaGravar(Evento evento)
    {
        // Same instance gives itself. The open event with the same Id but a different instance
        // gives the open one, so memory and disk don't diverge. Otherwise the event is loaded from
        // the repository, and a failed load is logged and returns null.
        if (ReferenceEquals(evento, _contexto.Evento)) return evento;
        if (_contexto.Evento is { } atual && atual.Id == evento.Id) return atual;
        try { return _contexto.Repositorio.Carregar(evento.Id); }
        catch (Exception excecao)
        {
            Log.Aviso($"Link do cliente: não foi possível abrir o evento {evento.Id}.", excecao);
            return null;
        }
    }

    /// <summary>Grava o evento pela cabine quando é o aberto; senão direto no repositório.</summary>
    private void GravarEvento(Evento evento)
    {
        // The open event is saved through the context; any other event goes straight to the
        // repository, where a failure is only logged.
        if (ReferenceEquals(evento, _contexto.Evento))
        {
            _contexto.SalvarEvento();
            return;
        }
        try { _contexto.Repositorio.Salvar(evento); }
        catch (Exception excecao)
        {
            Log.Erro($"Link do cliente: falha ao salvar o evento {evento.Id}.", excecao);
        }
    }

    /// <summary>
    /// Rebuilds one seconds field per pose. The count starts at 3, rises to the largest
    /// FotosPorSessao among the event's arts, and is clamped to 1–10; for example, arts with 4 and
    /// 6 photos give 6 fields, and no arts give 3.
    /// </summary>
    private void PreencherPoses()
    {
        PainelPoses.Children.Clear();
        var evento = _contexto.Evento;
        if (evento is null) return;
        var config = evento.Config;
        int necessarias = 3;
        foreach (var arte in evento.Artes)
        {
            // An art whose CalcularLayout throws is ignored and keeps the current count.
            try { necessarias = Math.Max(necessarias, arte.CalcularLayout().FotosPorSessao); }
            catch { /* arte sem layout não aumenta o número de poses */ }
        }
        necessarias = Math.Clamp(necessarias, 1, 10);
        for (int pose = 1; pose <= necessarias; pose++)
        {
            int indice = pose - 1;
            // A missing entry or a zero shows as an empty field, meaning no time set for that
            // pose.
            string texto = indice < config.SegundosPorPose.Count && config.SegundosPorPose[indice] > 0
                ? config.SegundosPorPose[indice].ToString() : "";
            var campo = new TextBox { Width = 64, Text = texto, HorizontalContentAlignment = HorizontalAlignment.Center };
            // indice is declared inside the loop, so each handler keeps its own pose. Example:
            // with [5], typing 8 in the third field pads to [5,0,8]; clearing it gives [5,0,0],
            // trimmed to [5]. Text that does not parse becomes 0, and numbers are clamped to 0–60.
            campo.TextChanged += (_, _) =>
            {
                while (config.SegundosPorPose.Count <= indice) config.SegundosPorPose.Add(0);
                config.SegundosPorPose[indice] = int.TryParse(campo.Text.Trim(), out int s) ? Math.Clamp(s, 0, 60) : 0;
                // Poses sem tempo no fim não prendem nada: a lista volta a guardar só o que vale.
                while (config.SegundosPorPose.Count > 0 && config.SegundosPorPose[^1] == 0)
                    config.SegundosPorPose.RemoveAt(config.SegundosPorPose.Count - 1);
            };
            var bloco = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 18, 6) };
            bloco.Children.Add(new TextBlock
            {
                Text = $"{pose}ª pose", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), Foreground = (System.Windows.Media.Brush)FindResource("TextoFraco"),
                FontSize = 15
            });
            bloco.Children.Add(campo);
            PainelPoses.Children.Add(bloco);
        }
    }

    /// <summary>
    /// Senha da galeria: vale enquanto o operador escreve, desde que seja aceita; a caixa mostra o aviso
    /// quando ainda não é.
    /// </summary>
    private void IniciarSenhaGaleria()
    {
        // Text is stored only when Nuvem.SenhaGaleriaAceita passes, and blank text becomes null.
        // Rejected text leaves the previous password in the config, and the warning explains which
        // one still applies.
        TxtSenhaGaleria.TextChanged += (_, _) =>
        {
            if (_mostrandoSenhaGaleria || _configSenhaGaleria is not { } config) return;
            var digitada = TxtSenhaGaleria.Text;
            if (Nuvem.SenhaGaleriaAceita(digitada))
                config.SenhaGaleria = string.IsNullOrWhiteSpace(digitada) ? null : digitada;
            AtualizarAvisoSenhaGaleria(digitada, config.SenhaGaleria);
        };
    }

    /// <summary>
    /// The flag is raised while the box is filled from the config so the TextChanged handler
    /// doesn't write the same value back. finally clears it even if setting the text throws.
    /// </summary>
    private void MostrarSenhaGaleria(ConfigEvento? config)
    {
        _configSenhaGaleria = config;
        _mostrandoSenhaGaleria = true;
        try { TxtSenhaGaleria.Text = config?.SenhaGaleria ?? ""; }
        finally { _mostrandoSenhaGaleria = false; }
        AtualizarAvisoSenhaGaleria(TxtSenhaGaleria.Text, config?.SenhaGaleria);
    }

    /// <summary>
    /// First case: the stored password itself fails the check and the box still shows it exactly.
    /// Otherwise, a typed value that fails gets a message that depends on whether a password is
    /// stored. A passing value clears and collapses the warning.
    /// </summary>
    private void AtualizarAvisoSenhaGaleria(string digitada, string? valendo)
    {
        string? aviso = null;
        if (!Nuvem.SenhaGaleriaAceita(valendo) && string.Equals(digitada, valendo, StringComparison.Ordinal))
            aviso = "A senha deste evento é curta demais: troque por uma com pelo menos " +
                    "6 letras ou números.";
        else if (!Nuvem.SenhaGaleriaAceita(digitada))
            aviso = string.IsNullOrWhiteSpace(valendo)
                ? "A senha precisa ter pelo menos 6 letras ou números. Até lá, a galeria fica sem senha."
                : "A senha precisa ter pelo menos 6 letras ou números. Até lá, continua valendo a senha anterior.";
        TxtAvisoSenhaGaleria.Text = aviso ?? "";
        TxtAvisoSenhaGaleria.Visibility = aviso is null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---------- Tamanho real da tela (operador)

    /// <summary>
    /// A janela nasce na área de trabalho do monitor da cabine (descontando a barra de tarefas), sem ficar
    /// grande demais para caber, e se reorganiza quando muda de tamanho.
    /// </summary>
    private void IniciarAjusteATela()
    {
        // The initial fit runs once. The handlers then switch the compact menu on width and the
        // low tab mode below 720 of height, ignoring zero heights seen during layout.
        AjustarJanelaATela(this, _principal, LarguraIdeal, AlturaIdeal, maximizarSePequena: true);
        SizeChanged += (_, e) => AjustarAoTamanho(e.NewSize.Width);
        // Telas baixas (notebook): as abas ficam no modo baixo.
        SizeChanged += (_, e) => VisualPainel.SetBaixa(Abas,
            e.NewSize.Height > 0 && e.NewSize.Height < 720);
        // A grade da câmera desce os ajustes da foto para baixo do preview quando a janela aperta.
        GradeCamera.SizeChanged += (_, e) => AjustarGradeCamera(e.NewSize.Width);
        // As etapas da cabine se ajustam à largura disponível.
        GradeEtapasExterna.SizeChanged += (_, e) => AjustarEtapas(e.NewSize.Width);
    }

    /// <summary>
    /// Posiciona uma janela na área de trabalho da tela de referência: folga de 8 dp das bordas, tamanho
    /// ideal limitado ao que cabe, centralizada. <paramref name="maximizarSePequena"/> maximiza a janela
    /// quando a área é menor que o tamanho ideal.
    /// </summary>
    internal static void AjustarJanelaATela(Window janela, Window? referencia, double larguraIdeal,
                                            double alturaIdeal, bool maximizarSePequena)
    {
        // Nothing is done under AutoTeste, or when the window is not in the Normal state. A
        // successful run sets WindowStartupLocation to Manual, so later calls on the same window
        // also return here.
        if (MainWindow.AutoTeste != null || janela.WindowStartupLocation == WindowStartupLocation.Manual
            || janela.WindowState != WindowState.Normal) return;
        try
        {
            // The handle is zero when there is no reference or it has not been shown yet, and then
            // the primary screen is used.
            IntPtr alvo = referencia is null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(referencia).Handle;
            System.Windows.Forms.Screen? tela = alvo != IntPtr.Zero ? System.Windows.Forms.Screen.FromHandle(alvo) : System.Windows.Forms.Screen.PrimaryScreen;
            if (tela is null) return;
            // WorkingArea excludes the taskbar, and its numbers are device pixels.
            System.Drawing.Rectangle area = tela.WorkingArea;
            // A área da tela vem em pixels físicos; o WPF trabalha em unidades independentes de DPI.
            var fonte = referencia is null ? null : PresentationSource.FromVisual(referencia);
            System.Windows.Media.Matrix digitalizarParaWpf;
            // TransformFromDevice converts device pixels to WPF units; without a composition
            // target the matrix is built from the DPI scale. At 150%, a 1920-pixel-wide area
            // becomes 1280 units.
            if (fonte?.CompositionTarget is not null)
            {
                digitalizarParaWpf = fonte.CompositionTarget.TransformFromDevice;
            }
            else
            {
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(referencia ?? janela);
                digitalizarParaWpf = new System.Windows.Media.Matrix(1.0 / dpi.DpiScaleX, 0, 0, 1.0 / dpi.DpiScaleY, 0, 0);
            }
            Point origem = digitalizarParaWpf.Transform(new Point(area.Left, area.Top));
            Point medida = digitalizarParaWpf.Transform(new Point(area.Width, area.Height));
            // 16 units of slack means 8 on each side. The usable size never drops below 320 by
            // 300, even on tiny screens.
            const double folga = 16;
            double larguraUtil = Math.Max(320, medida.X - folga);
            double alturaUtil = Math.Max(300, medida.Y - folga);
            // MinWidth and MinHeight are lowered to the usable size so a larger minimum cannot
            // push the window past the screen.
            janela.MinWidth = Math.Min(janela.MinWidth, larguraUtil);
            janela.MinHeight = Math.Min(janela.MinHeight, alturaUtil);
            // Example: ideal 1400 by 900 in a 1280 by 720 area gives a usable 1264 by 704, so the
            // window is 1264 by 704 at origin plus 8. Since 1280 is below 1416, it is also
            // maximised when maximizarSePequena is set.
            janela.Width = Math.Min(larguraIdeal, larguraUtil);
            janela.Height = Math.Min(alturaIdeal, alturaUtil);
            janela.WindowStartupLocation = WindowStartupLocation.Manual;
            janela.Left = origem.X + Math.Max(0, (medida.X - janela.Width) / 2);
            janela.Top = origem.Y + Math.Max(0, (medida.Y - janela.Height) / 2);
            if (maximizarSePequena && (medida.X < larguraIdeal + folga || medida.Y < alturaIdeal + folga))
                janela.WindowState = WindowState.Maximized;
        }
        catch (Exception excecao)
        {
            Log.Aviso("Não foi possível ajustar a janela ao tamanho da tela; abrindo maximizada.", excecao);
            // If sizing fails, the window opens maximised instead, and a failure there is
            // swallowed.
            try { janela.WindowState = WindowState.Maximized; } catch (Exception) { }
        }
    }

    /// <summary>
    /// Work is done only when the width crosses LarguraMenuCompacto; _menuCompacto remembers the
    /// last mode, so repeated size events in the same mode return early.
    /// </summary>
    private void AjustarAoTamanho(double largura)
    {
        if (largura <= 0) return;
        bool compacto = largura < LarguraMenuCompacto;
        if (_menuCompacto == compacto) return;
        _menuCompacto = compacto;
        // In compact mode each tab's tooltip shows its header, and the tooltips are removed again
        // when leaving compact mode.
        Abas.Tag = compacto ? "compacto" : null;
        // Abas em ícone no compacto: o ToolTip mostra o nome.
        foreach (var aba in Abas.Items.OfType<TabItem>())
            aba.ToolTip = compacto ? aba.Header : null;
        TxtBloquearRodape.Visibility = compacto ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Abaixo de 820 de largura os ajustes da foto descem para baixo do preview; só voltam para o lado
    /// a partir de 860, para não piscar na beirada.
    /// </summary>
    private void AjustarGradeCamera(double largura)
    {
        // A zero width seen during layout is ignored.
        if (largura <= 0) return;
        // The test depends on the current mode: side by side it stacks below 820, while stacked it
        // compares against 860. The early return skips relayout when the mode does not
        // change.
        bool empilhar = _gradeCameraEmpilhada ? largura < 860 : largura < 820;
        if (empilhar == _gradeCameraEmpilhada) return;
        _gradeCameraEmpilhada = empilhar;
        // Stacked: the settings panel moves to row 1 and spans both columns, and the settings
        // column collapses to zero width and zero minimum. Side by side: the panel returns to row
        // 0, column 1, and the column gets 400 units.
        if (empilhar)
        {
            Grid.SetRow(PainelAjustesFoto, 1);
            Grid.SetColumn(PainelAjustesFoto, 0);
            Grid.SetColumnSpan(PainelAjustesFoto, 2);
            PainelAjustesFoto.Margin = new Thickness(0, 8, 0, 0);
            ColunaAjustes.MinWidth = 0;
            ColunaAjustes.Width = new GridLength(0);
        }
        else
        {
            Grid.SetRow(PainelAjustesFoto, 0);
            Grid.SetColumn(PainelAjustesFoto, 1);
            Grid.SetColumnSpan(PainelAjustesFoto, 1);
            PainelAjustesFoto.Margin = new Thickness(28, 0, 0, 0);
            ColunaAjustes.Width = new GridLength(400);
        }
    }
}
