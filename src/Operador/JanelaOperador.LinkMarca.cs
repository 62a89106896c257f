/*
 * Manages the event's client customisation link: creating it through ServicoMarcaCliente, copying,
 * sending and opening it, checking what the client has done, and showing its state.
 * IniciarLinkMarca attaches the handlers and also checks silently each time the link tab is
 * selected. The link is kept in the event's Config.LinkMarca and the last fetched proposal in
 * _propostaMarca. MostrarLinkMarca turns these and the current UTC time into label text and button
 * visibility, and it is called again after every change. CriarLinkMarcaAsync can still be running
 * when the current event changes, so it writes the result to the event that EventoParaGravar
 * resolves.
 */
using System.Windows;
using Cabine.App.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;

namespace Cabine.App.Operador;

public partial class JanelaOperador
{
    private void IniciarLinkMarca()
    {
        BtnCriarLinkMarca.Click += async (_, _) => await CriarLinkMarcaAsync();
        BtnCopiarLinkMarca.Click += (_, _) => CopiarLinkMarca();
        BtnWhatsLinkMarca.Click += (_, _) => MandarLinkMarcaWhatsApp();
        BtnAbrirLinkMarca.Click += (_, _) =>
        {
            var link = _contexto.Evento?.Config.LinkMarca;
            if (link is not null) AbrirNoNavegador(link.Link, "Link do cliente");
        };
        // The check button passes avisar: true, while the silent tab check passes false.
        BtnConferirLinkMarca.Click += async (_, _) => await ConsultarLinkMarcaAsync(avisar: true);
        BtnVerLinkMarca.Click += async (_, _) => await VerEAplicarMarcaAsync();
        BtnApagarLinkMarca.Click += async (_, _) => await ApagarLinkMarcaAsync();

        // Ao abrir a aba do ajuste, consulta a nuvem em silêncio: se o cliente já
        // enviou, o aviso aparece sozinho.
        Abas.SelectionChanged += async (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors inside the tabs. Only events
            // raised by Abas itself that land on AbaMarca start the check.
            if (!ReferenceEquals(e.Source, Abas) || !ReferenceEquals(Abas.SelectedItem, AbaMarca)) return;
            await ConsultarLinkMarcaAsync(avisar: false);
        };
    }

