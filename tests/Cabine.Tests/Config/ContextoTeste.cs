/*
 * Uma pasta de dados com um config.json mínimo para abrir o ContextoCabine de verdade no Linux: a
 * câmera simulada (a Canon precisa do Dispatcher do WPF), o servidor de fotos numa porta livre, a
 * nuvem e as licenças num endereço de 127.0.0.1 em que ninguém escuta e sem relatório de erros.
 * O que o arquivo não diz fica com os padrões.
 */
using System.Text.Json.Nodes;
using Cabine.Tests.Licencas;

namespace Cabine.Tests.Config;

internal static class ContextoTeste
{
    /// <summary>Cria a pasta e grava o config.json com essas chaves e as dadas; devolve a pasta.</summary>
    public static string PastaDados(params (string Chave, JsonNode? Valor)[] extras)
    {
        string pasta = Directory.CreateTempSubdirectory("dados-").FullName;
        string ninguem = $"http://127.0.0.1:{ServidorTeste.PortaLivre()}";
        var config = new JsonObject
        {
            ["Camera"] = "Simulada", ["PortaServidor"] = ServidorTeste.PortaLivre(), ["EnviarRelatorioErros"] = false,
            ["EnderecoSite"] = ninguem, ["ServidorLicencas"] = ninguem, ["PastaEventos"] = Path.Combine(pasta, "Eventos"),
        };
        foreach (var (chave, valor) in extras) config[chave] = valor;
        File.WriteAllText(Path.Combine(pasta, "config.json"), config.ToJsonString());
        return pasta;
    }
}
