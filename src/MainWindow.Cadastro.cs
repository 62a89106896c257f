using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Cabine.Core;
using Cabine.Core.Eventos;
using Cabine.Core.Infra;
using Microsoft.Win32;
using SkiaSharp;
using Path = System.IO.Path;

namespace Cabine.App;

public partial class MainWindow : Window
{
    private void Capturar(OpcoesAutoTeste opcoes, string nome)
    {
        try
        {
            Raiz.UpdateLayout();
            double w = Math.Max(1, Raiz.ActualWidth), h = Math.Max(1, Raiz.ActualHeight);
            // A imagem sai com a MESMA proporção da resolução pedida.
            int pedidoW = Math.Max(1, opcoes.Largura), pedidoH = Math.Max(1, opcoes.Altura);
            double proporcaoPedida = (double)pedidoW / pedidoH;
            double proporcaoTela = w / h;
            bool conferir = Math.Abs(proporcaoTela - proporcaoPedida) / proporcaoPedida > 0.01;
            int saidaW, saidaH;
            double dpiX = 96, dpiY = 96;
            if (conferir)
            {
                // Não cabe na tela cheia: captura do tamanho da tela e DELATA a proporção errada.
                Log.Aviso($"Autoteste: a tela {nome} saiu com {w:0}x{h:0} (proporção {proporcaoTela:0.000}), não com a proporção pedida {pedidoW}x{pedidoH} ({proporcaoPedida:0.000}).");
                saidaW = (int)Math.Ceiling(w); saidaH = (int)Math.Ceiling(h);
            }
            else
            {
                saidaW = pedidoW; saidaH = pedidoH;
                dpiX = 96 * pedidoW / w; dpiY = 96 * pedidoH / h;
            }
            var bmp = new RenderTargetBitmap(saidaW, saidaH, dpiX, dpiY, PixelFormats.Pbgra32);
            bmp.Render(Raiz);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            var sufixo = conferir ? "_PROPORCAO_ERRADA" : "";
            using var fs = File.Create(Path.Combine(opcoes.PastaCapturas, $"{opcoes.Largura}x{opcoes.Altura}_{nome}{sufixo}.png"));
            enc.Save(fs);
        }
        catch (Exception e) { Log.Aviso($"Falha ao capturar a tela {nome}.", e); }
    }
    // --- Cadastro do convidado: mini-formulário de entrada e saída -------------------
    private void IniciarCadastro()
    {
        BtnProximoCadastro.Click += (_, _) => { if (_fimCadastro is not null) AvancarCadastro(); };
        BtnVoltarCadastro.Click += (_, _) => { if (_fimCadastro is not null) VoltarCadastro(); };
        BtnPularCadastro.Click += (_, _) => { if (_fimCadastro is not null) { Log.Info("O convidado pulou o cadastro."); _fimCadastro.TrySetResult(false); } };
        BtnCancelarCadastro.Click += (_, _) => { if (_fimCadastro is not null) CancelarSessao(); };
        // Qualquer toque na tela do cadastro conta como atividade (zera o limite de inatividade):
        // quem está teclando o nome não deve ver a cabine voltar no meio.
        PainelCadastro.PreviewMouseDown += (_, _) => _ultimoToqueCadastro = Environment.TickCount64;
        PainelCadastro.PreviewTouchDown += (_, _) => _ultimoToqueCadastro = Environment.TickCount64;
        TextInput += AoDigitarCadastro;
    }