    /// Mostra o estado do link do cliente.
    private void MostrarLinkMarca()
    {
        LinkMarcaCliente? link = _contexto.Evento?.Config.LinkMarca;
        // A null link, a null code and an empty code all count as no link.
        bool temLink = link?.Codigo?.Length > 0;
        // A proposta só vale para o link desta cabine: de outro evento (ou de antes
        // de "Limpar esse link"), outro cavalo.
        PropostaMarca? proposta = temLink && _propostaMarca?.Codigo == link!.Codigo
            ? _propostaMarca
            : null;

        TxtLinkMarca.Text = link?.Link ?? "";
        TxtLinkMarca.Visibility = temLink ? Visibility.Visible : Visibility.Collapsed;
        foreach (var botao in new[] { BtnCopiarLinkMarca, BtnWhatsLinkMarca, BtnAbrirLinkMarca, BtnConferirLinkMarca, BtnApagarLinkMarca })
            botao.Visibility = temLink ? Visibility.Visible : Visibility.Collapsed;

        // The link is expired when the proposal says so or when the validity time, compared in
        // UTC, has passed.
        bool vencido = temLink && (proposta?.Vencido == true || link!.Validade < DateTime.UtcNow);
        // Por um tempo depois da validade ainda dá para ver e aplicar a proposta.
        DateTime limite = temLink ? link!.Validade.Add(FolgaLinkVencido) : DateTime.MinValue;
        // During the FolgaLinkVencido window after expiry, the proposal can still be viewed and
        // applied.
        bool aplicarAinda = vencido && DateTime.UtcNow < limite;
        // Counts as applied if the proposal says so, or if its version is positive and not newer
        // than VersaoAplicada. For example, version 3 against VersaoAplicada 3 counts as applied;
        // version 4 does not.
        bool jaAplicada = proposta is not null && (proposta.Aplicada || (proposta.Versao > 0 && proposta.Versao <= link!.VersaoAplicada));

        BtnCriarLinkMarca.Content = temLink ? "Criar um link novo" : "Criar link para o cliente";
        // Creating a link is offered when there is none, when the link has expired, or once its
        // proposal has been applied.
        BtnCriarLinkMarca.Visibility = !temLink || vencido || jaAplicada ? Visibility.Visible : Visibility.Collapsed;
        // Viewing needs a proposal with content (version above 0) that has not been applied, and a
        // link that is either active or still inside the grace window.
        BtnVerLinkMarca.Visibility = proposta is not null && (proposta.Versao > 0) && (!vencido || aplicarAinda) && !jaAplicada
            ? Visibility.Visible
            : Visibility.Collapsed;
        BtnVerLinkMarca.Content = proposta?.Enviada == true
            ? "Ver e aplicar o que o cliente enviou"
            : "Ver o que o cliente já fez";

        // The switch below takes the first arm that matches, so order matters. An expired link
        // inside the grace window with an unapplied proposal gets the grace message. An expired
        // link whose proposal was already applied hits the plain expired arm before the applied
        // arm.
        string validade = temLink ? link!.Validade.ToLocalTime().ToString("dd/MM") : "";
        (TxtLinkMarcaSituacao.Text, TxtLinkMarcaSituacao.Foreground) = (
            temLink, proposta, vencido) switch
            {
                (false, _, _) => ("Nenhum link criado para este evento.", TextoNormalLink),
                // Dá para ver e aplicar por pouco tempo depois de vencer; daqui a
                // pouco a proposta some da nuvem.
                (_, { Versao: > 0 }, true) when aplicarAinda && !jaAplicada => (
                    $"O link venceu em {validade}: o cliente não consegue mais mexer. Até {limite.ToLocalTime():dd/MM} ainda dá para ver e aplicar o que ele fez; depois, isso some da nuvem.",
                    TextoAtencao),
                (_, _, true) => ("O link venceu em " + validade + ". Crie um novo para o cliente.", TextoAtencao),
                (_, null, _) => ("Link criado. Vale até " + validade + ". Toque em \"Ver se o cliente já enviou\" para atualizar.", TextoNormalLink),
                _ when jaAplicada => ("A personalização do cliente já foi aplicada neste evento.", TextoOk),
                (_, { Enviada: true }, _) =>
                    ($"O cliente enviou em {proposta!.Enviado?.ToLocalTime():dd/MM 'às' HH:mm}. Confira e aplique.", TextoOk),
                (_, { Versao: > 0 }, _) =>
                    ("O cliente está personalizando, mas ainda não tocou em Enviar. Você já pode ver o que ele fez.", TextoNormalLink),
                _ => ("Aguardando o cliente abrir o link. Vale até " + validade + ".", TextoNormalLink),
            };
        // If any file was left out of the link, that notice replaces the usual validity hint.
        TxtLinkMarcaDica.Text = link?.VagasNaoEnviadas.Count > 0
            ? "Algum arquivo atual do evento era grande demais para o link (mais de 15 MB): o cliente não vê esse arquivo, e ele continua no evento se o cliente não mandar outro."
            : "O link vale 60 dias. Ele mostra só " + DescreverTelaDoLink(link) + ".";
    }

    /// Como descrever no aviso a tela que o link mostra.
    private static string DescreverTelaDoLink(LinkMarcaCliente? link) => link?.EmPe switch
    {
        true => "a tela vertical que você escolheu",
        false => "a tela horizontal que você escolheu",
        null => "a posição de tela que você escolheu ao criar",
    };

