/*
 * The rules and wire format of the owner's online panel (Painel do Dono). The Estado* helpers turn
 * the booth's state into the short words the heartbeat carries; the Situacao* helpers grade the
 * disk and the clock for the quick diagnosis; JsonStatus and JsonDiagnostico write the messages;
 * the Ler* helpers read the panel's answers. DeveEnviar spaces the heartbeats: a changed status
 * goes at most once a minute, an unchanged one every five minutes.
 */
using System.Text.Json;

namespace Cabine.Core.Infra;

/// <summary>Regras e mensagens do Painel do Dono.</summary>
public static class PainelDono
{
    /// <summary>Um estado que mudou vai no máximo uma vez por minuto.</summary>
    private static readonly TimeSpan EntreMudancas = TimeSpan.FromMinutes(1);

    /// <summary>Sem mudança, o sinal de vida repete a cada cinco minutos.</summary>
    private static readonly TimeSpan EntreSinais = TimeSpan.FromMinutes(5);

    private const long Gb = 1024L * 1024 * 1024;

    /// <summary>Abaixo disto o disco pede atenção.</summary>
    private const long DiscoPouco = 10 * Gb;

    /// <summary>Abaixo disto as fotos podem parar de ser salvas.</summary>
    private const long DiscoQuaseCheio = 2 * Gb;

    private static readonly JsonSerializerOptions Opcoes = new(JsonSerializerDefaults.Web);

    /// <summary>Se o sinal de vida sai agora: o primeiro sempre; depois, conforme o estado mudou ou não.</summary>
    public static bool DeveEnviar(DateTime agora, DateTime? ultimaTentativa, bool mudou) =>
        ultimaTentativa is not DateTime ultima || agora - ultima >= (mudou ? EntreMudancas : EntreSinais);

    /// <summary>
    /// O que identifica uma mudança de estado: contadores e números que andam sozinhos ficam de fora
    /// (seguem no sinal de vida periódico).
    /// </summary>
    public static string Assinatura(StatusCabine status) => string.Join("|",
        status.Versao, status.Evento, status.NomeEvento, status.Entrega, status.Camera, status.AvisoCamera,
        status.Impressora, status.ModeloImpressora, status.Papel, status.Internet, status.Disco, status.Encerrando);

    /// <summary>O corpo do POST api/status.</summary>
    public static string JsonStatus(StatusCabine status) => JsonSerializer.Serialize(status, Opcoes);

    /// <summary>O corpo do POST api/diagnostico: a cabine, o evento e cada passo com o resultado.</summary>
    public static string JsonDiagnostico(string versao, string maquina, string? evento, string? nomeEvento,
        IEnumerable<ItemDiagnostico> itens) => JsonSerializer.Serialize(new
        {
            versao,
            maquina,
            evento,
            nomeEvento,
            itens = itens.Select(i => new { nome = i.Nome, situacao = i.Situacao.ToString().ToLowerInvariant(), detalhe = i.Detalhe }),
        }, Opcoes);

    /// <summary>Câmera: "ok", "atencao" (com aviso), "desconectada" ou "erro".</summary>
    public static string EstadoCamera(bool pronta, bool erro, bool aviso) =>
        erro ? "erro" : !pronta ? "desconectada" : aviso ? "atencao" : "ok";

    /// <summary>Impressora: "sem-impressao" (evento não imprime), "erro", "imprimindo" ou "ok".</summary>
    public static string EstadoImpressora(bool imprime, bool ok, int trabalhosNaFila) =>
        !imprime ? "sem-impressao" : !ok ? "erro" : trabalhosNaFila > 0 ? "imprimindo" : "ok";

    /// <summary>Papel: "sem-impressao", "acabou", "acabando" (no limite de aviso ou abaixo) ou "ok".</summary>
    public static string EstadoPapel(bool imprime, bool semPapel, int? restante, int avisarQuandoRestar) =>
        !imprime ? "sem-impressao" : semPapel ? "acabou" : restante <= avisarQuandoRestar ? "acabando" : "ok";

    /// <summary>Internet: "fora", "desconhecida" (ainda sem medida), "lenta" (mais de 2 s) ou "ok".</summary>
    public static string EstadoInternet(bool fora, TimeSpan? ultimoTempo) =>
        fora ? "fora" : ultimoTempo is not TimeSpan tempo ? "desconhecida" : tempo > TimeSpan.FromSeconds(2) ? "lenta" : "ok";

