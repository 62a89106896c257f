/*
 * O que o painel do operador grava no cadastro do evento e o convidado lê: o organizador escrito
 * no painel entra no aceite de contato e no termo de uso da imagem (sem ele, "quem organiza este
 * evento").
 */
using Cabine.Core.Eventos;

namespace Cabine.Tests.Operador;

public class OperadorTestes
{
    [Theory]
    [InlineData("  Ana e Bruno ", "Ana e Bruno")]
    [InlineData("   ", "quem organiza este evento")]
    public void OrganizadorDoPainelVaiParaOAceiteEOTermo(string organizador, string esperado)
    {
        var config = new ConfigEvento();
        config.Cadastro.Organizador = organizador;
        Assert.Equal($"Aceito receber contato de {esperado}.", CadastroConvidado.TextoAceite(config.Cadastro, config.Textos.CadastroAceite));
        Assert.StartsWith($"Autorizo {esperado} a usar as fotos", TermoImagem.Texto(config));
    }
}
