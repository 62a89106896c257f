/*
 * A configuração da máquina gravada e lida de volta como o ContextoCabine faz (ArquivoJson), com os
 * padrões quando não há arquivo, e a chave que diz quando a câmera precisa ser recriada.
 */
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
}
