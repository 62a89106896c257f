using Cabine.App.Impressao;
using Cabine.Core.Config;
using Cabine.Core.Layout;
using Fila = Cabine.App.Impressao.ServicoImpressao.FilaWindows;

namespace Cabine.Tests.Impressao;

public class ImpressaoTestes
{
    private static readonly Fila[] Filas =
    [
        new("Microsoft Print to PDF", "PORTPROMPT:", "Microsoft Print To PDF", false, false),
        new("Escritório", "USB003", "HP LaserJet", false, false),
        // A DNP desligada na porta original, a cópia que o Windows fez na outra porta e uma cópia
        // marcada "usar offline" (a do diagnóstico do corte), que vem antes pelo nome.
        new("DNP DS-RX1", "USB001", "DS-RX1", true, false),
        new("DNP DS-RX1 (Cópia 1)", "USB002", "DS-RX1", false, false),
        new("DNP DS-RX1 (Aux)", "USB002", "DS-RX1", false, true),
    ];

    [Theory]
    [InlineData("dnp ds-rx1 (cópia 1)", "DNP DS-RX1 (Cópia 1)", "USB002")]
    [InlineData("DNP DS-RX1", "DNP DS-RX1 (Cópia 1)", "USB002")]
    [InlineData("Escritório", "Escritório", "USB003")]
    [InlineData("Não instalada", null, null)]
    [InlineData(null, "DNP DS-RX1 (Cópia 1)", "USB002")]
    [InlineData("  ", "DNP DS-RX1 (Cópia 1)", "USB002")]
    public void EscolheAFilaPeloNomeEPelaPorta(string? impressora, string? fila, string? porta)
    {
        var escolhida = ServicoImpressao.Escolher(impressora, Filas);
        Assert.Equal(fila, escolhida?.Fila);
        Assert.Equal(porta, escolhida?.Porta);
    }

    [Fact]
    public void AutomaticoSoEscolheImpressoraDeFotoQueImprime()
    {
        // Sem impressora de foto, a automática não cai na de escritório nem na cópia offline.
        Assert.Null(ServicoImpressao.Escolher(null, [Filas[0], Filas[1], Filas[4]]));
        // Só a desligada: ela é escolhida (o estado mostra "desligada" em vez de sumir).
        Assert.Equal("DNP DS-RX1", ServicoImpressao.Escolher(null, [Filas[1], Filas[2]])?.Fila);
    }

    [Theory]
    [InlineData("porta=0;status=65537;restantes=154;serie=DS1234\r\n", 154, "DS1234")]
    // Porta com erro (bit alto) é pulada; vale a próxima.
    [InlineData("porta=0;status=-2147483647\r\nporta=1;status=65537;restantes=80;serie=A;B 9\r\n", 80, "A;B 9")]
    // Fim do papel e fim da fita: não resta nada, seja qual for o contador.
    [InlineData("porta=0;status=65544;restantes=12;serie=X", 0, "X")]
    [InlineData("porta=0;status=65552;restantes=12;serie=X", 0, "X")]
    [InlineData("porta=0;status=65537;restantes=0;serie=", 0, null)]
    public void LeARespostaDaDnp(string resposta, int restantes, string? serie)
    {
        var leitura = StatusDnp.Interpretar(resposta);
        Assert.Equal(new LeituraDnp(restantes, serie), leitura);
    }

    [Theory]
    [InlineData("")]
    [InlineData("porta=0;status=0\r\nporta=1;status=-2147483648")]
    [InlineData("porta=0;status=65537;restantes=-1;serie=X")]
    [InlineData("Add-Type : não foi possível carregar CspStat.dll")]
    public void RespostaSemPortaValidaNaoDaLeitura(string resposta) =>
        Assert.Null(StatusDnp.Interpretar(resposta));

    [Theory]
    // Sem o corte garantido, a tirinha da sessão fica guardada; a folha de teste da tirinha sai,
    // porque é nela que a operadora confere o corte. Os outros formatos nunca esperam.
    [InlineData(FormatoArte.Tirinha, "Cabine 0001", false, true)]
    [InlineData(FormatoArte.Tirinha, "Teste Tirinha", false, false)]
    [InlineData(FormatoArte.Tirinha, "Cabine 0001", true, false)]
    [InlineData(FormatoArte.FotoTira, "Cabine 0001", false, false)]
    public void SoATirinhaDaSessaoEsperaOCorte(FormatoArte formato, string nome, bool garantido, bool espera) =>
        Assert.Equal(espera, ServicoImpressao.EsperaOCorte(new TrabalhoImpressao([1], formato, 1, nome),
            garantido ? CorteTirinha.PelaJanelaDaImpressora : CorteTirinha.NaoCorta));

    [Fact]
    public void SemImpressoraOPedidoEsperaNaFila()
    {
        // O serviço é criado sem tocar na impressão do Windows; sem a fila pedida, o estado não é
        // Ok, a tirinha não é garantida e o pedido espera (não é desistido).
        var config = new ConfigCabine { Impressora = "Fila que não existe" };
        using var servico = new ServicoImpressao(() => config);
        bool desistiu = false;
        servico.TrabalhoDesistido += (_, _) => desistiu = true;
        servico.Enfileirar(new TrabalhoImpressao([1, 2, 3], FormatoArte.Tirinha, 2, "Teste tirinha"));
        // The worker starts in the constructor and may publish before a handler could subscribe.
        Assert.True(SpinWait.SpinUntil(() => servico.UltimoStatus.Mensagem != "Conferindo a impressora…",
            TimeSpan.FromSeconds(15)));
        Assert.False(servico.UltimoStatus.Ok);
        Assert.False(servico.TirinhaGarantida());
        Assert.False(desistiu);
    }
}