    /// <summary>Disco: "erro" quando uma gravação falhou, "desconhecido" sem medida, senão pelo espaço livre.</summary>
    public static string EstadoDisco(long? livre, bool falhaGravacao) =>
        falhaGravacao ? "erro" : livre is not long bytes ? "desconhecido" : SituacaoDisco(bytes) switch
        {
            SituacaoDiagnostico.Ok => "ok",
            SituacaoDiagnostico.Atencao => "atencao",
            _ => "erro",
        };

    /// <summary>Espaço livre: atenção abaixo de 10 GB, erro abaixo de 2 GB.</summary>
    public static SituacaoDiagnostico SituacaoDisco(long bytesLivres) =>
        bytesLivres < DiscoQuaseCheio ? SituacaoDiagnostico.Erro
        : bytesLivres < DiscoPouco ? SituacaoDiagnostico.Atencao
        : SituacaoDiagnostico.Ok;

    /// <summary>
    /// Aviso da tela quando o disco está baixo; null quando há espaço. O texto não leva o número, para
    /// só mudar quando a faixa muda.
    /// </summary>
    public static string? AvisoDisco(long bytesLivres, string disco) => SituacaoDisco(bytesLivres) switch
    {
        SituacaoDiagnostico.Erro => $"Disco {disco} quase cheio (menos de 2 GB livres): as fotos podem parar de ser salvas.",
        SituacaoDiagnostico.Atencao => $"Pouco espaço no disco {disco} (menos de 10 GB livres).",
        _ => null,
    };

    /// <summary>Diferença do relógio para a hora da nuvem: até 2 min ok, até 30 min atenção, além disso erro.</summary>
    public static SituacaoDiagnostico SituacaoRelogio(TimeSpan diferenca)
    {
        TimeSpan absoluta = diferenca.Duration();
        return absoluta <= TimeSpan.FromMinutes(2) ? SituacaoDiagnostico.Ok
            : absoluta <= TimeSpan.FromMinutes(30) ? SituacaoDiagnostico.Atencao
            : SituacaoDiagnostico.Erro;
    }

    /// <summary>O nome da situação como o selo do diagnóstico mostra.</summary>
    public static string TextoSituacao(SituacaoDiagnostico situacao) => situacao switch
    {
        SituacaoDiagnostico.Ok => "OK",
        SituacaoDiagnostico.Atencao => "Atenção",
        SituacaoDiagnostico.Erro => "Erro",
        _ => "Pendente",
    };

    /// <summary>Resumo do diagnóstico: "Tudo certo: 8 de 8 OK" ou "6 de 8 OK, 1 com erro, 1 pedindo atenção".</summary>
    public static string Resumo(IReadOnlyCollection<ItemDiagnostico> itens)
    {
        int ok = itens.Count(i => i.Situacao == SituacaoDiagnostico.Ok);
        int erros = itens.Count(i => i.Situacao == SituacaoDiagnostico.Erro);
        int atencao = itens.Count(i => i.Situacao == SituacaoDiagnostico.Atencao);
        if (erros + atencao == 0)
        {
            return $"Tudo certo: {ok} de {itens.Count} OK";
        }

        return $"{ok} de {itens.Count} OK"
            + (erros > 0 ? $", {erros} com erro" : "")
            + (atencao > 0 ? $", {atencao} pedindo atenção" : "");
    }

    /// <summary>Segundos pedidos pela nuvem numa resposta 429 (campo "esperar").</summary>
    public static int? LerEsperar(string? corpo) =>
        Campo(corpo, "esperar") is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out int segundos) ? segundos : null;

    /// <summary>Código do diagnóstico devolvido pelo suporte (campo "codigo").</summary>
    public static string? LerCodigo(string? corpo) =>
        Campo(corpo, "codigo") is { ValueKind: JsonValueKind.String } v && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;

    /// <summary>Até quando o código vale (campo "validoAte"), na hora local.</summary>
    public static DateTime? LerValidoAte(string? corpo) =>
        Campo(corpo, "validoAte") is { ValueKind: JsonValueKind.String } v && v.TryGetDateTime(out DateTime quando)
            ? quando.ToLocalTime()
            : null;

    private static JsonElement? Campo(string? corpo, string nome)
    {
        if (string.IsNullOrWhiteSpace(corpo))
        {
            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(nome, out JsonElement v)
                ? v.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