    private async Task CriarLinkMarcaAsync()
    {
        Evento? evento = _contexto.Evento;
        if (evento is null) return;
        // The previous code is carried forward only when it is non-empty, and in that case the
        // replacement must be confirmed first.
        string? codigoAnterior = evento.Config.LinkMarca?.Codigo is { Length: > 0 } codigo ? codigo : null;
        if (codigoAnterior is not null && System.Windows.MessageBox.Show(this,
                "Este evento já tem um link. O link novo começa do visual atual do evento, e o antigo fica travado: quem abrir o antigo vê o aviso para pedir o novo.\n\nCriar um link novo?",
                "Link do cliente",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Em pé ou deitado: o cliente personaliza a tela que vai aparecer.
        TipoEquipamento tipo = evento.Config.Equipamento ?? Config.TipoPadrao;
        // The event's own equipment type takes precedence over the default. A null answer to the
        // orientation question cancels before anything is disabled.
        bool? emPeLink = PerguntarFormatoLink(evento, tipo);
        if (emPeLink is not { } emPe) return;
        // Disabled so a second creation cannot start while this one is awaited. The finally block
        // re-enables it on every exit, including the early returns.
        BtnCriarLinkMarca.IsEnabled = false;
        TxtStatusGeral.Text = "Criando o link do cliente…";
        try
        {
            // A tela do cliente é a área útil do visual escolhido, na orientação
            // em que ele vai aparecer (em pé ou deitado).
            (double larguraDesenho, double alturaDesenho) = _principal.TamanhoDesenhoTela;
            // If the current drawing's orientation differs from the chosen one, fixed sizes are
            // used instead; for example, a 1920×1080 drawing with emPe true becomes 1080×1920. A
            // square drawing counts as horizontal, so it is replaced when emPe is true.
            if (alturaDesenho > larguraDesenho != emPe)
                (larguraDesenho, alturaDesenho) = emPe ? (1080, 1920) : (1920, 1080);
            string nomeEquip = TiposEquipamento.Nome(tipo);
            var dimensoesTela = new List<(string Nome, int Largura, int Altura)>
            {
                ($"{nomeEquip} (tela {(emPe ? "vertical" : "horizontal")})", (int)Math.Round(larguraDesenho), (int)Math.Round(alturaDesenho)),
            };
            // The client name comes from the licence data and is empty when there is none.
            string cliente = _contexto.Licenca.Avaliacao.Dados?.Cliente ?? "";
            ResultadoMarca<LinkMarcaCliente> resultado = await ServicoMarcaCliente.CriarAsync(
                Config, evento, _contexto.Repositorio.Pasta(evento), cliente, dimensoesTela, emPe,
                MarcaCliente.NomeEquipamento(tipo),
                codigoAnterior, default);
            // On failure the error appears in both the status line and a warning box, and nothing
            // is stored.
            if (!resultado.Ok)
            {
                TxtStatusGeral.Text = resultado.Erro;
                System.Windows.MessageBox.Show(this, resultado.Erro, "Link do cliente", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Do próprio catálogo de eventos, guardado na hora: se o operador
            // trocar de evento enquanto o link sobe, o link aterrissa no evento
            // certo.
            Evento? destino = EventoParaGravar(evento);
            if (destino is null)
            {
                TxtStatusGeral.Text = "Não deu para guardar o link: o evento não foi encontrado. Crie o link de novo.";
                return;
            }
            destino.Config.LinkMarca = resultado.Valor;
            // The old proposal belonged to the previous code, so it is cleared.
            _propostaMarca = null;
            GravarEvento(destino);
            // When the target is no longer the current event, the message names the event that
            // received the link.
            TxtStatusGeral.Text = ReferenceEquals(destino, _contexto.Evento)
                ? "Link criado. Copie ou mande pelo WhatsApp para o seu cliente."
                : "Link criado e guardado no evento \"" + destino.Nome + "\".";
            // An immediate silent check that applies nothing.
            await ConsultarLinkMarcaAsync(avisar: false);
        }
        finally
        {
            BtnCriarLinkMarca.IsEnabled = true;
            // Redrawn on every exit so the buttons match whatever link is now stored.
            MostrarLinkMarca();
        }
    }
}
