/*
 * Runs the operator window's guest sign-up panel and opens the bundled shortcut guide, reporting
 * problems in the status line. IniciarCadastroPainel wires the controls once, and each handler
 * writes straight into the current event's sign-up config. AtualizarCadastroPainel refills the
 * controls when the event changes. The _preenchendoCombos flag stops that refill from being
 * written back as if the operator had chosen it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Cabine.Core.Config;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using SkiaSharp;

namespace Cabine.App.Operador;

public partial class JanelaOperador : Window
{
    /// <summary>O guia de atalhos de teclado e mouse que vai junto com o programa.</summary>
    public const string NomeGuiaAtalhos = "Atalhos de teclado e mouse.pdf";

    private readonly ContextoCabine _contexto;
    private readonly MainWindow _principal;
    private readonly DispatcherTimer _timer;
    private Infra.ExibidorLiveView? _exibidorPainel;
    private bool _fecharPrograma;
    private bool _jaSalvou;
    private bool _preenchendoCombos;
    private Action? _aoMudarAtualizacao;
    private Action? _aoMudarLicenca;
    /// <summary>Se o computador está numa rede local com outros da cabine.</summary>
    private bool _temRedeLocal;
    /// <summary>Entra de novo na conta sem fechar o programa.</summary>
    private Func<Task>? _entrarDeNovo;

    private BitmapSource? _quadroPainelPendente;
    private bool _quadroPainelAgendado;
    private bool _preenchendoAjustes;
    private bool _liveViewDoPainel;
    private bool _carregandoAjustes;
    private List<ItemWebcam>? _webcams;
    private string? _assinaturaConferencia;
    private bool _conferindoCorteTirinha;
    private int _geracaoCorteTirinha;
    private bool _preenchendoEntrega;
    private const string Nenhuma = "(nenhuma)";
    private const string DoIxtaLia = "(a do IxtaLia)";
    private const string SortearInicial = "(ir trocando entre todas as 'a')";
    private bool _preenchendoEtapas;
    private bool _procurandoAnimacoes;
    private bool _mostrandoEquipamento;
    private const int TemposIguais = 0;
    private const int ImpressaoIgual = 0;
    private PropostaMarca? _propostaMarca;
    private bool _consultandoMarca;
    private ConfigEvento? _configSenhaGaleria;
    private bool _mostrandoSenhaGaleria;
    private const double LarguraIdeal = 1240d;
    private const double AlturaIdeal = 860d;
    private const double LarguraMenuCompacto = 1000d;
    private bool _gradeCameraEmpilhada;
    private bool _etapasEmpilhadas;
    private bool? _menuCompacto;
    private bool _preenchendoTelaVerde;
    private int _versaoPreviaTelaVerde;
    private byte[]? _fotoTesteTelaVerde;
    private int _rotacaoFotoTesteTelaVerde;
    private string? _eventoFotoTesteTelaVerde;
    private SKBitmap? _antesTelaVerde;
    private bool _salvarTelaVerde;

    /// <summary>Abre o guia de atalhos no programa de PDF do computador.</summary>
    private void AbrirGuiaAtalhos()
    {
        // The guide is looked for in an Ajuda folder beside the executable. A missing file is only
        // reported in the status line and is never thrown.
        var caminho = Path.Combine(AppContext.BaseDirectory, "Ajuda", NomeGuiaAtalhos);
        if (!File.Exists(caminho))
        {
            TxtStatusGeral.Text = "O guia de atalhos não está neste computador. Atualize o programa para receber.";
            return;
        }
        try
        {
            // UseShellExecute lets the system open the PDF with its associated program. Without
            // it, Process.Start would try to run the PDF itself as an executable.
            Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                           or InvalidOperationException)
        {
            // Only these two exception types are caught, for example when no program is set up to
            // open PDFs. Any other error still propagates.
            Log.Aviso("Não foi possível abrir o guia de atalhos.", ex);
            TxtStatusGeral.Text = "Não deu para abrir o guia: " + ex.Message;
        }
    }

    private void IniciarCadastroPainel()
    {
        CmbMomentoCadastro.ItemsSource = MomentosCadastro;
        CmbMomentoCadastro.SelectionChanged += (_, _) =>
        {
            // Set while AtualizarCadastroPainel moves the selection in code, so loading an event
            // does not count as an operator choice.
            if (_preenchendoCombos)
            {
                return;
            }
            var evento = _contexto.Evento;
            if (evento is not null && CmbMomentoCadastro.SelectedIndex >= 0)
            {
                // The combo index is cast directly to the enum, so the order of MomentosCadastro
                // must match the MomentoCadastro numbering. An index of -1 (no selection) is
                // skipped.
                evento.Config.Cadastro.Momento = (MomentoCadastro)CmbMomentoCadastro.SelectedIndex;
            }
        };

        BtnAdicionarPergunta.Click += (_, _) =>
        {
            var evento = _contexto.Evento;
            // Five questions is the limit. MontarPerguntasCadastro checks the same number to
            // enable the button, so change both together.
            if (evento is null || evento.Config.Cadastro.Perguntas.Count >= 5)
            {
                return;
            }
            evento.Config.Cadastro.Perguntas.Add(new PerguntaCadastro());
            // Rebuilding the list adds the new card and rechecks the button. With the fifth
            // question added, Count is 5 and the button is disabled.
            MontarPerguntasCadastro(evento);
        };

        // O aceito depende do organizador: cada troca refaz a frase de exemplo.
        TxtOrganizadorCadastro.TextChanged += (_, _) => AtualizarExemploAceite();
        BtnAbrirCadastros.Click += (_, _) => AbrirCadastros();
        BtnCopiarCadastros.Click += (_, _) => CopiarCadastros();
        BtnApagarCadastros.Click += (_, _) => ApagarCadastros();

        // Ao abrir a aba de configurações, atualiza o total de cadastros: pode ter
        // entrado alguém desde a última troca de evento.
        Abas.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a routed event, so it also bubbles up from selectors inside the
            // tabs. Checking the source keeps those from triggering a recount.
            if (ReferenceEquals(e.Source, Abas)
                && ReferenceEquals(Abas.SelectedItem, AbaConfigEvento))
            {
                AtualizarTotalCadastros();
            }
        };
    }

    private void AtualizarCadastroPainel(Evento? evento)
    {
        // The try/finally resets the flag even if setting the index throws, so later operator
        // choices are not ignored.
        _preenchendoCombos = true;
        try
        {
            // With no event, -1 clears the selection. The handler ignores this because the flag is
            // set.
            CmbMomentoCadastro.SelectedIndex = evento is null ? -1 : (int)evento.Config.Cadastro.Momento;
        }
        finally
        {
            _preenchendoCombos = false;
        }
        MontarPerguntasCadastro(evento);
        AtualizarExemploAceite();
        AtualizarTotalCadastros();
    }

    private void AtualizarExemploAceite()
    {
        var cadastro = _contexto.Evento?.Config.Cadastro;
        // Previews the consent sentence from the event's sign-up settings and its CadastroAceite
        // text. With no event, the preview is blank.
        TxtExemploAceite.Text = cadastro is null
            ? ""
            : "O convidado vê: \"" + CadastroConvidado.TextoAceite(
                cadastro, _contexto.Evento!.Config.Textos.CadastroAceite)
              + "\". Vazio: \"quem organiza este evento\".";
        // O termo de uso da imagem também cita o organizador: o campo mostra o texto que o convidado lê.
        TxtTermoEvento.Text = cadastro is null ? "" : TermoImagem.Texto(_contexto.Evento!.Config);
    }

    private void MontarPerguntasCadastro(Evento? evento)
    {
        // Cards are cleared first so that each rebuild replaces the list instead of adding to it.
        ListaPerguntasCadastro.Children.Clear();
        var perguntas = evento?.Config.Cadastro.Perguntas;
        // The button is disabled both when there is no event and when the five-question limit has
        // been reached.
        BtnAdicionarPergunta.IsEnabled = perguntas is not null && perguntas.Count < 5;
        if (evento is null || perguntas is null)
        {
            return;
        }
        for (var i = 0; i < perguntas.Count; i++)
        {
            // Cards are numbered from 1, so three questions produce cards 1, 2 and 3.
            ListaPerguntasCadastro.Children.Add(CartaoPergunta(evento, perguntas[i], i + 1));
        }
        // Cada cartão pede o aviso antes de entrar na lista: o do último só sai daqui.
        AtualizarAvisoPergunta(evento);
    }
}
