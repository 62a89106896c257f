/*
 * Builds the help window that lists common booth problems as collapsible entries. Abrir creates a
 * non-modal window, has AjudaPainel size and place it against the panel window, and fills it with
 * what Montar returns. Montar is public, so its content can also be hosted elsewhere. It walks the
 * static Ocorrencias array in order and turns each record into an Expander whose body holds two
 * labelled texts made by Linha, followed by a fixed support tip. Only the first entry starts
 * expanded, and the shared colors and pieces come from AjudaPainel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cabine.App.Operador;

/// <summary>O que fazer se… — ocorrências comuns em evento, em
/// linguagem simples. Abre de qualquer janela do painel, lado a lado
/// pelo mesmo cálculo da Ajuda.</summary>
internal static class JanelaOQueFazer
{
    /// <summary>
    /// dono becomes the Owner, so the window centers on it and stays above it; painel is only
    /// passed on to AjudaPainel.VestirJanela for sizing and placement.
    /// </summary>
    public static void Abrir(Window dono, Window painel)
    {
        var janela = new Window
        {
            Title = "O que fazer se…",
            Width = 820,
            Height = 820,
            MinWidth = 480,
            MinHeight = 400,
            Owner = dono,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Runs before Show, so whatever it sets on the window is already in effect when the window
        // first appears.
        AjudaPainel.VestirJanela(janela, painel);
        // Montar receives the window itself so that its Fechar button can close it.
        janela.Content = Montar(janela);
        // Show rather than ShowDialog: the call returns at once, and the operator can keep using
        // the other windows.
        janela.Show();
    }

    /// <summary>Monta a lista de ocorrências (a primeira já aberta) e o
    /// botão Fechar embaixo.</summary>
    public static UIElement Montar(Window janela)
    {
        // Vertical list holding the heading, the tip, then one block per problem. It sits inside a
        // ScrollViewer because the entries can be taller than the window once several are open.
        var lista = new StackPanel();
        lista.Children.Add(
            new TextBlock
            {
                Text = "O que fazer se…",
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = AjudaPainel.Indigo,
            }
        );
        lista.Children.Add(
            AjudaPainel.Dica(
                "Toque no problema para ver a solução. O plano completo está no arquivo PLANO_DE_CONTINGENCIA.md, na pasta do programa.",
                4
            )
        );
        // True only on the first pass of the loop, so only the first entry in Ocorrencias opens
        // expanded. With an empty array nothing expands, and only the heading, tip and button
        // show.
        var primeira = true;
        foreach (var ocorrencia in Ocorrencias)
        {
            // Body shown when the entry is expanded: what the software does by itself, what the
            // operator does, then the same support tip for every entry.
            var corpo = new StackPanel { Margin = new Thickness(6, 6, 6, 4) };
            corpo.Children.Add(
                Linha("O programa já faz sozinho", ocorrencia.Sozinho, AjudaPainel.Ok)
            );
            corpo.Children.Add(
                Linha("Você faz em 1 minuto", ocorrencia.Voce, AjudaPainel.TurquesaForte)
            );
            corpo.Children.Add(
                AjudaPainel.Dica(
                    "Ainda com problema? Rode o Diagnóstico rápido e toque em 'Enviar para o suporte'.",
                    6
                )
            );
            // The title is placed in a wrapping TextBlock instead of being given as a plain
            // string, so long titles can wrap when the window is narrow (MinWidth is 480).
            var expansor = new Expander
            {
                Header = new TextBlock
                {
                    Text = ocorrencia.Titulo,
                    FontSize = 16.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = AjudaPainel.Indigo,
                    TextWrapping = TextWrapping.Wrap,
                },
                Content = corpo,
                IsExpanded = primeira,
            };
            // Cleared after the first Expander is built, so every later one starts collapsed.
            primeira = false;
            lista.Children.Add(AjudaPainel.Bloco(expansor, 8));
        }

        // The button is created through AjudaPainel for the shared look; the Click handler added
        // here is what closes the window passed to Montar.
        var voltar = AjudaPainel.Botao("Fechar", false, null);
        voltar.HorizontalAlignment = HorizontalAlignment.Left;
        voltar.Click += (_, _) => janela.Close();
        // DockPanel stretches its last child into the space that is left. The button is added
        // first and docked to the bottom, so it stays visible while only the list scrolls.
        var conteudo = new DockPanel { Margin = new Thickness(22, 16, 22, 16) };
        DockPanel.SetDock(voltar, Dock.Bottom);
        conteudo.Children.Add(voltar);
        // This must stay the last child so that it fills all the space above the Fechar button.
        conteudo.Children.Add(
            new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = lista,
            }
        );
        return conteudo;
    }

    /// <summary>
    /// Builds one labelled paragraph. The bold heading uses the given brush, so the two kinds of
    /// answer are told apart by color, and the wrapping body text below it uses AjudaPainel.Indigo.
    /// </summary>
    private static StackPanel Linha(string titulo, string texto, Brush cor)
    {
        var linha = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        linha.Children.Add(
            new TextBlock
            {
                Text = titulo,
                FontWeight = FontWeights.Bold,
                Foreground = cor,
                FontSize = 14.5,
            }
        );
        linha.Children.Add(
            new TextBlock
            {
                Text = texto,
                Foreground = AjudaPainel.Indigo,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21,
            }
        );
        return linha;
    }

    /// <summary>
    /// The window shows entries in this array's order. Each entry gives Titulo, then what the
    /// software does alone (Sozinho), then the operator's steps (Voce). The texts are shown
    /// verbatim, so the times and limits they mention are only help wording and are not enforced by
    /// this code.
    /// </summary>
    internal static readonly Ocorrencia[] Ocorrencias =
    [
        new Ocorrencia(
            "A câmera desconectou ou travou",
            "Tenta reconectar sozinho a cada poucos segundos. Se a câmera cair no meio da sessão, a sessão termina com uma mensagem educada e a cabine volta ao início.",
            "Confira o cabo USB nas duas pontas. Desligue e ligue a câmera. Se não voltar em 30 s, feche outros programas da câmera (se estiverem abertos) e rode o Diagnóstico rápido."
        ),
        new Ocorrencia(
            "A câmera ficou sem bateria",
            "Mostra o aviso \"bateria fraca\" para o operador e, quando a câmera desliga, avisa o convidado que está ajustando a câmera.",
            "Troque a bateria (deixe uma carregada sempre perto). Use o adaptador de tomada (bateria falsa) em eventos longos."
        ),
        new Ocorrencia(
            "O foco não acha",
            "A câmera tenta de novo; se não disparar, a foto é tentada mais 2 vezes.",
            "Confira a chave AF na lente, a luz no rosto e se há algo na frente da lente. Em lugar escuro, ligue a luz de apoio."
        ),
        new Ocorrencia(
            "Impressora offline, sem papel ou com papel errado",
            "A foto fica na fila e sai sozinha quando a impressora voltar (até 30 min). Sem papel de verdade, a tela inicial mostra \"O papel acabou\" (nunca em evento Só digital).",
            "Ligue a impressora, feche a tampa, troque o rolo e a fita juntos e toque em \"Troquei o papel\". Confira o tamanho do papel na aba Impressora."
        ),
        new Ocorrencia(
            "O corte da tirinha saiu errado",
            "Escolhe o corte pelo formato da arte (tirinha = corte de 2 polegadas).",
            "Na aba Impressora, abra a configuração da tirinha e confira o '2inch cut' ligado. Imprima uma folha de teste pelo Diagnóstico."
        ),
        new Ocorrencia(
            "A internet ou a nuvem caiu (evento digital)",
            "O QR code continua saindo (a foto sobe depois). A tela final passa a mostrar o Wi-Fi do equipamento, o QR da foto direto da cabine e o \"Receber depois por e-mail\". Volta ao normal sozinha.",
            "Deixe o roteador ou o hotspot ligado com o mesmo nome e senha configurados. Avise os convidados que podem baixar pelo Wi-Fi da cabine ou receber depois."
        ),
        new Ocorrencia(
            "A Cloudflare caiu inteira",
            "Funciona igual à queda da internet: as fotos ficam na fila e sobem quando a nuvem voltar.",
            "Use o Wi-Fi do equipamento e o \"Receber depois\". Não feche o programa: a fila sobe sozinha depois."
        ),
        new Ocorrencia(
            "O computador reiniciou",
            "Com 'Abrir o programa junto com o Windows' ligado (aba Equipamento), ele abre sozinho. As fotos, o evento em uso e as filas ficam salvos no disco.",
            "Espere o Windows e o programa abrirem (ou abra pelo ícone). Toque em Iniciar evento e rode o Diagnóstico rápido antes do próximo convidado."
        ),
        new Ocorrencia(
            "O programa fechou",
            "O Windows reabre o programa sozinho e ele volta direto ao evento.",
            "Se não abrir em 1 minuto, abra pelo ícone do IxtaLia. Depois, mande o código do Diagnóstico para o suporte."
        ),
        new Ocorrencia(
            "A tela de toque não responde",
            "O mouse continua funcionando.",
            "Confira o cabo USB do toque (além do HDMI). Tire e coloque de novo. No Diagnóstico, o passo \"Tela e toque\" diz se o Windows vê o toque."
        ),
        new Ocorrencia(
            "Problema na licença",
            "Funciona até 30 dias sem internet. Sem licença válida, as fotos saem com marca d'água, mas a cabine nunca para.",
            "Conecte o computador à internet por alguns minutos (renova sozinho). Se pedir, entre de novo com a conta na aba Equipamento."
        ),
        new Ocorrencia(
            "A fila de fotos não sobe",
            "Tenta de novo sozinha, sem perder nada; o evento em uso vai primeiro.",
            "Confira a internet e a conta IxtaLia (aba Equipamento). Use \"Testar conexão\" na aba Compartilhar. Deixe a cabine ligada até a fila zerar."
        ),
        new Ocorrencia(
            "O convidado não recebeu a foto",
            "A foto e o e-mail ficam na fila até subir; o link do QR passa a abrir quando a foto chega.",
            "Peça para esperar alguns minutos e abrir o link de novo. Pela galeria da cabine, mostre o QR da foto. Confira a fila de e-mails na aba Compartilhar."
        ),
        new Ocorrencia(
            "O relógio do computador está errado",
            "A licença confere a data e avisa quando o relógio foi voltado.",
            "No Windows: Configurações > Hora e idioma > Data e hora > Sincronizar agora. O Diagnóstico compara com a hora da nuvem."
        ),
        new Ocorrencia(
            "O disco está cheio",
            "O Diagnóstico avisa abaixo de 5 GB livres.",
            "Copie as fotos de eventos antigos para um HD externo, exclua esses eventos na aba Eventos e esvazie a Lixeira."
        ),
    ];

    /// <summary>Uma ocorrência: o que o programa faz sozinho e o que o
    /// operador faz, em linguagem simples.</summary>
    internal sealed record Ocorrencia(string Titulo, string Sozinho, string Voce);
}