    /// <summary>
    /// Tela de cadastro do convidado (nome, WhatsApp, pergunta e aceite de contato). Antes das
    /// fotos o convidado pode cancelar a sessão. Quem não toca em nada passa o limite de
    /// inatividade: antes das fotos a cabine volta ao início, depois segue sem os dados.
    /// </summary>
    private async Task<ResultadoCadastro> PedirCadastroAsync(ConfigEvento config, bool antes, CancellationToken cancelamento)
    {
        var copia = CopiarCadastro(config.Cadastro);
        try
        {
            PrepararCadastro(copia, config.Textos, antes);
            if (_passosCadastro.Count == 0) return new ResultadoCadastro(true, null, copia);
        }
        catch (Exception e)
        {
            // O convidado não pode ficar preso numa tela que não monta: segue sem o cadastro.
            Log.Erro("Falha ao montar a tela de cadastro; a sessão segue sem cadastro.", e);
            return new ResultadoCadastro(true, null, copia);
        }
        var fim = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _fimCadastro = fim;
        _ultimoToqueCadastro = Environment.TickCount64;
        CamadaLiveView.Visibility = Visibility.Hidden; // o cadastro tem preferência sobre o vídeo ao vivo
        MostrarSomente(PainelCadastro);
        Log.Info($"Cadastro do convidado ({(antes ? "antes" : "depois")} das fotos): {_passosCadastro.Count} passo(s).");
        try
        {
            var limite = TimeSpan.FromSeconds(Math.Max(20, config.SegundosInatividade));
            while (!fim.Task.IsCompleted)
            {
                await Task.WhenAny(fim.Task, Task.Delay(400, cancelamento));
                cancelamento.ThrowIfCancellationRequested();
                if (fim.Task.IsCompleted) break;
                if (Environment.TickCount64 - _ultimoToqueCadastro > (long)limite.TotalMilliseconds)
                {
                    Log.Info(antes ? "Ninguém tocou no cadastro; voltando ao início." : "Ninguém tocou no cadastro; seguindo para a tela final sem os dados.");
                    return new ResultadoCadastro(!antes, null, copia);
                }
            }
            if (!await fim.Task) return new ResultadoCadastro(true, null, copia); // pulou (depois) / cancelou (antes)
            var resposta = MontarRespostaCadastro();
            Log.Info("Cadastro do convidado preenchido.");
            return new ResultadoCadastro(true, resposta, copia);
        }
        catch (OperationCanceledException) { throw; } // cancelar a sessão segue o caminho dela
        catch (Exception e)
        {
            Log.Erro("Falha na tela de cadastro; a sessão segue sem os dados.", e);
            return new ResultadoCadastro(true, null, copia);
        }
        finally
        {
            _fimCadastro = null;
            _acentoCadastro = null;
            _maiusculaCadastro = false;
        }
    }

    /// <summary>
    /// Grava o cadastro ao lado das fotos do evento, em segundo plano. Um cadastro guardado
    /// num campo é gravado de uma vez pelo <see cref="GravarCadastroPendente"/> com o nome da sessão.
    /// </summary>
    private void GravarCadastro(Evento evento, ConfigCadastro config, RespostaCadastro resposta)
    {
        if (resposta.Vazia) { Log.Info("Cadastro em branco: nada foi gravado."); return; }
        string pasta;
        try { pasta = _contexto.Repositorio.Pasta(evento); }
        catch (Exception e) { Log.Aviso("Não foi possível achar a pasta do evento para gravar o cadastro.", e); return; }
        _ = Task.Run(() =>
        {
            try
            {
                var arquivo = PlanilhaCadastros.Gravar(pasta, config, resposta);
                Log.Info("Cadastro do convidado gravado em " + Path.GetFileName(arquivo) + ".");
            }
            catch (Exception e) { Log.Aviso("Não foi possível gravar o cadastro do convidado.", e); }
        });
    }

    /// <summary>Grava de vez o cadastro pendente ligado à sessão.</summary>
    private void GravarCadastroPendente(string sessao)
    {
        if (_cadastroPendente is null) return;
        var (evento, config, resposta) = _cadastroPendente.Value;
        _cadastroPendente = null;
        resposta.Sessao = sessao;
        GravarCadastro(evento, config, resposta);
    }

