/*
 * The print service's static side: finding the printer's queue and talking to it. Resolver lists
 * the Windows queues as plain data and Escolher applies the rule: a named printer is that queue,
 * or, when it is disconnected, the copy Windows made of it on another port; with no name, the
 * connected photo printer (DNP and other dye-sublimation makers, by driver or queue name), never a
 * copy marked "Use printer offline". CriarTicket starts from the queue's own default and asks for
 * the driver's 10x15 paper and, on drivers that offer it, the DNP cut option (CUT_2INCH for strips,
 * CUT_STANDARD otherwise), validated by the driver. MontarPagina lays the photo on the page like
 * ImpressaoGdi does (centred, calibrated, turned to the page's orientation, filling a page of the
 * photo's size), and Escrever hands page and ticket to an XPS writer. The strip cut counts as
 * guaranteed when a DNP's cut option is on, or when the operator confirmed it on this queue; that
 * confirmation is kept in Config.PerfisDnp under ChaveCorteConfirmado, with the queue name, so
 * clearing the saved profiles also drops it. Diagnosticar writes what it found as text.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Xml.Linq;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.App.Impressao;

public sealed partial class ServicoImpressao
{
    /// <summary>
    /// Key in Config.PerfisDnp whose value is the queue on which the operator confirmed the strip
    /// cut; the other keys hold the driver profiles.
    /// </summary>
    private const string ChaveCorteConfirmado = "corteConfirmado";
    private const string Corte2Polegadas = "CUT_2INCH";
    private const string CortePadrao = "CUT_STANDARD";
    /// <summary>A folha 10x15 (4x6 polegadas), em mícrons, lados curto e longo.</summary>
    private const int FolhaCurta = 101600, FolhaLonga = 152400;
    /// <summary>Quanto um papel do driver pode diferir da folha (cobre 100x150 mm e as sobras de corte).</summary>
    private const int ToleranciaFolha = 4000;

    private static readonly XNamespace Psf = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
    private static readonly XNamespace Psk = "http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";

    /// <summary>Trechos de driver (ou de nome) das impressoras DNP.</summary>
    private static readonly string[] MarcasDnp = ["DNP", "DS-RX1", "DS620", "DS820", "DS40", "DS80", "QW410"];
    /// <summary>Trechos de driver (ou de nome) das outras impressoras de foto por sublimação.</summary>
    private static readonly string[] MarcasFoto = ["Citizen", "Mitsubishi", "HiTi", "Kodak", "Selphy", "Sony UP", "Fujifilm ASK"];

    /// <summary>Uma fila do Windows como dado simples: nome, porta, driver, se está desligada e se está marcada "usar offline".</summary>
    internal readonly record struct FilaWindows(string Nome, string Porta, string Driver, bool Desligada, bool MarcadaOffline);

    /// <summary>A fila e a porta da impressora configurada (nula = a de foto ligada); <c>null</c> sem nenhuma.</summary>
    public static (string Fila, string Porta)? Resolver(string? impressora) => Escolher(impressora, ListarFilas());

    /// <summary>
    /// A regra do <see cref="Resolver"/> sobre as filas dadas. Com nome: essa fila (sem diferença
    /// de maiúsculas) ou, se ela está desligada, a cópia ligada que o Windows fez dela noutra porta
    /// (mesmo driver, nome começando pelo dela). Sem nome: a impressora de foto, ligada primeiro,
    /// por ordem de nome, nunca uma cópia marcada "usar offline".
    /// </summary>
    internal static (string Fila, string Porta)? Escolher(string? impressora, IReadOnlyList<FilaWindows> filas)
    {
        if (!string.IsNullOrWhiteSpace(impressora))
        {
            FilaWindows? escolhida = null;
            foreach (FilaWindows f in filas)
                if (string.Equals(f.Nome, impressora, StringComparison.OrdinalIgnoreCase)) escolhida = f;
            if (escolhida is not { } nomeada) return null;
            if (nomeada.Desligada)
            {
                // Windows names the copy "<name> (Cópia 1)" when the same printer comes in on
                // another USB port.
                foreach (FilaWindows f in filas)
                {
                    if (!f.Desligada && !f.MarcadaOffline && f.Porta != nomeada.Porta
                        && string.Equals(f.Driver, nomeada.Driver, StringComparison.OrdinalIgnoreCase)
                        && f.Nome.StartsWith(nomeada.Nome, StringComparison.OrdinalIgnoreCase))
                        return (f.Nome, f.Porta);
                }
            }
            return (nomeada.Nome, nomeada.Porta);
        }

        FilaWindows? melhor = null;
        foreach (FilaWindows f in filas)
        {
            if (f.MarcadaOffline || !(Contem(f.Driver, MarcasDnp) || Contem(f.Driver, MarcasFoto)
                                      || Contem(f.Nome, MarcasDnp) || Contem(f.Nome, MarcasFoto)))
                continue;
            // A connected queue beats a disconnected one; between equals, the first by name.
            if (melhor is not { } atual
                || (atual.Desligada && !f.Desligada)
                || (atual.Desligada == f.Desligada && string.Compare(f.Nome, atual.Nome, StringComparison.OrdinalIgnoreCase) < 0))
                melhor = f;
        }
        return melhor is { } m ? (m.Nome, m.Porta) : null;
    }

    /// <summary>Os nomes das impressoras instaladas no Windows, em ordem.</summary>
    public static List<string> ListarImpressoras()
    {
        List<string> nomes = ListarFilas().Select(f => f.Nome).ToList();
        nomes.Sort(StringComparer.OrdinalIgnoreCase);
        return nomes;
    }

    /// <summary>
    /// O ticket da folha 10x15 para a fila: o padrão da fila com o papel 10x15 do driver e, se o
    /// driver oferece, o corte de 2 polegadas (tirinha) ou o padrão, validado pelo driver.
    /// </summary>
    public static PrintTicket CriarTicket(PrintQueue fila, bool tirinha)
    {
        PrintTicket basico = fila.UserPrintTicket ?? fila.DefaultPrintTicket ?? new PrintTicket();
        XDocument capacidades = Capacidades(fila, basico);
        XDocument delta = NovoTicket(EscolherPapel(Papeis(capacidades)),
            OpcaoCorte(capacidades, tirinha ? Corte2Polegadas : CortePadrao));
        using MemoryStream xml = new();
        delta.Save(xml);
        xml.Position = 0;
        PrintTicket ticket = fila.MergeAndValidatePrintTicket(basico, new PrintTicket(xml)).ValidatedPrintTicket;
        // Each copy goes as its own job, so a ticket always prints one sheet.
        ticket.CopyCount = 1;
        return ticket;
    }

    /// <summary>Grava o ticket como o padrão do usuário para a fila; diz se gravou.</summary>
    public static bool AplicarComoPadrao(PrintQueue fila, PrintTicket ticket)
    {
        try
        {
            PrintTicket basico = fila.UserPrintTicket ?? fila.DefaultPrintTicket ?? new PrintTicket();
            fila.UserPrintTicket = fila.MergeAndValidatePrintTicket(basico, ticket).ValidatedPrintTicket;
            fila.Commit();
            Log.Info($"Configuração padrão gravada na fila {fila.Name}.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Aviso($"Não foi possível gravar a configuração padrão da fila {fila.Name}.", ex);
            return false;
        }
    }

    /// <summary>
    /// A página com a foto, no tamanho da página do ticket: centrada, com a calibração (mm e %),
    /// girada 90° quando a orientação da foto difere da página, preenchendo a página quando ela tem
    /// o tamanho da foto (300 dpi) e, numa página maior, no tamanho real, no centro.
    /// </summary>
    public static DrawingVisual MontarPagina(byte[] jpeg, PrintQueue fila, PrintTicket ticket, CalibracaoImpressora calibracao)
    {
        // WPF units are 1/96 inch; without a size from the driver, the 6x4-inch sheet is used.
        PrintCapabilities capacidades = fila.GetPrintCapabilities(ticket);
        double paginaL = capacidades.OrientedPageMediaWidth ?? ticket.PageMediaSize?.Width ?? 6 * 96;
        double paginaA = capacidades.OrientedPageMediaHeight ?? ticket.PageMediaSize?.Height ?? 4 * 96;

        BitmapImage foto = new();
        foto.BeginInit();
        foto.CacheOption = BitmapCacheOption.OnLoad;
        foto.StreamSource = new MemoryStream(jpeg);
        foto.EndInit();
        foto.Freeze();

        bool girar = (foto.PixelWidth >= foto.PixelHeight) != (paginaL >= paginaA);
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            dc.PushTransform(new TranslateTransform(
                paginaL / 2 + calibracao.DeslocamentoXmm / 25.4 * 96,
                paginaA / 2 + calibracao.DeslocamentoYmm / 25.4 * 96));
            // The scale is in percent; values up to 5% leave the size as it is, as in ImpressaoGdi.
            double escala = calibracao.Escala / 100.0;
            dc.PushTransform(escala > 0.05 ? new ScaleTransform(escala, escala) : Transform.Identity);
            dc.PushTransform(girar ? new RotateTransform(90) : Transform.Identity);

            // After the turn the drawing's width runs along the page's height.
            double l = girar ? paginaA : paginaL;
            double a = girar ? paginaL : paginaA;
            double fotoL = foto.PixelWidth / 300.0 * 96;
            double fotoA = foto.PixelHeight / 300.0 * 96;
            if (l <= fotoL * 1.05 && a <= fotoA * 1.05)
            {
                dc.DrawImage(foto, new Rect(-l / 2, -a / 2, l, a));
            }
            else
            {
                Log.Aviso($"A página da impressora ({l / 96 * 25.4:0} x {a / 96 * 25.4:0} mm) é maior que a folha 15x10: a folha sai no tamanho real, no centro.");
                double lr = Math.Min(l, fotoL);
                double ar = Math.Min(a, fotoA);
                dc.DrawImage(foto, new Rect(-lr / 2, -ar / 2, lr, ar));
            }
            dc.Pop();
            dc.Pop();
            dc.Pop();
        }
        return visual;
    }

    /// <summary>Escreve a página no escritor XPS com o ticket em todos os níveis do documento.</summary>
    public static void Escrever(XpsDocumentWriter escritor, Visual pagina, PrintTicket ticket)
    {
        escritor.WritingPrintTicketRequired += (_, e) => e.CurrentPrintTicket = ticket;
        escritor.Write(pagina, ticket);
    }

    /// <summary>Se a fila é de uma impressora DNP (pelo driver).</summary>
    public static bool EhDnp(PrintQueue fila) => Contem(Driver(fila), MarcasDnp);

    /// <summary>
    /// Se a DNP corta a tirinha sozinha: a configuração da tirinha guardada pela janela (ou, sem
    /// ela, a montada pelo programa e validada pelo driver) tem o corte de 2 polegadas.
    /// </summary>
    public static bool CorteAutomaticoDnp(ConfigCabine config, PrintQueue fila)
    {
        string? perfil = config.PerfisDnp.GetValueOrDefault("tirinha");
        PrintTicket? ticket = perfil is null ? CriarTicket(fila, true) : PerfisDnp.Ticket(fila, perfil);
        return ticket is not null && PerfisDnp.Corte(ticket) == Corte2Polegadas;
    }

    /// <summary>
    /// Consulta a impressora configurada agora: se a tirinha sai cortada nela (corte automático da
    /// DNP ou confirmado pela operadora); <c>null</c> sem impressora. Roda numa thread STA.
    /// </summary>
    public static bool? CorteTirinhaGarantidoAgora(ConfigCabine config)
    {
        (string Fila, string Porta)? alvo = Resolver(config.Impressora);
        if (alvo is null) return null;
        using LocalPrintServer servidor = new();
        using PrintQueue fila = new(servidor, alvo.Value.Fila);
        return SituacaoDoCorte(config, fila) != CorteTirinha.NaoCorta;
    }

    /// <summary>
    /// Relatório em texto da impressora: as filas do Windows, a escolhida, o estado dela, o papel
    /// 10x15 do driver e o corte da DNP. Roda numa thread STA.
    /// </summary>
    public static string Diagnosticar(string? preferida)
    {
        List<string> linhas = [];
        try
        {
            List<FilaWindows> filas = ListarFilas();
            linhas.Add(filas.Count == 0 ? "Nenhuma impressora instalada no Windows." : "Impressoras no Windows:");
            foreach (FilaWindows f in filas)
                linhas.Add($"• {f.Nome}: porta {f.Porta}, driver {f.Driver}, {(f.Desligada ? "desligada" : "ligada")}{(f.MarcadaOffline ? ", marcada \"usar impressora offline\"" : "")}.");

            (string Fila, string Porta)? alvo = Escolher(preferida, filas);
            if (alvo is null)
            {
                linhas.Add(string.IsNullOrWhiteSpace(preferida)
                    ? "Nenhuma impressora de foto encontrada para a escolha automática."
                    : $"A impressora escolhida ({preferida}) não está no Windows.");
                return string.Join(Environment.NewLine, linhas);
            }
            linhas.Add($"Usada pela cabine: {alvo.Value.Fila} (porta {alvo.Value.Porta}){(string.IsNullOrWhiteSpace(preferida) ? ", escolhida sozinha" : "")}.");

            using LocalPrintServer servidor = new();
            using PrintQueue fila = new(servidor, alvo.Value.Fila);
            StatusImpressora status = LerStatus(fila, null);
            linhas.Add($"Situação: {status.Mensagem}{(status.Dica is null ? "" : " (" + status.Dica + ")")}. Trabalhos na fila do Windows: {status.TrabalhosNaFila}.");

            XDocument capacidades = Capacidades(fila, fila.UserPrintTicket ?? fila.DefaultPrintTicket ?? new PrintTicket());
            OpcaoPapel? papel = EscolherPapel(Papeis(capacidades));
            linhas.Add(papel is null
                ? "O driver não oferece papel 10x15: vale o papel padrão da fila."
                : "Papel da folha: " + papel.Texto + ".");
            linhas.Add(EhDnp(fila)
                ? $"DNP: o driver {(OpcaoCorte(capacidades, Corte2Polegadas) is null ? "NÃO oferece" : "oferece")} o corte de 2 polegadas."
                : "Não é DNP: o corte da tirinha vai pela janela da impressora e precisa ser confirmado com a página de teste.");
        }
        catch (Exception ex)
        {
            Log.Aviso("Falha no diagnóstico da impressora.", ex);
            linhas.Add("Falha ao conferir a impressora: " + ex.Message);
        }
        return string.Join(Environment.NewLine, linhas);
    }

    /// <summary>As filas locais e conectadas do Windows como dados simples.</summary>
    private static List<FilaWindows> ListarFilas()
    {
        List<FilaWindows> filas = [];
        using LocalPrintServer servidor = new();
        using PrintQueueCollection todas = servidor.GetPrintQueues(
            new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections });
        foreach (PrintQueue f in todas)
        {
            using (f)
            {
                try
                {
                    filas.Add(new FilaWindows(f.Name, f.QueuePort?.Name ?? "", Driver(f),
                        f.IsOffline || f.IsNotAvailable, ReparoImpressora.TrabalhaOffline(f.Name) == true));
                }
                catch (Exception ex) { Log.Aviso($"A fila {f.Name} não pôde ser lida e ficou de fora.", ex); }
            }
        }
        return filas;
    }

    /// <summary>O estado da fila, na ordem do que mais impede a impressão.</summary>
    private static StatusImpressora LerStatus(PrintQueue fila, string? situacaoCorte)
    {
        fila.Refresh();
        bool semPapel = fila.IsOutOfPaper || fila.HasPaperProblem || !fila.HasToner;
        (string mensagem, string? dica) =
            fila.IsOffline || fila.IsNotAvailable
                ? ("Desligada ou desconectada", ReparoImpressora.TrabalhaOffline(fila.Name) == true
                    ? "No Windows, a fila está em \"Usar impressora offline\": desmarque essa opção na lista de impressoras."
                    : "Ligue a impressora e confira o cabo USB.")
            : semPapel ? ("Sem papel ou fita", "Troque o rolo de papel e a fita. As fotos esperam na fila e saem depois da troca.")
            : fila.IsDoorOpened ? ("Tampa aberta", "Feche a tampa da impressora.")
            : fila.IsPaperJammed ? ("Papel enroscado", "Abra a impressora, tire o papel preso e feche.")
            : fila.IsPaused ? ("Fila pausada no Windows", "Retome a fila na lista de impressoras do Windows.")
            : fila.IsInError || fila.NeedUserIntervention ? ("Com erro", "Desligue e ligue a impressora.")
            : (fila.IsPrinting ? "Imprimindo" : "Pronta", null);
        string modelo = Driver(fila);
        return new StatusImpressora(dica is null, mensagem, dica, modelo.Length > 0 ? modelo : null,
            semPapel, situacaoCorte, fila.NumberOfJobs);
    }

    private static CorteTirinha SituacaoDoCorte(ConfigCabine config, PrintQueue fila)
    {
        if (EhDnp(fila) && CorteAutomaticoDnp(config, fila)) return CorteTirinha.AutomaticoDnp;
        return CorteConfirmado(config, fila.Name) ? CorteTirinha.PelaJanelaDaImpressora : CorteTirinha.NaoCorta;
    }

    private static bool CorteConfirmado(ConfigCabine config, string fila) =>
        string.Equals(config.PerfisDnp.GetValueOrDefault(ChaveCorteConfirmado), fila, StringComparison.OrdinalIgnoreCase);

    private static string Driver(PrintQueue fila)
    {
        try { return fila.QueueDriver?.Name ?? ""; }
        catch (PrintSystemException) { return ""; }
    }

    private static bool Contem(string texto, string[] trechos)
    {
        foreach (string trecho in trechos)
            if (texto.Contains(trecho, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static XDocument Capacidades(PrintQueue fila, PrintTicket ticket)
    {
        using MemoryStream xml = fila.GetPrintCapabilitiesAsXml(ticket);
        return XDocument.Load(xml);
    }

    /// <summary>O espaço de nomes e o nome local de um nome qualificado ("prefixo:nome") lido no elemento.</summary>
    private static (string Espaco, string Local) Qualificar(XElement elemento, string nome)
    {
        int doisPontos = nome.IndexOf(':');
        string prefixo = doisPontos < 0 ? "" : nome[..doisPontos];
        XNamespace? espaco = prefixo.Length == 0 ? elemento.GetDefaultNamespace() : elemento.GetNamespaceOfPrefix(prefixo);
        return (espaco?.NamespaceName ?? "", nome[(doisPontos + 1)..]);
    }

    /// <summary>Os papéis (psk:PageMediaSize) que o driver oferece, com o tamanho em mícrons.</summary>
    private static List<OpcaoPapel> Papeis(XDocument capacidades)
    {
        List<OpcaoPapel> papeis = [];
        foreach (XElement recurso in capacidades.Descendants(Psf + "Feature"))
        {
            if (Qualificar(recurso, (string?)recurso.Attribute("name") ?? "") != (Psk.NamespaceName, "PageMediaSize")) continue;
            foreach (XElement opcao in recurso.Elements(Psf + "Option"))
            {
                string? nome = (string?)opcao.Attribute("name");
                if (nome is null) continue;
                string? exibicao = null;
                int largura = 0, altura = 0;
                foreach (XElement propriedade in opcao.Elements())
                {
                    string valor = (string?)propriedade.Element(Psf + "Value") ?? "";
                    switch (Qualificar(propriedade, (string?)propriedade.Attribute("name") ?? "").Local)
                    {
                        case "DisplayName": exibicao = valor; break;
                        case "MediaSizeWidth": int.TryParse(valor, out largura); break;
                        case "MediaSizeHeight": int.TryParse(valor, out altura); break;
                    }
                }
                if (largura > 0 && altura > 0)
                    papeis.Add(new OpcaoPapel(nome, exibicao, Qualificar(opcao, nome).Espaco, largura, altura));
            }
        }
        return papeis;
    }

    /// <summary>O papel mais perto da folha 10x15 (em qualquer orientação), dentro da tolerância.</summary>
    private static OpcaoPapel? EscolherPapel(List<OpcaoPapel> papeis)
    {
        OpcaoPapel? melhor = null;
        int menorDiferenca = int.MaxValue;
        foreach (OpcaoPapel papel in papeis)
        {
            int curta = Math.Abs(Math.Min(papel.LarguraMicrons, papel.AlturaMicrons) - FolhaCurta);
            int longa = Math.Abs(Math.Max(papel.LarguraMicrons, papel.AlturaMicrons) - FolhaLonga);
            if (curta > ToleranciaFolha || longa > ToleranciaFolha || curta + longa >= menorDiferenca) continue;
            melhor = papel;
            menorDiferenca = curta + longa;
        }
        return melhor;
    }

    /// <summary>O recurso do driver que tem a opção pedida (ex.: CUT_2INCH), com os espaços de nomes; <c>null</c> sem ela.</summary>
    private static (string EspacoRecurso, string Recurso, string EspacoOpcao, string Opcao)? OpcaoCorte(XDocument capacidades, string opcaoProcurada)
    {
        foreach (XElement recurso in capacidades.Descendants(Psf + "Feature"))
        {
            foreach (XElement opcao in recurso.Elements(Psf + "Option"))
            {
                (string espaco, string local) = Qualificar(opcao, (string?)opcao.Attribute("name") ?? "");
                if (local != opcaoProcurada) continue;
                (string espacoRecurso, string nomeRecurso) = Qualificar(recurso, (string?)recurso.Attribute("name") ?? "");
                return (espacoRecurso, nomeRecurso, espaco, local);
            }
        }
        return null;
    }

    /// <summary>O ticket com só o papel e o corte pedidos, para juntar ao padrão da fila.</summary>
    private static XDocument NovoTicket(OpcaoPapel? papel, (string EspacoRecurso, string Recurso, string EspacoOpcao, string Opcao)? corte)
    {
        XElement raiz = new(Psf + "PrintTicket", new XAttribute("version", "1"),
            new XAttribute(XNamespace.Xmlns + "psf", Psf.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "psk", Psk.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xsd", Xsd.NamespaceName));
        int novos = 0;
        // Driver-private names ("ns0000:...") need their namespace declared on the ticket.
        string Nome(string espaco, string local)
        {
            if (espaco.Length == 0) return local;
            string? prefixo = raiz.GetPrefixOfNamespace(espaco);
            if (prefixo is null)
            {
                prefixo = "ns" + ++novos;
                raiz.Add(new XAttribute(XNamespace.Xmlns + prefixo, espaco));
            }
            return prefixo + ":" + local;
        }
        XElement Medida(string nome, int microns) =>
            new(Psf + "ScoredProperty", new XAttribute("name", "psk:" + nome),
                new XElement(Psf + "Value", new XAttribute(Xsi + "type", "xsd:integer"), microns));

        if (papel is not null)
        {
            raiz.Add(new XElement(Psf + "Feature", new XAttribute("name", "psk:PageMediaSize"),
                new XElement(Psf + "Option", new XAttribute("name", Nome(papel.Espaco ?? "", papel.Nome[(papel.Nome.IndexOf(':') + 1)..])),
                    Medida("MediaSizeWidth", papel.LarguraMicrons),
                    Medida("MediaSizeHeight", papel.AlturaMicrons))));
        }
        if (corte is { } c)
        {
            raiz.Add(new XElement(Psf + "Feature", new XAttribute("name", Nome(c.EspacoRecurso, c.Recurso)),
                new XElement(Psf + "Option", new XAttribute("name", Nome(c.EspacoOpcao, c.Opcao)))));
        }
        return new XDocument(raiz);
    }
}
