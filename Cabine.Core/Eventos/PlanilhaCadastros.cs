/*
 * A planilha dos cadastros de um evento, na pasta do evento: um arquivo CSV que o Excel abre
 * direto (separado por ";", UTF-8 com BOM), uma linha por convidado. Cada cadastro vai para
 * a planilha mais nova; quando as perguntas mudam, ou quando a planilha está aberta (travada)
 * no Excel, começa uma planilha nova (cadastros_2.csv, cadastros_3.csv...), sem perder nada.
 */
using System.Text;
using System.Text.RegularExpressions;
using Cabine.Core.Infra;

namespace Cabine.Core.Eventos;

/// <summary>As planilhas (CSV) dos cadastros de um evento.</summary>
public static partial class PlanilhaCadastros
{
    private static readonly object _trava = new();

    [GeneratedRegex(@"^cadastros(?:_(\d+))?\.csv$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NomeArquivo();

    /// <summary>
    /// Acrescenta o cadastro à planilha mais nova do evento (criando-a se preciso) e devolve o
    /// caminho do arquivo gravado.
    /// </summary>
    public static string Gravar(string pastaEvento, ConfigCadastro config, RespostaCadastro resposta)
    {
        var perguntas = config.PerguntasValidas();
        var cabecalho = new List<string?> { "Data", "Hora", "Sessão", "Nome", "WhatsApp", "E-mail" };
        cabecalho.AddRange(perguntas.Select(p => p.Texto.Trim()));
        cabecalho.Add("Aceita contato");
        var valores = new List<string?>
        {
            resposta.Quando.ToString("yyyy-MM-dd"),
            resposta.Quando.ToString("HH:mm:ss"),
            resposta.Sessao,
            resposta.Nome,
            CadastroConvidado.MascaraCelular(resposta.WhatsApp),
            resposta.Email
        };
        valores.AddRange(perguntas.Select((_, i) => i < resposta.Respostas.Count ? resposta.Respostas[i] : null));
        valores.Add(config.PedirAceiteContato ? (resposta.AceitouContato ? "Sim" : "Não") : "");
        string linhaCabecalho = Linha(cabecalho), linha = Linha(valores);

        lock (_trava)
        {
            Directory.CreateDirectory(pastaEvento);
            var arquivos = Arquivos(pastaEvento);
            if (arquivos.Count > 0)
            {
                string atual = arquivos[^1];
                try
                {
                    // Mesmas colunas: segue na mesma planilha.
                    if (PrimeiraLinha(atual) == linhaCabecalho)
                    {
                        using var fluxo = new FileStream(atual, FileMode.Append, FileAccess.Write, FileShare.Read);
                        using var escritor = new StreamWriter(fluxo, new UTF8Encoding(false));
                        escritor.Write(linha + "\r\n");
                        return atual;
                    }
                }
                catch (IOException e)
                {
                    Log.Aviso("A planilha dos cadastros está em uso (aberta no Excel?); o cadastro vai para uma planilha nova.", e);
                }
            }
            int numero = arquivos.Count == 0 ? 1 : Numero(arquivos[^1]) + 1;
            string novo;
            while (File.Exists(novo = Path.Combine(pastaEvento, numero == 1 ? "cadastros.csv" : $"cadastros_{numero}.csv"))) numero++;
            // Com BOM: o Excel reconhece o UTF-8 e mostra os acentos.
            File.WriteAllText(novo, linhaCabecalho + "\r\n" + linha + "\r\n", new UTF8Encoding(true));
            return novo;
        }
    }

    /// <summary>As planilhas de cadastros do evento, da mais antiga à mais nova.</summary>
    public static List<string> Arquivos(string pastaEvento)
    {
        if (!Directory.Exists(pastaEvento)) return new List<string>();
        return Directory.EnumerateFiles(pastaEvento, "cadastros*.csv")
            .Where(a => NomeArquivo().IsMatch(Path.GetFileName(a)))
            .OrderBy(Numero)
            .ToList();
    }

    /// <summary>Quantos cadastros (linhas fora o cabeçalho) há em todas as planilhas do evento.</summary>
    public static int Contar(string pastaEvento)
    {
        int total = 0;
        foreach (string arquivo in Arquivos(pastaEvento))
            total += Math.Max(0, LerLinhas(arquivo).Count(l => l.Length > 0) - 1);
        return total;
    }

    /// <summary>Apaga todas as planilhas de cadastros do evento; devolve quantas apagou.</summary>
    public static int ApagarTodos(string pastaEvento)
    {
        lock (_trava)
        {
            var arquivos = Arquivos(pastaEvento);
            foreach (string arquivo in arquivos) File.Delete(arquivo);
            return arquivos.Count;
        }
    }

    private static int Numero(string arquivo)
    {
        var m = NomeArquivo().Match(Path.GetFileName(arquivo));
        return m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 1;
    }

    private static string? PrimeiraLinha(string arquivo) => LerLinhas(arquivo).FirstOrDefault();

    // Lê mesmo com a planilha aberta em outro programa.
    private static List<string> LerLinhas(string arquivo)
    {
        using var fluxo = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var leitor = new StreamReader(fluxo, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var linhas = new List<string>();
        while (leitor.ReadLine() is { } l) linhas.Add(l);
        return linhas;
    }

    // Uma linha do CSV: campos com ";" ou aspas vão entre aspas; quebras de linha viram espaço.
    private static string Linha(IEnumerable<string?> campos) => string.Join(";", campos.Select(c =>
    {
        string v = (c ?? "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        return v.Contains(';') || v.Contains('"') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }));
}
