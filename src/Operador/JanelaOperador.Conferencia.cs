/*
 * Builds the operator's pre-event checklist from the live state of the event, camera, printer,
 * paper, cloud, local photo server, licence and effects, and draws a summary card above it.
 * MontarConferencia adds one ItemConferencia per check in a fixed order, reading `_contexto`,
 * `Config` and window fields such as `_temRedeLocal` and `_iaPessoasNoComputador`. It hands the
 * internet and offline-fallback checks to AdicionarInternetEPlanoB. CriarResumoConferencia then
 * turns the finished list into the "X de Y" card and progress bar. Each item carries a status (Ok,
 * Atencao or Neutro), the tab it opens, and sometimes an extra action button.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Cabine.App.Camera;
using Cabine.Core.Efeitos;
using Cabine.Core.Eventos;
using Cabine.Core.Licencas;

namespace Cabine.App.Operador;

public partial class JanelaOperador
{
    /// <summary>
    /// Monta a lista de conferência a partir do estado real do programa: evento, câmera, licença,
    /// impressora, papel, efeitos e compartilhamento.
    /// </summary>
    private List<ItemConferencia> MontarConferencia()
    {
        // Items are appended in display order, so moving a block here moves its row in the
        // checklist.
        var itens = new List<ItemConferencia>();
        var evento = _contexto.Evento;

        // With no event loaded only this warning is added, and `config` below stays null. The
        // printer and paper rows still appear because the print-off test needs a non-null config.
        if (evento is null)
        {
            itens.Add(new ItemConferencia("Evento", "Nenhum evento em uso. Escolha um evento na lista acima ou toque em \"+ Preparar um evento novo\".",
                SituacaoItem.Atencao, null));
        }
        else
        {
            // The count drives both status and wording: 0 gives a warning, 1 the singular
            // sentence, 3 gives "3 modelos aparecem…".
            var artes = evento.ArtesAtivas.Count();
            itens.Add(artes > 0
                ? new ItemConferencia("Modelos", artes == 1 ? "1 modelo aparece para o convidado." : $"{artes} modelos aparecem para o convidado.", SituacaoItem.Ok, null)
                : new ItemConferencia("Modelos", "Nenhum modelo visível para o convidado. Adicione uma arte ou crie um layout no editor.", SituacaoItem.Atencao, null));
        }

        var camera = _contexto.Camera;
        // The simulated camera is tested first, so a test camera is always a warning even if it
        // reports itself ready.
        if (camera is CameraSimulada)
        {
            itens.Add(new ItemConferencia("Câmera", "Câmera de teste em uso: as fotos são de exemplo.", SituacaoItem.Atencao, AbaCamera));
        }
        else if (camera.Estado == EstadoCamera.Pronta)
        {
            // A blank or whitespace name falls back to plain "Conectada." instead of printing an
            // empty name.
            itens.Add(new ItemConferencia("Câmera", string.IsNullOrWhiteSpace(camera.Nome) ? "Conectada." : "Conectada: " + camera.Nome + ".", SituacaoItem.Ok, AbaCamera));
        }
        else
        {
            // The camera's own warning text wins; the generic USB hint is used only when Aviso is
            // null.
            itens.Add(new ItemConferencia("Câmera", camera.Aviso ?? "Câmera não conectada. Ligue a câmera e confira o cabo USB.", SituacaoItem.Atencao, AbaCamera));
        }

        // Entrega só digital ou só impressa: aviso neutro a lembrar o que este evento deixa de
        // fora (o resto da conferência continua valendo abaixo).
        var config = evento?.Config;
        // Full delivery adds nothing here; only the digital-only and print-only modes get this
        // neutral reminder.
        if (config is not null && config.TipoEntrega != TipoEntrega.Completa)
        {
            itens.Add(new ItemConferencia("Tipo de entrega", config.TipoEntrega == TipoEntrega.SoDigital
                ? "Só digital: sem impressora e sem aviso de papel. Confere a internet, a nuvem, o QR code e o plano B sem internet."
                : "Só impressa: sem QR code nem e-mail na tela final.", SituacaoItem.Neutro, AbaCompartilhar));
        }

        // Impressão desligada de verdade neste evento = uma linha informativa, não um erro.
        if (config is not null && !config.UsaImpressao)
        {
            // Printing is off for this event, so there is no printer or paper status. The neutral
            // line appears only when printed delivery is still flagged; otherwise nothing is added
            // for the printer.
            if (config?.EntregaImpressa == true)
            {
                itens.Add(new ItemConferencia("Impressora", "Impressão desligada neste evento (só QR code).", SituacaoItem.Neutro, AbaCompartilhar));
            }
        }
        else
        {
            // This branch also runs when there is no event (config null), so the printer's last
            // known status is always checked unless an event turns printing off.
            var status = _contexto.Impressao.UltimoStatus;
            itens.Add(new ItemConferencia("Impressora", status.Mensagem, status.Ok ? SituacaoItem.Ok : SituacaoItem.Atencao, AbaImpressora));

            // Tirinha neste evento (2x6 em folha de 4x6): a folha é cortada no meio depois de
            // impressa. Sem a confirmação do corte nesta impressora, as tirinhas ficam guardadas
            // na fila em vez de sair com risco de ficarem inteiras.
            if (evento is not null && evento.ArtesAtivas.Any(a => Cabine.Core.Layout.Formatos.UsaCorteDuasPolegadas(a.Formato)))
            {
                // A row is added only when this call returns false; any other result adds nothing.
                if (CorteTirinhaGuardado() == false)
                {
                    itens.Add(new ItemConferencia("Tirinha", "Corte da tirinha NÃO confirmado nesta impressora: sem a confirmação, as tirinhas ficam guardadas na fila (nunca saem inteiras). Imprima a 'Página de teste: tirinha' e confirme (1 minuto).", SituacaoItem.Atencao, AbaImpressora));
                }
            }

            // The count reported by the driver takes precedence; the program's own paper counter
            // is the fallback when no driver reading exists.
            var papel = Config.Papel;
            var lidoDoDriver = _principal.LeituraDnpAtual;
            var restantes = lidoDoDriver?.Restantes ?? papel.Restantes;
            // The origin text tells the operator which of the two sources produced the number
            // above.
            var origem = lidoDoDriver is not null ? "lido da DNP" : "contado pelo programa";
            var texto = $"Restam cerca de {restantes} impressões ({origem}).";
            if (config is not null && config.MaxImpressoesEvento > 0)
            {
                // Clamped at zero, so an event with limit 200 and 230 prints already done shows
                // "faltam 0" rather than a negative number.
                var falta = Math.Max(0, config.MaxImpressoesEvento - _contexto.Estado.TotalImpressoes);
                texto += $" Limite do evento: faltam {falta}.";
            }
            // The warning is inclusive: with a threshold of 50, exactly 50 sheets left already
            // shows Atencao.
            itens.Add(new ItemConferencia("Papel", texto, restantes <= papel.AvisarQuandoRestar ? SituacaoItem.Atencao : SituacaoItem.Ok, AbaImpressora));
        }

        // Entrega SÓ impressa: a foto na mão é a entrega, não há QR nem e-mail. Só informa
        // isso; a impressão (item acima) é o que vale para este evento.
        if (config is not null && !config.EntregaDigital)
        {
            // The delivery row's branches are exclusive and checked in order: print-only, QR off,
            // cloud, then the local Wi-Fi server. With no event, config is null and the first two
            // are skipped.
            itens.Add(new ItemConferencia("Entrega da foto", "Só impressa: o convidado leva a foto impressa (sem QR code nem e-mail).", SituacaoItem.Neutro, AbaCompartilhar));
        }
        else if (config is not null && !config.QrLigado)
        {
            itens.Add(new ItemConferencia("Entrega da foto", "QR code desligado neste evento.", SituacaoItem.Neutro, AbaCompartilhar));
        }
        else if (_contexto.Nuvem.Ativa)
        {
            // Photos still waiting to upload turn the cloud row into a warning; zero pending means
            // the link works at once.
            var pendentes = _contexto.Nuvem.Pendentes;
            itens.Add(new ItemConferencia(
                "Entrega da foto",
                pendentes == 0 ? "Pela nuvem: o link abre na hora." : "Pela nuvem: " + Cabine.Core.Infra.Plural.Fotos(pendentes) + " esperando internet para subir.",
                pendentes == 0 ? SituacaoItem.Ok : SituacaoItem.Atencao, AbaCompartilhar));
        }
        else
        {
            // The port warning is fetched up front because two of the branches below use it.
            var aviso = AvisoPortaQr();
            var servidor = _contexto.ServidorFotos;
            // A local failure counts only when a server object exists, is not running and has a
            // reason. A missing server, or a stopped one with no reason, still reaches the "OK"
            // branch.
            var erroLocal = servidor is not null && !servidor.Rodando && servidor.Motivo is not null;
            if (!_temRedeLocal)
            {
                // No local network outranks a server error, since the QR cannot work either way.
                itens.Add(new ItemConferencia("Entrega da foto", "Sem rede: o QR code não funciona. Ligue o roteador ou use a entrega pela nuvem.", SituacaoItem.Atencao, AbaCompartilhar));
            }
            else if (erroLocal)
            {
                itens.Add(new ItemConferencia("Entrega da foto", aviso, SituacaoItem.Atencao, AbaCompartilhar));
            }
            else
            {
                // On success the port warning, if any, is appended to the OK text without changing
                // its status.
                itens.Add(new ItemConferencia("Entrega da foto", "Pelo Wi-Fi do equipamento: o celular precisa estar na mesma rede." + (aviso is null ? "" : " " + aviso), SituacaoItem.Ok, AbaCompartilhar));
            }
        }

        // Internet e plano B sem internet: só quando há entrega digital neste evento.
        if (config is not null && config.EntregaDigital)
        {
            // Events without digital delivery, and the no-event case, skip the internet and
            // offline-fallback rows entirely.
            AdicionarInternetEPlanoB(itens, config);
        }

        // Foto por e-mail: só funciona pela nuvem (o link da foto na nuvem é que vai por e-mail).
        var emailLigado = config is not null && (config.EmailLigado || config.EmailDoCadastroLigado);
        // E-mail is considered on if either e-mail option is on. Without the cloud it becomes a
        // warning, because the e-mail carries the cloud link.
        if (emailLigado && !_contexto.Nuvem.Ativa)
        {
            itens.Add(new ItemConferencia("Foto por e-mail", "O e-mail está ligado neste evento, mas a entrega pela nuvem não: o botão E-mail não aparece. Ligue a nuvem ou desmarque o e-mail.", SituacaoItem.Atencao, AbaCompartilhar));
        }
        else if (emailLigado)
        {
            // Queued e-mails do not lower the status; this row stays Ok whatever the queue size.
            var naFila = _contexto.Nuvem.EmailsNaFila;
            itens.Add(new ItemConferencia("Foto por e-mail",
                naFila == 0 ? "O convidado pode receber o link da foto por e-mail." : Cabine.Core.Infra.Plural.Emails(naFila) + " na fila, esperando a foto subir.", SituacaoItem.Ok, AbaCompartilhar));
        }

        // QR code na foto IMPRESSA aponta para a foto digital do convidado. Se alguma arte do
        // evento pede a impressão, confere se a entrega digital está de pé: com "QR code desligado"
        // a foto sai com o código apontando para lugar nenhum.
        if (evento is not null && evento.Config.UsaImpressao)
        {
            // Checked only when at least one active artwork places a QR code. The helper returns
            // null when the printed code will resolve, or else a warning text.
            if (evento.ArtesAtivas.Any(a => a.Qrs.Count > 0))
            {
                var avisoQr = Cabine.App.Compartilhar.QrDoLayout.Aviso(_contexto, evento);
                itens.Add(avisoQr is null
                    ? new ItemConferencia("QR code na foto impressa", "Sai na foto: o convidado aponta o celular e abre a versão digital.", SituacaoItem.Ok, AbaCompartilhar)
                    : new ItemConferencia("QR code na foto impressa", avisoQr, SituacaoItem.Atencao, AbaCompartilhar));
            }
        }

        var licenca = _contexto.Licenca.Avaliacao;
        // A button label and its action, reused by both licence rows so either one can open the
        // pricing screen.
        var assinar = ("Assinar um plano", new Action(AbrirPrecos));
        // The trial row requires all three conditions; the property pattern also binds the trial
        // data so the remaining days can be computed.
        if (licenca.EhTesteGratis && licenca.SemMarcaDagua && licenca.Dados is { } teste)
        {
            // Days left are computed against UTC time, so the local time zone does not shift the
            // trial end.
            var dias = TesteGratis.DiasRestantes(teste, DateTime.UtcNow);
            itens.Add(new ItemConferencia(TesteGratis.Texto(dias), "Tudo liberado, sem marca d'água, até o fim do teste.",
                TesteGratis.NosUltimosDias(dias) ? SituacaoItem.Atencao : SituacaoItem.Ok, null, assinar));
        }
        else if (Cabine.Core.Licencas.ExigenciaLicenca.Exigida(Config) && !licenca.SemMarcaDagua)
        {
            // A licence warning appears only when a licence is required for this Config and the
            // watermark is still applied; otherwise no licence row is added.
            itens.Add(new ItemConferencia("Licença", licenca.Mensagem, SituacaoItem.Atencao, AbaEquipamento, assinar));
        }

        // Pasta de eventos inacessível (drive de rede desconectado, sem permissão): os eventos
        // não aparecem na lista e nada grava até corrigir. Item clicável que leva à pasta.
        var avisoPasta = AvisoPastaEventos();
        // Added only when the folder helper returns a message; null means the folder is fine and
        // no row appears.
        if (avisoPasta is not null)
        {
            itens.Add(new ItemConferencia("Pasta de eventos", avisoPasta, SituacaoItem.Atencao, AbaEquipamento));
        }

        // Tela verde escolhida, mas sem a imagem do fundo: as fotos saem com o verde de verdade
        // (a pessoa apareceria em cima da tela verde). Conferência de segundos: botão leva à aba.
        if (evento is not null && evento.Config.Fundo == ModoFundo.TelaVerde)
        {
            var imagemVerde = _contexto.OpcoesEfeitos(evento).ImagemFundo;
            // A configured path whose file was deleted or moved is treated the same as having no
            // image.
            if (imagemVerde is null || !File.Exists(imagemVerde))
            {
                itens.Add(new ItemConferencia("Tela verde", "Ligada, mas sem a imagem do novo fundo: a foto sai com a tela verde. Escolha a imagem na aba Efeitos.", SituacaoItem.Atencao, AbaEfeitos));
            }
        }

        // Troca de fundo ligada sem nenhum fundo na pasta Efeitos escolhido: as fotos saem com
        // o fundo de verdade. Conferência em segundos; o botão leva à aba Efeitos.
        if (evento is not null)
        {
            // Only the background swap is checked here; the green screen was checked above.
            if (evento.Config.Fundo == ModoFundo.Imagem)
            {
                var imagem = _contexto.OpcoesEfeitos(evento).ImagemFundo;
                if (imagem is null || !File.Exists(imagem))
                {
                    itens.Add(new ItemConferencia("Troca de fundo", "Ligada, mas sem nenhum fundo escolhido: as fotos saem com o fundo de verdade. Escolha os fundos na aba Efeitos.", SituacaoItem.Atencao, AbaEfeitos));
                }
            }

            // The pattern groups the three background modes first, then `&&
            // !_iaPessoasNoComputador` applies to the whole group. Any of the three modes without
            // person detection on this machine gets the warning.
            if (evento.Config.Fundo is ModoFundo.Imagem or ModoFundo.PretoEBranco or ModoFundo.Desfocar && !_iaPessoasNoComputador)
            {
                itens.Add(new ItemConferencia("Efeito no fundo", "O reconhecimento de pessoas não está instalado neste computador: as fotos saem sem o efeito no fundo. Na aba Efeitos, escolha \"Original\" ou a tela verde.", SituacaoItem.Atencao, AbaEfeitos));
            }
        }

        // The caller gets the list in the order the checks ran; summary counts and icons are
        // derived from it later.
        return itens;
    }

    /// <summary>
    /// Internet e plano B sem internet para eventos com entrega digital: o estado da nuvem
    /// (com o botão para parar uma simulação de queda) e, só no evento de SÓ DIGITAL, se a
    /// rede do equipamento está pronta para entregar as fotos quando a internet cair.
    /// </summary>
    private void AdicionarInternetEPlanoB(List<ItemConferencia> itens, ConfigEvento config)
    {
        // Only a digital-only event gets a cloud-off warning and the offline-fallback row; events
        // that also print stop after the internet row.
        var digitalPuro = config.TipoEntrega == TipoEntrega.SoDigital;
        var vigia = _contexto.VigiaNuvem;

        // The branches are exclusive in priority order: cloud off, simulated outage, real outage,
        // reachable, then still checking.
        if (!_contexto.Nuvem.Ativa)
        {
            // Evento de SÓ DIGITAL sem a nuvem ligada vira aviso; em evento COM impressão a
            // entrega pelo Wi-Fi do QR segue informativa, sem aviso aqui.
            if (digitalPuro)
            {
                // In events with printing, a disabled cloud adds no internet row at all, since the
                // Wi-Fi QR remains the delivery path.
                itens.Add(new ItemConferencia("Internet e nuvem", "A entrega pela nuvem está desligada: sem link na hora nem e-mail, o convidado só baixa pelo Wi-Fi do equipamento. Ligue 'Usar a entrega pela nuvem' e entre com a conta IxtaLia.", SituacaoItem.Atencao, AbaCompartilhar));
            }
        }
        else if (vigia.SimulacaoAte is { } ate)
        {
            // The button handler stops the simulation, updates the simulation state, clears
            // `_assinaturaConferencia`, then calls AtualizarConferencia, so the checklist is
            // rebuilt without this row.
            itens.Add(new ItemConferencia("Internet e nuvem", $"Simulação de queda da internet ligada até {ate:HH:mm}: faça uma foto para ver a tela de contingência. Desliga sozinha.", SituacaoItem.Atencao, null,
                ("Parar a simulação", () => { vigia.PararSimulacao(); AtualizarSimulacao(); _assinaturaConferencia = null; AtualizarConferencia(); })));
        }
        else if (vigia.Fora)
        {
            // Fora is tested only after the simulation check, so an active simulation always shows
            // its own row instead.
            itens.Add(new ItemConferencia("Internet e nuvem", "Sem internet agora: a nuvem não responde. As fotos ficam na fila e sobem sozinhas; enquanto isso, a tela final mostra o Wi-Fi do equipamento e o 'Receber depois'. Confira o roteador ou o chip 4G.", SituacaoItem.Atencao, AbaCompartilhar));
        }
        else if (vigia.Alcancavel == true)
        {
            // The last response time is rounded to whole milliseconds, so 84.6 ms reads " em 85
            // ms"; with no measurement the suffix is empty.
            var resposta = vigia.UltimoTempo is { } ms ? $" em {ms.TotalMilliseconds:0} ms" : "";
            itens.Add(new ItemConferencia("Internet e nuvem", $"A nuvem está respondendo{resposta} (confere a cada 20 segundos).", SituacaoItem.Ok, AbaCompartilhar));
        }
        else
        {
            // Neither reachable nor down, for example before the first check finishes, gives a
            // neutral row that does not count in the summary.
            itens.Add(new ItemConferencia("Internet e nuvem", "Conferindo a internet… (leva alguns segundos)", SituacaoItem.Neutro, AbaCompartilhar));
        }

        // Plano B SÓ para evento de SÓ DIGITAL.
        if (!digitalPuro)
        {
            // Events that also print return here, so they never get an offline-fallback row.
            return;
        }

        var servidor = _contexto.ServidorFotos;
        // The helper receives the Wi-Fi name, whether the photo server exists and is running, and
        // whether there is a local network. A null result means the fallback is ready, and any
        // text is shown as the warning.
        var falta = Cabine.Core.Compartilhar.Contingencia.FaltaNoPlanoB(Config.WifiNome, servidor is not null && servidor.Rodando, _temRedeLocal);
        // A null or empty password adds the "rede sem senha" note; the network name itself is
        // trimmed when shown.
        var senha = string.IsNullOrEmpty(Config.WifiSenha) ? " (rede sem senha)" : "";
        itens.Add(falta is null
            ? new ItemConferencia("Plano B sem internet", $"Pronto: se a internet cair, o convidado entra no Wi-Fi \"{Config.WifiNome?.Trim()}\"{senha} e baixa a foto direto da cabine. Teste com 'Simular queda da internet'.", SituacaoItem.Ok, AbaCompartilhar)
            : new ItemConferencia("Plano B sem internet", falta, SituacaoItem.Atencao, AbaCompartilhar));
    }

    /// <summary>Ícone discreto de cada item, só para dar leitura rápida à lista.</summary>
    private static string IconeDoItem(ItemConferencia item) => item.Titulo switch
    {
        "Evento" => "\uE787",
        "Modelos" => "\uE8B9",
        "Câmera" => "\uE722",
        "Impressora" => "\uE749",
        "Papel" => "\uE7C3",
        "Entrega da foto" => "\uE72D",
        "Foto por e-mail" => "\uE715",
        "QR code na foto impressa" => "\uED14",
        "Licença" => "\uE8D7",
        "Pasta de eventos" => "\uE8B7",
        "Tela verde" => "\uE91B",
        "Tipo de entrega" => "\uE72D",
        "Internet e nuvem" => "\uE774",
        "Plano B sem internet" => "\uE701",
        _ => item.Botao is not null ? "\uE787" : "\uE946",
    };

    /// <summary>
    /// Resumo no topo da lista: "X de Y prontos" com barrinha. Dá para ver de longe se a máquina
    /// está pronta (itens "neutro" não contam; são avisos informativos).
    /// </summary>
    private Border? CriarResumoConferencia(List<ItemConferencia> itens)
    {
        // Neutral rows are left out of the total. For example, Ok, Ok, Atencao and Neutro give
        // total 3 and ready 2, so the card reads "2 de 3 prontos".
        var total = itens.Count(i => i.Situacao != SituacaoItem.Neutro);
        // An empty list, or one with only neutral rows, gives no summary card; callers must accept
        // null.
        if (total == 0) return null;
        var prontos = itens.Count(i => i.Situacao == SituacaoItem.Ok);
        var tudoPronto = prontos == total;

        var indigo = (Brush)FindResource("Indigo");
        // The bar uses the success colour only when every counted item is Ok; otherwise it uses
        // the partial-progress colour.
        var corCheio = tudoPronto ? CorConferenciaOk : (Brush)FindResource("TurquesaMedia");

        var texto = new TextBlock { FontSize = 22, FontWeight = FontWeights.Bold, Foreground = indigo, VerticalAlignment = VerticalAlignment.Center };
        texto.Inlines.Add(new Run($"{prontos} de {total}"));
        // Two runs let the number stand out while the word "pronto" or "prontos" is smaller and
        // follows the count.
        texto.Inlines.Add(new Run(prontos == 1 ? " pronto" : " prontos") { FontSize = 17, FontWeight = FontWeights.SemiBold });

        // The pending count is total minus ready: 1 gives the singular sentence, and 2 of 5 ready
        // gives "Faltam 3 itens".
        var rotulo = new TextBlock
        {
            Text = tudoPronto
                ? "Tudo certo para começar o evento."
                : total - prontos == 1 ? "Falta 1 item: toque em Resolver." : $"Faltam {total - prontos} itens: toque em Resolver.",
            FontSize = 14,
            Foreground = (Brush)FindResource("TextoFraco"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(14, 2, 0, 0),
        };

        var linha = new DockPanel();
        // The count is docked left and the label, as the last child, fills the rest of the row and
        // wraps.
        DockPanel.SetDock(texto, Dock.Left);
        linha.Children.Add(texto);
        linha.Children.Add(rotulo);

        var barra = new Grid { Height = 10, Margin = new Thickness(0, 10, 0, 0) };
        // Star widths split the bar in the ratio of ready to pending, so 3 of 5 gives 3*:2*, a 60%
        // fill. The 0.0001 floor keeps each weight positive when one side is zero.
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(prontos, 0.0001), GridUnitType.Star) });
        barra.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(total - prontos, 0.0001), GridUnitType.Star) });

        var fundoBarra = new Border { CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(Color.FromRgb(227, 230, 240)) };
        // The grey track spans both columns; the fill below stays in column 0, so its width
        // follows the ready share.
        Grid.SetColumnSpan(fundoBarra, 2);
        barra.Children.Add(fundoBarra);

        // With nothing ready, no fill is drawn and only the grey track shows.
        if (prontos > 0)
        {
            barra.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = corCheio });
        }

        var conteudo = new StackPanel();
        conteudo.Children.Add(linha);
        conteudo.Children.Add(barra);

        // The thicker bottom border gives the card its raised look; the card goes above the item
        // list with an 8-unit gap.
        return new Border
        {
            Background = Brushes.White,
            BorderBrush = (Brush)FindResource("BordaSuave"),
            BorderThickness = new Thickness(1, 1, 1, 3),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 14, 18, 16),
            Margin = new Thickness(0, 0, 0, 8),
            Child = conteudo,
        };
    }

    /// <summary>
    /// Uma linha da lista "Pronto para o evento?": ícone e cores da situação, título e detalhe, e os
    /// botões. Resolver (só nos itens que pedem atenção) leva à aba onde o item se resolve; o botão
    /// próprio do item, quando há, roda a ação dele.
    /// </summary>
    private Border CriarLinhaConferencia(ItemConferencia item)
    {
        var (cor, fundo, borda) = item.Situacao switch
        {
            SituacaoItem.Ok => (CorConferenciaOk, FundoConferenciaOk, BordaConferenciaOk),
            SituacaoItem.Atencao => (CorConferenciaAtencao, FundoConferenciaAtencao, BordaConferenciaAtencao),
            _ => (CorConferenciaNeutra, FundoConferenciaNeutra, BordaConferenciaNeutra),
        };
        var icone = new TextBlock
        {
            Text = IconeDoItem(item), FontFamily = (FontFamily)FindResource("Icones"), FontSize = 18, Foreground = cor,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        };
        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textos.Children.Add(new TextBlock { Text = item.Titulo, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Indigo"), TextWrapping = TextWrapping.Wrap });
        textos.Children.Add(new TextBlock { Text = item.Detalhe, Foreground = (Brush)FindResource("TextoFraco"), TextWrapping = TextWrapping.Wrap });
        var botoes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (item.Botao is { } proprio)
        {
            var botao = new Button { Content = proprio.Texto, Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
            botao.Click += (_, _) => proprio.Acao();
            botoes.Children.Add(botao);
        }
        if (item.Situacao == SituacaoItem.Atencao && item.Aba is { } aba)
        {
            var resolver = new Button { Content = "Resolver", Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(12, 4, 12, 4) };
            resolver.Click += (_, _) => Abas.SelectedItem = aba;
            botoes.Children.Add(resolver);
        }
        var linha = new DockPanel();
        DockPanel.SetDock(icone, Dock.Left);
        DockPanel.SetDock(botoes, Dock.Right);
        linha.Children.Add(icone);
        linha.Children.Add(botoes);
        linha.Children.Add(textos);
        return new Border
        {
            Background = fundo, BorderBrush = borda, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6), Child = linha,
        };
    }
}