    private static ConfigCadastro CopiarCadastro(ConfigCadastro config)
    {
        try { return JsonSerializer.Deserialize<ConfigCadastro>(JsonSerializer.Serialize(config, ArquivoJson.Opcoes), ArquivoJson.Opcoes) ?? new ConfigCadastro(); }
        catch (Exception e)
        {
            // O cadastro segue com as opções originais.
            Log.Aviso("Não foi possível copiar as opções do cadastro; usando as do evento.", e);
            return config;
        }
    }
    /// <summary>
    /// Pergunta o e-mail para mandar as fotos (depois de imprimir). <c>null</c> em branco, pulo
    /// ou inatividade — a tela final continua, sem e-mail.
    /// </summary>
    private async Task<string?> PedirEmailAsync(ConfigEvento config, CancellationToken cancelamento)
    {
        try { PrepararTelaEmail(config.Textos); }
        catch (Exception e)
        {
            Log.Erro("Falha ao montar a tela do e-mail; voltando à tela final.", e);
            return null;
        }
        var fim = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _fimCadastro = fim;
        _ultimoToqueCadastro = Environment.TickCount64;
        CamadaLiveView.Visibility = Visibility.Hidden;
        MostrarSomente(PainelCadastro);
        try
        {
            var limite = TimeSpan.FromSeconds(Math.Max(20, config.SegundosInatividade));
            while (!fim.Task.IsCompleted)
            {
                await Task.WhenAny(fim.Task, Task.Delay(400, cancelamento));
                cancelamento.ThrowIfCancellationRequested();
                if (fim.Task.IsCompleted) break;
                if (Environment.TickCount64 - _ultimoToqueCadastro > (long)limite.TotalMilliseconds)
                {
                    Log.Info("Ninguém tocou na tela do e-mail; voltando à tela final.");
                    return null;
                }
            }
            if (!await fim.Task) return null; // pulou / cancelou / sessão expirou
            var email = CadastroConvidado.NormalizarEmail(_valoresCadastro.Length != 0 ? _valoresCadastro[0] : null);
            return CadastroConvidado.EmailValido(email) ? email : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            Log.Erro("Falha na tela do e-mail; voltando à tela final.", e);
            return null;
        }
        finally
        {
            _fimCadastro = null;
            _acentoCadastro = null;
            _maiusculaCadastro = false;
        }
    }

    /// <summary>
    /// Prepara a tela do e-mail reusando o mecanismo do cadastro: o passo do e-mail usa o
    /// teclado de e-mail (arroba, .com, .com.br), confirma com «Enviar» e ganha atalhos prontos.
    /// </summary>
    private void PrepararTelaEmail(TextosEvento textos)
    {
        var config = new ConfigCadastro
        {
            Ligado = true,
            PermitirPular = false,
            PedirAceiteContato = false,
            Nome = new CampoCadastro(),
            WhatsApp = new CampoCadastro(),
            Email = new CampoCadastro { Ligado = true, Obrigatorio = true }
        };
        PrepararCadastro(config, textos, false);
        _modoEmail = true;
        TxtAvisoCadastro.Text = "";
        AplicarModoEmail();
    }

    /// <summary>Ajusta títulos, dica e botões do cadastro para o modo do e-mail.</summary>
    private void AplicarModoEmail()
    {
        var t = _textosCadastro;
        TxtPerguntaCadastro.Text = Texto(t.EmailTitulo, nameof(TextosEvento.EmailTitulo));
        TxtDicaCadastro.Text = Texto(t.EmailFrase, nameof(TextosEvento.EmailFrase));
        TxtDicaCadastro.Visibility = Visibility.Visible;
        EtiquetaPassoCadastro.Visibility = Visibility.Collapsed;
        BtnPularCadastro.Visibility = Visibility.Collapsed;
        BtnCancelarCadastro.Visibility = Visibility.Collapsed;
        BtnVoltarCadastro.Content = Texto(t.Cancelar, nameof(TextosEvento.Cancelar));
        BtnVoltarCadastro.Tag = "\uE711"; // xis — aqui o atalho é abandonar o e-mail
        BtnVoltarCadastro.Visibility = Visibility.Visible;
        BtnProximoCadastro.Content = Texto(t.EmailEnviar, nameof(TextosEvento.EmailEnviar));
        BtnProximoCadastro.Tag = "\uE724"; // enviar
    }

    /// <summary>Monta o e-mail da tela de exemplo (miniatura do editor), sem o teclado aberto.</summary>
    private void MontarEmailExemplo(ConfigEvento config)
    {
        PrepararTelaEmail(config.Textos);
        _textoCadastro = "ana@convidado.example";
        AtualizarCampoCadastro();
    }

