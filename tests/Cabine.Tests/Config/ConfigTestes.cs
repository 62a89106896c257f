/*
 * A configuração da máquina gravada e lida de volta como o ContextoCabine faz (ArquivoJson), com os
 * padrões quando não há arquivo, e a chave que diz quando a câmera precisa ser recriada. Pelo
 * próprio ContextoCabine: o que ele salva volta igual na próxima abertura (o segredo que esta conta
 * não abre fica no disco como estava), e a pasta de eventos que sumiu vira a reserva até voltar.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Cabine.App;
using Cabine.Core.Config;
using Cabine.Core.Infra;

namespace Cabine.Tests.Config;

public class ConfigTestes
{
    [Fact]
    public void ConfiguracaoDaCabineVoltaIgualDoDisco()
    {
        var arquivo = Path.Combine(Directory.CreateTempSubdirectory("config-").FullName, "config.json");
        try
        {
            // Sem arquivo: os padrões do ContextoCabine.
            var padrao = ArquivoJson.Carregar(arquivo, () => new ConfigCabine());
            Assert.Equal(TipoCamera.Canon, padrao.Camera);
            Assert.Equal(8080, padrao.PortaServidor);

            var config = new ConfigCabine { Camera = TipoCamera.Sony, TipoPadrao = TipoEquipamento.Espelho, EventoAtivoId = "2025-01-01_Festa" };
            config.CalibracaoDe("DNP DS620").DeslocamentoXmm = 1.5;
            config.AjustesCamera["1026"] = 0x68;
            config.Bloqueio.LiberarEm = new DateTime(2025, 1, 1, 21, 0, 0);
            config.Papel.FolhasDesdeTroca = 390;
            ArquivoJson.Salvar(arquivo, config);
            var lida = ArquivoJson.Carregar(arquivo, () => new ConfigCabine());
            Assert.Equal(System.Text.Json.JsonSerializer.Serialize(config, ArquivoJson.Opcoes),
                System.Text.Json.JsonSerializer.Serialize(lida, ArquivoJson.Opcoes));
            Assert.Equal(10, lida.Papel.Restantes);
            // Trocar a webcam pede outra câmera; a rotação não.
            var chave = lida.ChaveCamera();
            lida.RotacaoCamera = 90;
            Assert.Equal(chave, lida.ChaveCamera());
            lida.WebcamId = "usb#2";
            Assert.NotEqual(chave, lida.ChaveCamera());
        }
        finally { Directory.Delete(Path.GetDirectoryName(arquivo)!, true); }
    }

    [Fact]
    public void ContextoSalvaAConfiguracaoEAbreIgualDepois()
    {
        // Os campos da conta passam por Segredos (DPAPI), que não carrega fora do Windows: ficam vazios aqui.
        string dados = ContextoTeste.PastaDados(("WifiSenha", "wifi123"));
        string arquivo = Path.Combine(dados, "config.json");
        try
        {
            string salva;
            using (var contexto = new ContextoCabine(dados))
            {
                // O que o arquivo não diz vem dos padrões.
                var esperado = JsonSerializer.SerializeToNode(new ConfigCabine(), ArquivoJson.Opcoes)!.AsObject();
                foreach (var (chave, valor) in JsonNode.Parse(File.ReadAllText(arquivo))!.AsObject())
                    esperado[chave] = valor?.DeepClone();
                Assert.True(JsonNode.DeepEquals(esperado, JsonSerializer.SerializeToNode(contexto.Config, ArquivoJson.Opcoes)));

                contexto.Config.Pin = "2580";
                contexto.Config.Papel.FolhasDesdeTroca = 12;
                contexto.Config.CalibracaoDe("DNP DS620").DeslocamentoXmm = -0.5;
                contexto.SalvarConfig();
                salva = JsonSerializer.Serialize(contexto.Config, ArquivoJson.Opcoes);
            }
            // A senha do Wi-Fi (mostrada no plano B) volta ao disco como está.
            Assert.Equal("wifi123", JsonNode.Parse(File.ReadAllText(arquivo))!["WifiSenha"]!.GetValue<string>());

            using var outra = new ContextoCabine(dados);
            Assert.Equal(salva, JsonSerializer.Serialize(outra.Config, ArquivoJson.Opcoes));
        }
        finally { Directory.Delete(dados, true); }
    }

    [Fact]
    public void PastaDeEventosQueSumiuUsaAReservaEVoltaComOEventoAtivo()
    {
        string dados = ContextoTeste.PastaDados();
        string drive = Path.Combine(dados, "pendrive");
        Directory.CreateDirectory(drive);
        try
        {
            string id;
            using (var contexto = new ContextoCabine(dados))
            {
                contexto.Config.PastaEventos = Path.Combine(drive, "Eventos");
                contexto.CarregarEvento();
                id = contexto.Repositorio.Criar("Festa", []).Evento!.Id;
                contexto.AtivarEvento(id);
                Assert.Equal(id, contexto.Evento?.Id);
            }

            // O pendrive saiu e outra coisa ocupa o caminho: abre na reserva, sem evento.
            Directory.Move(drive, drive + ".fora");
            File.WriteAllText(drive, "");
            using var outro = new ContextoCabine(dados);
            Assert.Equal((Path.Combine(dados, "Eventos"), true, null), (outro.Repositorio.PastaRaiz, outro.PastaEventosIndisponivel, outro.Evento));

            File.Delete(drive);
            Directory.Move(drive + ".fora", drive);
            outro.CarregarEvento();
            Assert.Equal((Path.Combine(drive, "Eventos"), false, id), (outro.Repositorio.PastaRaiz, outro.PastaEventosIndisponivel, outro.Evento?.Id));
        }
        finally { Directory.Delete(dados, true); }
    }
}
