/*
 * Runs one booth session from start to finish and lays out the template choice grid.
 * ExecutarSessaoAsync checks the event, its templates and the camera, then collects consent and an
 * early sign-up. It picks a template, captures each position with review and retakes, and builds
 * the sheet and digital copy off the UI thread before saving, uploading, e-mailing, printing and
 * showing the final screen. State shared across calls lives in fields: _cadastroPendente carries
 * an early sign-up until the session has a name, _escolhaModelo holds the pending template choice,
 * and _previas caches previews under ChavePrevia keys. CalcularGradeModelos picks the column count
 * whose smallest fitted preview is largest inside AreaEscolha.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Cabine.App.Camera;
using Cabine.App.Impressao;
using Cabine.App.Infra;
using Cabine.App.Telas;
using Cabine.Core.Compartilhar;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Cabine.Core.Layout;
using Cabine.Core.Licencas;

namespace Cabine.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Most early exits return quietly after a message. Cancellation surfaces as an exception, and
    /// any other failure while building the sheet ends the session with a retry message.
    /// </summary>
    private async Task ExecutarSessaoAsync(CancellationToken cancelamento)
    {
        // The event is captured once into a local, so the whole session keeps working with that
        // same event object.
        if (Evento is not { } evento)
        {
            await MensagemAsync("Nenhum evento ativo. Peça ajuda ao operador.", segundos: 3, cancelamento);
            return;
        }

        // The templates are copied to a list so the count check, the single-template shortcut and
        // the choice screen all see the same set.
        var artes = evento.ArtesAtivas.ToList();
        if (artes.Count == 0)
        {
            await MensagemAsync("O evento não tem modelos ativos. Peça ajuda ao operador.", segundos: 3, cancelamento);
            return;
        }

        // The flag is set before logging, so the warning appears at most once while this window
        // lives. It applies only when printing is on, some active template uses the two-inch cut,
        // and the printer has not confirmed that cut. The session still goes ahead.
        var config = evento.Config;
        // Tirinha sem o corte confirmado nesta impressora: o aviso sai uma vez no log.
        if (!_avisouTirinhaSemCorte && config.UsaImpressao && artes.Any(a => Formatos.UsaCorteDuasPolegadas(a.Formato)) && !_contexto.Impressao.TirinhaGarantida())
        {
            _avisouTirinhaSemCorte = true;
            Log.Aviso("O corte da tirinha ainda não foi confirmado nesta impressora: as tirinhas ficam guardadas na fila até a confirmação.");
        }
        // The camera is checked before consent and sign-up, so a visitor is never asked for
        // anything when no photo can be taken.
        if (Camera.Estado != EstadoCamera.Pronta)
        {
            Log.Aviso($"Sessão não iniciada: câmera indisponível ({Camera.Aviso}).");
            await MensagemAsync(config.Textos.CameraIndisponivel, segundos: 3, cancelamento);
            return;
        }

        DateTime? termoAceitoEm = null;
        if (config.PedirTermoImagem)
        {
            if (!await PedirTermoAsync(config, cancelamento))
            {
                return;
            }
            // The acceptance time is kept here but recorded only after the session name exists. A
            // session abandoned before that leaves no record of the consent.
            termoAceitoEm = DateTime.Now;
        }

        // Cadastro marcado com "No início": a resposta fica pendente até a sessão ter um nome.
        if (config.Cadastro.Ligado && config.Cadastro.Momento == MomentoCadastro.Inicio)
        {
            // Seguir false ends the session. Seguir true with no answer, for example when the form
            // was skipped, leaves nothing pending.
            var inicio = await PedirCadastroAsync(config, antes: true, cancelamento);
            if (!inicio.Seguir)
            {
                return;
            }
            if (inicio.Resposta is { } respostaInicio)
            {
                _cadastroPendente = (evento, inicio.Config, respostaInicio);
            }
        }

        // The live view starts before the template choice; the choice screen hides its layer and
        // capture shows it again.
        Camera.LigarLiveView();
        ArteEvento? arte;
        if (artes.Count == 1)
        {
            arte = artes[0];
        }
        else
        {
            arte = await EscolherModeloAsync(evento, artes, config, cancelamento);
        }

        // A null template means nobody chose within the time limit.
        if (arte is null)
        {
            return;
        }

        // The flag is false when the background step did not finish ready. The returned path feeds
        // the effect options and is kept in _fundoDaSessao for the rest of the session.
        var (prontaOuCancelada, caminhoFundoSessao) = await FundoDaSessaoAsync(evento, arte, config, cancelamento);
        if (!prontaOuCancelada)
        {
            return;
        }

        var layout = arte.CalcularLayout();
        var total = layout.FotosPorSessao;
        // The session name comes from the clock, while the cloud code is separate; the code is
        // what the QR, the upload and the e-mails use.
        var sessao = NomesArquivo.NovaSessao(DateTime.Now);
        var codigo = _contexto.Nuvem.NovoCodigoSessao();
        // The assembly step recomputes this and ANDs it with the start value. A license that stops
        // requiring the watermark mid-session removes it, but one that starts requiring it
        // mid-session does not add it.
        var demonstracaoNoInicio = ExigenciaLicenca.Exigida(Config) && !_contexto.Licenca.Avaliacao.SemMarcaDagua;
        Log.Info($"Sessão {sessao}: modelo \"{arte.Nome}\" ({Formatos.Nome(arte.Formato)}, {total} foto(s)).");
        if (termoAceitoEm is { } aceitoEm)
        {
            RegistrarTermoAceito(evento, sessao, aceitoEm);
        }

        // O cadastro levado ao topo vale para essa sessão e, por isso, vira o envio dela.
        string? emailDoCadastro = _cadastroPendente is { } pendente ? EmailDoCadastro(pendente.Config, pendente.Resposta) : null;
        GravarCadastroPendente(sessao);

        // One slot per position, indexed by position minus one; a slot stays null until its shot
        // is accepted.
        var fotos = new byte[total][];
        var rotacao = Config.RotacaoCamera;
        var efeitos = _contexto.OpcoesEfeitos(evento, caminhoFundoSessao);
        _fundoDaSessao = caminhoFundoSessao;
        // Com efeito, o processamento é adiantado ao intervalo entre poses: assim o revisor
        // enxerga cada posição já com o efeito aplicado.
        var adiantadas = new Task<SkiaSharp.SKBitmap>[total];
        // A foto aceita começa a ser processada já, enquanto o convidado faz a próxima pose.
        void IniciarProcessamento(int indice, byte[] foto)
        {
            if (efeitos.Algum) adiantadas[indice] = ProcessarFotoAsync(foto, rotacao, efeitos, cancelamento);
        }
        // Once true, ownership of the processed bitmaps has moved on and the outer finally no
        // longer discards them.
        var entregues = false;
        // Both are assigned only when the sheet is ready; every path that leaves them unset
        // returns first.
        byte[] folha = null!, previa = null!;
        try
        {
            AplicarTransformacoes(ImgLiveView, config.EspelharTela);
            PrepararTelaCaptura(evento, config, total);
            PrepararArteAoVivo(evento, arte, config, fotos);
            AtualizarMiniaturas(config, fotos, total);

            // A retake decrements the counter, so the loop can run more than total times. With 3
            // positions and one retake of the second, 4 shots are taken.
            for (var numero = 1; numero <= total; numero++)
            {
                var foto = await FotografarComRepeticaoAsync(evento, config, layout, numero, total, cancelamento);
                if (foto is null)
                {
                    return; // Sessão abortada.
                }

                // The original is written to disk before review and deleted again on a retake.
                var caminhoOriginal = SalvarOriginal(evento, sessao, numero, foto);

                // Com a imagem de pose dentro do frame, a entre-pose mostra as duas juntas e a
                // imagem de sucesso fecha a cerimônia: não cabe mais intervalo de revisão aqui.
                if (_ultimaPoseComAnimacao && ArteAoVivoAtiva)
                {
                    fotos[numero - 1] = foto;
                    IniciarProcessamento(numero - 1, foto);
                    await MostrarLayoutNoEspelhoAsync(numero, config, cancelamento);
                    continue;
                }

                // With zero review seconds every shot is accepted as taken.
                if (config.SegundosRevisao > 0)
                {
                    Task<SkiaSharp.SKBitmap>? emProcesso = null;
                    TaskCompletionSource<byte[]?>? destinoRevisao = null;
                    if (efeitos.Algum)
                    {
                        // Continuations run asynchronously so that completing the source never
                        // runs the review code inline on the processing thread.
                        var destino = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
                        destinoRevisao = destino;
                        var ladoRevisao = LadoTelaPx;
                        var filtroRevisao = config.Filtro;
                        emProcesso = ProcessarFotoAsync(foto, rotacao, efeitos, cancelamento,
                            pronta => destino.TrySetResult(JpegDaRevisao(pronta, filtroRevisao, ladoRevisao)));
                        adiantadas[numero - 1] = emProcesso;
                        // Se o processamento falhar ou for cancelado, a revisão segue com o JPEG cru.
                        _ = emProcesso.ContinueWith(_ => destino.TrySetResult(null), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
                    }
                    // A true result means the visitor asked for a retake of this position.
                    if (await RevisarAsync(foto, config, layout.ProporcaoFoto(numero), destinoRevisao?.Task, cancelamento))
                    {
                        if (emProcesso is not null)
                        {
                            // The early result is dropped and its slot cleared, so the final
                            // assembly processes the accepted retake instead.
                            adiantadas[numero - 1] = null!;
                            DescartarResultados([emProcesso]);
                        }
                        Descartar(evento, caminhoOriginal);
                        numero--; // reposição da mesma posição
                        continue;
                    }
                }

                fotos[numero - 1] = foto;
                // Processing starts here only when the review path did not already start it for
                // this position.
                if (adiantadas[numero - 1] is null)
                {
                    IniciarProcessamento(numero - 1, foto);
                }
                AtualizarMiniaturas(config, fotos, total);
            }

            // After the last shot the live view stops and the processing panel replaces the
            // capture screen.
            Camera.DesligarLiveView();
            CamadaLiveView.Visibility = Visibility.Collapsed;
            MostrarSomente(PainelProcessando);

            var caminhoArte = _contexto.Repositorio.CaminhoArte(evento, arte);
            var espelhar = config.EspelharFoto;
            var ajuste = arte.Ajuste;
            // O revelado passa por ele também na impressora e na galeria.
            var filtro = config.Filtro;
            // O código e os endereços saem nos QR do layout; banner e QR avulso do visor seguem à parte.
            ConteudoQr? qrDoLayout = null;
            // The QR is prepared only when the layout has QR positions. Any failure is logged and
            // the sheet is built without it.
            if (layout.TemQr)
            {
                try
                {
                    var links = Compartilhar.QrDoLayout.DaSessao(_contexto, evento, codigo);
                    qrDoLayout = links;
                    // One link per distinct QR destination. A null link means that destination has
                    // nothing to print, and the log line reflects that.
                    var linkPosicoes = layout.Qrs.Select(q => links.Link(q.Elemento.Destino)).Distinct().ToList();
                    Log.Info(linkPosicoes.All(l => l is null)
                        ? $"Sessão {sessao}: o QR do layout não sai impresso (sem a entrega pela nuvem ou com a galeria desligada)."
                        : $"Sessão {sessao}: QR impresso no layout: {string.Join(" e ", linkPosicoes.Select(l => l ?? "nenhum"))}");
                }
                catch (Exception ex)
                {
                    Log.Aviso($"Sessão {sessao}: não foi possível preparar o QR do layout; a folha sai sem ele.", ex);
                }
            }

            // The timer ignores the session token so it always finishes. It is awaited only on
            // success: a 300 ms assembly still shows the screen for about 1200 ms, and a 2 s
            // assembly adds no wait.
            var minimo = Task.Delay(1200, CancellationToken.None);
            var folhaPronta = false;
            Exception? erroFolha = null;
            try
            {
                var demonstracao = demonstracaoNoInicio && ExigenciaLicenca.Exigida(Config) && !_contexto.Licenca.Avaliacao.SemMarcaDagua;
                // Com efeitos, as fotos chegam processadas; as que ainda não foram adiantadas
                // são processadas aqui, com a tela de preparação já na frente.
                SkiaSharp.SKBitmap[]? prontas = null;
                if (efeitos.Algum)
                {
                    // Early tasks are reused, and missing positions are processed now without the
                    // session token, so a late cancellation cannot interrupt these.
                    var tarefas = adiantadas.Select((t, i) => t ?? ProcessarFotoAsync(fotos[i], rotacao, efeitos, CancellationToken.None)).ToArray();
                    try
                    {
                        prontas = await Task.WhenAll(tarefas);
                    }
                    catch
                    {
                        // Marking the results as handed over stops the outer finally from
                        // discarding them a second time. All tasks, including the ones created
                        // just now, go to DescartarResultados before the rethrow.
                        entregues = true; // as que já tinham terminado são descartadas dentro de DescartarResultados
                        DescartarResultados(tarefas);
                        throw;
                    }
                    finally
                    {
                        // The preparing text is reset whether processing succeeded or failed.
                        TxtPreparando.Text = config.Textos.Preparando;
                    }
                }
                entregues = true;
                // The sheet and the digital copy are built off the UI thread. The digital copy is
                // derived from the finished sheet using the configured size and the filter.
                var (bytesFolha, previaDigital) = await Task.Run(() =>
                {
                    var montado = GerarFolha(evento, arte, caminhoArte, layout, espelhar, ajuste, filtro, fotos, prontas, qrDoLayout, demonstracao);
                    return (montado.Folha, FotoDigital(montado.Recorte ?? montado.Folha, config.TamanhoFotoDigital, filtro));
                });
                folha = bytesFolha;
                previa = previaDigital;
                folhaPronta = true;
            }
            catch (OperationCanceledException) when (cancelamento.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                erroFolha = ex;
            }
            if (!folhaPronta)
            {
                // This is reached only through the general catch, so erroFolha is set here.
                Log.Erro($"Falha ao montar a folha da sessão {sessao}.", erroFolha!);
                await MensagemAsync("Não foi possível preparar a sua foto. Vamos tentar de novo!", segundos: 3, cancelamento);
                return;
            }
            await minimo; // tempo mínimo de tela de preparação para o visitante não achar que travou
        }
        finally
        {
            // This covers aborted shots, exceptions and cancellations that happen before the
            // bitmaps are handed to assembly.
            if (!entregues)
            {
                DescartarResultados(adiantadas);
            }
        }

        var caminhoFolha = NomesArquivo.CaminhoLivre(Path.Combine(_contexto.Repositorio.PastaImpressoes(evento), NomesArquivo.Impressao(sessao)));
        // The sheet and the digital copy use the same file name from the session, each in its own
        // folder.
        await GravarArquivoAsync(caminhoFolha, folha);

        var caminhoDigital = NomesArquivo.CaminhoLivre(Path.Combine(_contexto.Repositorio.PastaDigital(evento), NomesArquivo.Impressao(sessao)));
        // The digital save result alone decides whether this session gets a QR, an upload and
        // e-mails. _semFotoDigital keeps that outcome for the later steps.
        var salvouDigital = await GravarArquivoAsync(caminhoDigital, previa);
        _semFotoDigital = !salvouDigital;
        if (!salvouDigital)
        {
            Log.Erro($"Sessão {sessao}: a foto digital não foi salva; sem QR code e sem e-mail nesta sessão.");
        }
        _contexto.Estado.ContarSessao(total);
        _contexto.SalvarEstado();
        // Os indicadores só são atualizados quando o aviso de disco muda.
        {
            // The indicators are refreshed only when ConferirDisco changed the disk warning.
            var avisoAntes = _avisoDisco;
            ConferirDisco(evento);
            if (_avisoDisco != avisoAntes) AtualizarIndicadores();
        }

        BitmapSource? qr = null;
        // Para lembrar da tentativa se o operador fechar o app antes de a digital chegar ao fim.
        // Imagem que não saiu do disco nem aparece na sessão, muito menos na nuvem.
        var vaiParaNuvem = (config.QrLigado || _contexto.Nuvem.Ativa) && salvouDigital;
        if (vaiParaNuvem)
        {
            RegistrarEnvioPendente(evento, sessao, codigo, caminhoDigital);
        }

        var emailsPedidos = 0;
        // O endereço do cadastro marcado com "No início" recebe a digital da sessão em que foi marcado.
        if (salvouDigital && emailDoCadastro is not null && PedirFotoPorEmail(evento, sessao, codigo, emailDoCadastro, "cadastro"))
        {
            emailsPedidos++;
        }

        // Ligado e gerado uma vez só: vale para tela, impressão e e-mail; fica de fora se a digital não foi salva.
        if (config.QrLigado && salvouDigital)
        {
            // Com a nuvem ligada o QR leva ao visor, que puxa a foto da nuvem.
            var enderecoFoto = _contexto.Nuvem.Ativa
                ? CodigoSessao.Endereco(_contexto.Nuvem.Endereco, codigo)
                : _contexto.ServidorFotos?.Endereco(codigo);
            // The address is null when the cloud is off and there is no local server address.
            if (enderecoFoto is not null)
            {
                qr = Decodificador.Abrir(GeradorQr.Png(enderecoFoto, 20), 0);
                Log.Info($"Sessão {sessao}: QR {enderecoFoto}");
            }
            else
            {
                Log.Aviso("QR code sem endereço: o equipamento não está em nenhuma rede (ligue o Wi-Fi ou o roteador).");
            }
        }

        var copiasSessao = 0;
        if (config.UsaImpressao && config.ImprimirAutomaticamente)
        {
            // copiasSessao starts at zero and keeps the number Imprimir reports, which the final
            // screen receives.
            copiasSessao += Imprimir(evento, arte, folha, sessao, config.CopiasPadrao, copiasSessao);
            // A animação de papel só toca se a cópia pôde andar agora: na fila ela não passa de expectativa.
            if (copiasSessao > 0 && _contexto.Impressao.UltimoStatus.Ok)
            {
                await EtapaComAnimacaoAsync(AnimacaoDaEtapa(Animacoes.Processando, false, "imprimindo"), cancelamento);
            }
        }

        // Com emojis configurados, a tela final pode enfeitar a folha e a digital.
        Func<byte[], byte[], Task<(byte[] Folha, byte[] PreviaDigital)?>>? enfeitar = null;
        // Decorating is offered only when the emoji setting yields at least one entry after
        // separation.
        if (config.EnfeitarComEmojis && Emojis.Separar(config.Emojis).Count > 0)
        {
            enfeitar = EnfeitarAsync;
        }

        // Cadastro marcado com "No fim": o visitante aproveita a espera das cópias para deixar contato.
        if (config.Cadastro.Ligado && config.Cadastro.Momento == MomentoCadastro.Fim)
        {
            // An end-of-session sign-up with no answer simply continues to the final screen.
            var fim = await PedirCadastroAsync(config, antes: false, cancelamento);
            if (fim.Resposta is { } resposta)
            {
                // The session is attached to the answer before recording, tying the contact to
                // this session's files.
                resposta.Sessao = sessao;
                GravarCadastro(evento, fim.Config, resposta);
                // Com a digital no lugar, o cadastro pede a foto na hora; sem ela, só os dados ficam.
                if (!_semFotoDigital)
                {
                    var emailDoFim = EmailDoCadastro(fim.Config, resposta);
                    if (emailDoFim is not null && PedirFotoPorEmail(evento, sessao, codigo, emailDoFim, "cadastro"))
                    {
                        emailsPedidos++;
                    }
                }
            }
        }

        // A true result deletes the session's files and ends without the print or thank-you
        // animations.
        if (await TelaFinalAsync(evento, arte, folha, previa, sessao, codigo, qr, copiasSessao, emailsPedidos, enfeitar, cancelamento))
        {
            ApagarSessao(evento, sessao, total);
            return;
        }
        LiberarFilaImpressao(copiasSessao);

        if (_imprimirComAnimacao)
        {
            // Cancellation is checked before each animation so a cancelled session never plays
            // one.
            cancelamento.ThrowIfCancellationRequested();
            await EtapaComAnimacaoAsync(AnimacaoDaEtapa(Animacoes.Processando, false, "imprimindo"), cancelamento);
        }

        cancelamento.ThrowIfCancellationRequested();
        await EtapaComAnimacaoAsync(AnimacaoDaEtapa(Animacoes.Fim, false, "obrigado"), cancelamento);
    }

    // Cada modelo vira um cartão inteiro clicável.
    private async Task<ArteEvento?> EscolherModeloAsync(Evento evento, List<ArteEvento> artes, ConfigEvento config, CancellationToken cancelamento)
    {
        // The field lets other code complete the choice, while the local copy keeps each card
        // pointing at this call's source even after the field is cleared.
        _escolhaModelo = new TaskCompletionSource<ArteEvento?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var escolha = _escolhaModelo;
        await MontarEscolhaModelosAsync(evento, artes, arte => escolha.TrySetResult(arte));
        CamadaLiveView.Visibility = Visibility.Collapsed;
        MostrarSomente(PainelEscolha);

        // The wait is at least 10 seconds: 5 configured seconds give 10, and 30 give 30.
        var relogio = Task.Delay(TimeSpan.FromSeconds(Math.Max(10, config.SegundosInatividade)), cancelamento);
        var primeiro = await Task.WhenAny(escolha.Task, relogio);
        _escolhaModelo = null;
        // When the timer wins because of cancellation, the throw turns that into an exception; a
        // plain timeout returns null instead.
        if (primeiro != escolha.Task)
        {
            cancelamento.ThrowIfCancellationRequested();
            Log.Info("Ninguém escolheu o modelo; voltando ao início.");
            return null;
        }
        return await escolha.Task;
    }

    private async Task MontarEscolhaModelosAsync(Evento evento, List<ArteEvento> artes, Action<ArteEvento> aoEscolher)
    {
        // Previews load one at a time, each coming from the cache or generated in the background.
        var previas = new List<BitmapSource>();
        foreach (var arte in artes)
        {
            previas.Add(await PreviaAsync(evento, arte));
        }
        var proporcoes = artes.Select((a, i) => ProporcaoPrevia(previas[i], a)).ToList();

        // Grade: colunas e linhas são escolhidas procurando a que sobra maior para os modelos, só entre o
        // que cabe na tela.
        var (colunas, imagemL, imagemA) = CalcularGradeModelos(proporcoes);

        ListaModelos.Items.Clear();
        for (var i = 0; i < artes.Count; i++)
        {
            var arte = artes[i];
            var (larguraImg, alturaImg) = Encaixar(proporcoes[i], imagemL, imagemA);
            var imagem = new Image { Source = previas[i], Stretch = Stretch.Uniform, Width = larguraImg, Height = alturaImg };
            // The card gets the image width plus 30 so its text can run slightly wider than the
            // image.
            var botao = new Button { Content = CartaoModelo(imagem, arte, larguraMaxima: imagemL + 30), Margin = new Thickness(24), Focusable = false, Template = CriarTemplateSimples() };
            botao.Click += (_, _) => aoEscolher(arte);
            ListaModelos.Items.Add(botao);
        }
        // The grid always has at least one column.
        ListaModelos.ItemsPanel = PainelGrade(colunas);
    }

    private static ItemsPanelTemplate PainelGrade(int colunas) =>
        new(new FrameworkElementFactory(typeof(PainelGradeCentralizada)).Also(f => f.SetValue(PainelGradeCentralizada.ColunasProperty, Math.Max(1, colunas))));

    private static double ProporcaoPrevia(BitmapSource? previa, ArteEvento arte)
    {
        if (previa is { PixelWidth: > 0, PixelHeight: > 0 })
        {
            return (double)previa.PixelWidth / previa.PixelHeight;
        }
        // Preview pixels come first, then the template's dimensions, and finally a 3:4 ratio
        // (0.75).
        return arte.LarguraArte > 0 && arte.AlturaArte > 0 ? (double)arte.LarguraArte / arte.AlturaArte : 3.0 / 4.0;
    }

    private (double largura, double altura) AreaEscolha()
    {
        // Retrato: folga embaixo; paisagem: folga dos lados; no espelho, margem uniforme.
        var espelho = ModoEspelho;
        var margem = espelho ? new Thickness(40, 20, 40, 20) : TelaEmPe ? new Thickness(40, 20, 40, 170) : new Thickness(170, 20, 170, 40);
        // Calling this also applies the margin to the list box, so it changes the layout as well
        // as measuring it.
        CaixaListaModelos.Margin = margem;
        // Vertical room is reserved for the title, the hint and 70 extra; both returned dimensions
        // are at least 200.
        var livreH = 70 + AlturaTexto(TxtEscolha, 90) + AlturaTexto(TxtToqueModelo, 57);
        // No espelho a grade desconta também as margens do painel e um rodapé.
        var rodape = espelho ? PainelEscolha.Margin.Top + PainelEscolha.Margin.Bottom + 170 : 0;
        return (Math.Max(200, Tela.Width - margem.Left - margem.Right),
                Math.Max(200, Tela.Height - livreH - margem.Top - margem.Bottom - rodape));
    }

    /// <summary>
    /// For each column count, rows = ceil(count / cols), slot width = areaW / cols − 78 and slot
    /// height = min(maxSlotH, areaH / rows − 140). Slots under 40 are skipped, and each layout is
    /// scored by the smallest area Encaixar gives among the templates. With 2 templates on a
    /// portrait 1000×1000 area, 1 column gives 922×360 and 2 columns give 422×860.
    /// </summary>
    private (int colunas, double imagemL, double imagemA) CalcularGradeModelos(IReadOnlyList<double> proporcoes)
    {
        var qtd = Math.Max(1, proporcoes.Count);
        var (areaW, areaH) = AreaEscolha();
        const double extraS = 48, bordaS = 30, textoS = 62;
        // Retrato limita a altura em 900 px; no paisagem o teto segue a altura livre da tela.
        var maxSlotH = TelaEmPe ? 900.0 : Math.Max(200, Math.Min(560, Tela.Height - 580));

        // O cap de altura impede que um modelo só vire um quadrado gigante.
        var melhor = (colunas: Math.Min(qtd, TelaEmPe ? 2 : 3), imagemL: 200.0, imagemA: 200.0);
        var melhorArea = -1.0;
        for (var cols = 1; cols <= qtd; cols++)
        {
            var linhas = Math.Ceiling((double)qtd / cols);
            var imagemL = areaW / cols - extraS - bordaS;
            var imagemA = Math.Min(maxSlotH, areaH / linhas - extraS - bordaS - textoS);
            if (imagemL < 40 || imagemA < 40)
            {
                continue;
            }
            // Sem modelos: pontua o slot inteiro.
            var menorArea = proporcoes.Count == 0
                ? imagemL * imagemA
                : proporcoes.Min(p => { var (largura, altura) = Encaixar(p, imagemL, imagemA); return largura * altura; });
            // A layout must beat the best one by more than 2%, so near ties keep the smaller
            // column count.
            if (menorArea > melhorArea * 1.02)
            {
                melhorArea = menorArea;
                melhor = (cols, imagemL, imagemA);
            }
        }
        return melhor;
    }

    /// <summary>
    /// Changing the sample type, sample folder, filter, zoom or offsets produces a new key, so a
    /// stale preview is never returned. Older keys of the same event stay in the cache.
    /// </summary>
    private static string ChavePrevia(Evento evento, ArteEvento arte) =>
        $"{evento.Id}|{arte.Arquivo}|{evento.Config.TipoExemplo}|{evento.Config.PastaFotosExemplo}|{evento.Config.Filtro}|{arte.Ajuste.Zoom}|{arte.Ajuste.DeslocamentoX}|{arte.Ajuste.DeslocamentoY}";

    /// <summary>
    /// Gera em segundo plano as prévias dos modelos ativos do evento que ainda não estão guardadas.
    /// </summary>
    private void PrepararPrevias()
    {
        // Without an active event the whole cache is emptied.
        if (Evento is not { } evento)
        {
            _previas.Clear();
            return;
        }
        // As prévias de outros eventos saem na hora, para não acumular memória.
        foreach (var chave in _previas.Keys.Where(c => !c.StartsWith(evento.Id + "|", StringComparison.Ordinal)).ToList())
        {
            _previas.Remove(chave);
        }
        // The pending list and the configuration values are read on the UI thread before the
        // background work starts.
        var pendentes = evento.ArtesAtivas
            .Where(a => !_previas.ContainsKey(ChavePrevia(evento, a)))
            .Select(a => (chave: ChavePrevia(evento, a), caminho: _contexto.Repositorio.CaminhoArte(evento, a), arte: a))
            .ToList();
        var tipo = evento.Config.TipoExemplo;
        var pasta = evento.Config.PastaFotosExemplo;
        var filtroPrevias = evento.Config.Filtro;
        _ = Task.Run(() =>
        {
            foreach (var (chave, caminho, arte) in pendentes)
            {
                var previa = GerarPrevia(caminho, arte, tipo, pasta, filtroPrevias);
                if (previa is not null)
                {
                    // Results are written back through the dispatcher, so _previas is changed only
                    // on the UI thread; a null preview is skipped.
                    Dispatcher.BeginInvoke(() => _previas[chave] = previa);
                }
            }
        });
    }

    private async Task<BitmapSource> PreviaAsync(Evento evento, ArteEvento arte)
    {
        if (_previas.TryGetValue(ChavePrevia(evento, arte), out var guardada))
        {
            return guardada;
        }
        var caminho = _contexto.Repositorio.CaminhoArte(evento, arte);
        var tipo = evento.Config.TipoExemplo;
        var pasta = evento.Config.PastaFotosExemplo;
        var filtro = evento.Config.Filtro;
        // If PrepararPrevias is building the same key at the same time, both write it and the
        // later write wins.
        var gerada = await Task.Run(() => GerarPrevia(caminho, arte, tipo, pasta, filtro));
        if (gerada is not null)
        {
            _previas[ChavePrevia(evento, arte)] = gerada;
            return gerada;
        }
        // The fallback decode is not cached, so generation is tried again on the next call.
        return Decodificador.AbrirArquivo(caminho, 900);
    }
}