    /// <summary>
    /// Prepara a tela de cadastro com as opções dadas (reusa os campos da própria sessão).
    /// <paramref name="antes"/> dita o título e se o cancelar da tela aborta a sessão.
    /// </summary>
    private void PrepararCadastro(ConfigCadastro config, TextosEvento textos, bool antes)
    {
        _modoEmail = false;
        _cadastro = config;
        _textosCadastro = textos ?? new TextosEvento();
        _cadastroAntes = antes;
        _passosCadastro = CadastroConvidado.Passos(config);
        _valoresCadastro = new string[_passosCadastro.Count];
        _aceiteCadastro = false;
        _textoCadastro = "";
        _acentoCadastro = null;
        _maiusculaCadastro = false;
        BtnVoltarCadastro.Content = Texto(_textosCadastro.CadastroVoltar, nameof(TextosEvento.CadastroVoltar));
        BtnPularCadastro.Content = Texto(_textosCadastro.CadastroPular, nameof(TextosEvento.CadastroPular));
        BtnCancelarCadastro.Content = Texto(_textosCadastro.Cancelar, nameof(TextosEvento.Cancelar));
        BtnPularCadastro.Visibility = config.PermitirPular ? Visibility.Visible : Visibility.Collapsed;
        BtnCancelarCadastro.Visibility = antes ? Visibility.Visible : Visibility.Collapsed;
        TxtAvisoCadastro.Text = CadastroConvidado.Aviso(config);
        EtiquetaPassoCadastro.Visibility = Visibility.Visible;
        BtnVoltarCadastro.Tag = "\uE72B"; // seta de voltar
        if (_passosCadastro.Count > 0) MostrarPassoCadastro(0);
    }

    /// <summary>Texto da tela do evento, com o padrão de fábrica como reserva se vier em branco.</summary>
    private static string Texto(string valor, string propriedade)
        => string.IsNullOrWhiteSpace(valor) ? TextosEvento.Padrao(propriedade) : valor;

    /// <summary>Monta o cadastro, já preenchido de exemplo, para a miniatura do editor.</summary>
    private void MontarCadastroExemplo(ConfigEvento config)
    {
        var amostra = CopiarCadastro(config.Cadastro);
        if (!amostra.TemCampos) amostra = new ConfigCadastro { Ligado = true, Momento = amostra.Momento }; // liga só para montar a amostra
        PrepararCadastro(amostra, config.Textos, antes: amostra.Momento == MomentoCadastro.Inicio);
        if (_passosCadastro.Count == 0) return;
        _valoresCadastro[0] = _passosCadastro[0].Tipo switch
        {
            TipoPassoCadastro.Nome => "Ana Júlia",
            TipoPassoCadastro.WhatsApp => "11900001234",
            TipoPassoCadastro.Email => "ana@convidado.example",
            TipoPassoCadastro.Pergunta when _passosCadastro[0].Pergunta?.Tipo == TipoPergunta.Texto => "Exemplo",
            _ => null
        };
        MostrarPassoCadastro(0);
    }

    /// <summary>O cadastro cresce até onde o convidado alcança e limita o teclado à largura.</summary>
    private void AjustarCadastro()
    {
        bool retrato = TelaEmPe;
        double gradeMax = Math.Max(900, Math.Min(Tela.Width - 60, retrato ? 1040 : 1700));
        GradeCadastro.Width = gradeMax; // a grade segue a tela: em 4K os botões e os toques crescem junto
        GradeCadastro.MinHeight = Math.Max(400, Tela.Height - CaixaCadastro.Margin.Top - CaixaCadastro.Margin.Bottom);
        _ladoTecla = Math.Min(150, (gradeMax - 120) / 10); // a fila de 10 teclas cabe na grade
        _alturaTecla = retrato ? 112 : 94;
        int linhaRodape = retrato ? 7 : 4; // o retrato tem duas linhas de texto no topo
        Grid.SetRow(BtnVoltarCadastro, linhaRodape);
        Grid.SetRow(BtnProximoCadastro, linhaRodape);
        BtnVoltarCadastro.Width = BtnProximoCadastro.Width = retrato ? 340 : 280;
        BtnVoltarCadastro.Margin = BtnProximoCadastro.Margin = new Thickness(0, retrato ? 26 : 18, 0, 0);
        foreach (var area in new FrameworkElement[] { CampoCadastro, OpcoesCadastro }) // ocupa a tela toda no retrato
        {
            Grid.SetColumn(area, retrato ? 0 : 1);
            Grid.SetColumnSpan(area, retrato ? 3 : 1);
        }
        CampoCadastro.Margin = retrato ? new Thickness(0, 18, 0, 0) : new Thickness(24, 18, 24, 0);
        TxtErroCadastro.MaxWidth = Math.Max(400, gradeMax - 160);
    }

    /// <summary>Tela da vez do cadastro, ou <c>null</c> fora de um cadastro.</summary>
    private PassoCadastro? PassoAtual
        => _passoCadastro >= 0 && _passoCadastro < _passosCadastro.Count ? _passosCadastro[_passoCadastro] : null;

    /// <summary>Teclado que cada tipo de pergunta pede. Emoji só no texto livre.</summary>
    private static TipoTeclado TecladoDo(PassoCadastro? passo) => passo?.Tipo switch
    {
        TipoPassoCadastro.Nome => TipoTeclado.Nome,
        TipoPassoCadastro.WhatsApp => TipoTeclado.Numeros,
        TipoPassoCadastro.Email => TipoTeclado.Email,
        TipoPassoCadastro.Pergunta when passo.Pergunta?.Tipo == TipoPergunta.Texto => TipoTeclado.Texto,
        _ => TipoTeclado.Nenhum
    };

    /// <summary>Mostra um passo do cadastro: a pergunta, a ajuda, o campo e o teclado dele.</summary>
    private void MostrarPassoCadastro(int indice)
    {
        _passoCadastro = Math.Clamp(indice, 0, Math.Max(0, _passosCadastro.Count - 1));
        var passo = PassoAtual;
        if (passo is null) return;
        var textos = _textosCadastro;
        _acentoCadastro = null;
        _maiusculaCadastro = false;
        AjustarCadastro();
        int total = _passosCadastro.Count;
        TxtPassoCadastro.Text = TextosEvento.Formatar(textos.CadastroPasso, TextosEvento.Padrao(nameof(TextosEvento.CadastroPasso)), _passoCadastro + 1, total);
        TxtPerguntaCadastro.Text = passo.Tipo switch
        {
            TipoPassoCadastro.Nome => Texto(textos.CadastroNome, nameof(TextosEvento.CadastroNome)),
            TipoPassoCadastro.WhatsApp => Texto(textos.CadastroWhatsApp, nameof(TextosEvento.CadastroWhatsApp)),
            TipoPassoCadastro.Email => Texto(textos.CadastroEmail, nameof(TextosEvento.CadastroEmail)),
            TipoPassoCadastro.Aceite => Texto(textos.CadastroAceiteTitulo, nameof(TextosEvento.CadastroAceiteTitulo)),
            _ => passo.Pergunta?.Texto.Trim() ?? ""
        };
        bool comAjuda = !passo.Obrigatorio && passo.Tipo != TipoPassoCadastro.Aceite;
        TxtDicaCadastro.Text = comAjuda ? Texto(textos.CadastroOpcional, nameof(TextosEvento.CadastroOpcional)) : "";
        TxtDicaCadastro.Visibility = comAjuda ? Visibility.Visible : Visibility.Hidden;
        ErroCadastro.Visibility = Visibility.Collapsed;
        bool ultimo = _passoCadastro == total - 1;
        BtnProximoCadastro.Content = ultimo ? Texto(textos.CadastroConcluir, nameof(TextosEvento.CadastroConcluir)) : Texto(textos.CadastroProximo, nameof(TextosEvento.CadastroProximo));
        BtnProximoCadastro.Tag = ultimo ? "\uE73E" : "\uE72A"; // ✔ concluir / seta
        BtnVoltarCadastro.Visibility = _passoCadastro > 0 ? Visibility.Visible : Visibility.Collapsed;

        var teclado = TecladoDo(passo);
        if (teclado == TipoTeclado.Nenhum)
        {
            // Múltipla escolha ou aceite: as opções do próprio passo, sem campo nem teclado.
            CampoCadastro.Visibility = Visibility.Hidden;
            OpcoesCadastro.Visibility = Visibility.Visible;
            _teclasCadastro.Clear();
            TecladoCadastro.Children.Clear();
            TecladoCadastro.Visibility = Visibility.Hidden;
            MontarOpcoesCadastro();
            return;
        }
        CampoCadastro.Visibility = Visibility.Visible;
        OpcoesCadastro.Visibility = Visibility.Hidden;
        OpcoesCadastro.Children.Clear();
        TecladoCadastro.Visibility = Visibility.Visible;
        _textoCadastro = _valoresCadastro[_passoCadastro] ?? "";
        MontarTecladoCadastro(teclado);
        AtualizarCampoCadastro();
    }

    /// <summary>Linhas do teclado da vez: letras de cada pergunta; o teclado numérico não usa linhas.</summary>
    private static List<(string Letra, double Peso)[]> LinhasDoTeclado(TipoTeclado tipo)
    {
        var digitos = LinhaDeTeclas("1 2 3 4 5 6 7 8 9 0");
        var linhas = new List<(string, double)[]>();
        if (tipo == TipoTeclado.Numeros) return linhas;
        if (tipo != TipoTeclado.Nome) linhas.Add(digitos);
        linhas.Add(LinhaDeTeclas("q w e r t y u i o p"));
        linhas.Add(LinhaDeTeclas("a s d f g h j k l ç"));
        if (tipo == TipoTeclado.Email)
        {
            linhas.Add(LinhaDeTeclas("z x c v b n m").Append((TeclaApagar, 1)).ToArray());
            linhas.Add(new (string, double)[] { ("@", 1), (".", 1), (".com", 1.5), (".com.br", 1.8), ("@gmail.com", 2.3), ("@hotmail.com", 2.4) });
        }
        else
        {
            linhas.Add(new (string, double)[] { (TeclaMaiuscula, 1.5) }
                .Concat(LinhaDeTeclas("z x c v b n m")).Append((TeclaApagar, 1.5)).ToArray());
            linhas.Add(Acentos.Select(a => (a, 1.0)).Append((TeclaEspaco, 4)).Append(("'", 1)).Append(("-", 1)).ToArray());
        }
        return linhas;
    }

    /// <summary>Monta o teclado virtual da vez. Os gestos de engrenagem ficam no mesmo botão.</summary>
    private void MontarTecladoCadastro(TipoTeclado tipo)
    {
        _teclasCadastro.Clear();
        TecladoCadastro.Children.Clear();
        if (tipo == TipoTeclado.Numeros)
        {
            // Teclado numérico calculadora: 1 2 3 / 4 5 6 / 7 8 9 / 0 e apagar.
            double lado = Math.Min(300, (GradeCadastro.Width - 60) / 3 - 12);
            double altura = _alturaTecla * 1.1;
            foreach (var fila in new[] { "1 2 3", "4 5 6", "7 8 9", " 0 apagar" })
            {
                var bloco = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                foreach (var celula in fila.Split(' '))
                {
                    if (celula.Length == 0) { bloco.Children.Add(new Border { Width = lado, Margin = new Thickness(6) }); continue; }
                    bloco.Children.Add(CriarTecla(celula, lado, altura, fonte: 54));
                }
                TecladoCadastro.Children.Add(bloco);
            }
            return;
        }
        foreach (var fila in LinhasDoTeclado(tipo))
        {
            var bloco = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            foreach (var (letra, peso) in fila)
            {
                double largura = peso * _ladoTecla + (peso - 1) * 12;
                bloco.Children.Add(CriarTecla(letra, largura, _alturaTecla, fonte: Acentos.Contains(letra) ? 66 : letra.Length > 2 ? 32 : 42));
            }
            TecladoCadastro.Children.Add(bloco);
        }
        AtualizarTeclasCadastro();
    }
}
