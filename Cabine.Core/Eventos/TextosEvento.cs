/*
 * The texts the guest screens show for an event. Each one starts with the factory text and the
 * operator may rewrite it; the operator panel lists every writable string property here by
 * reflection. Padrao gives the factory text of a property by name, and Formatar fills a model with
 * {0}/{1} placeholders, falling back to the factory model when the edited one is blank or broken.
 */
using System.Reflection;

namespace Cabine.Core.Eventos;

/// <summary>Textos das telas do convidado, editáveis por evento.</summary>
public sealed class TextosEvento
{
    public string TocarParaComecar { get; set; } = "Toque na tela para começar";
    public string EscolhaModelo { get; set; } = "Escolha o modelo";
    /// <summary>Modelo com {0} = número da foto e {1} = total.</summary>
    public string FotoDeTotal { get; set; } = "Foto {0} de {1}";
    public string Prepare { get; set; } = "Prepare-se!";
    public string Sorria { get; set; } = "Sorria!";
    public string Preparando { get; set; } = "Preparando sua foto…";
    public string Repetir { get; set; } = "Repetir";
    public string Continuar { get; set; } = "Continuar";
    public string Imprimir { get; set; } = "Imprimir";
    public string Imprimindo { get; set; } = "Imprimindo sua foto…";
    public string Copias { get; set; } = "Quantas cópias?";
    public string Concluir { get; set; } = "Concluir";
    public string Cancelar { get; set; } = "Cancelar";
    public string LeiaQrCode { get; set; } = "Leia o QR code para baixar sua foto";
    public string LimiteAtingido { get; set; } = "O limite de impressões deste evento foi atingido.";
    public string CameraIndisponivel { get; set; } = "Câmera indisponível. Chame o responsável.";
    public string FotoPronta { get; set; } = "Sua foto está pronta!";
    public string ToqueNoModelo { get; set; } = "Toque no modelo que você quer";
    public string EnfeiteTitulo { get; set; } = "Enfeite sua foto";
    public string EnfeiteDica { get; set; } = "Toque num emoji para colocar na foto; arraste, gire e aumente com dois dedos";
    public string SemEnfeites { get; set; } = "Sem enfeites";
    public string Pronto { get; set; } = "Pronto";
    public string ImpressaoAguardando { get; set; } = "Sua foto vai sair assim que a impressora tiver papel.";
    public string Obrigado { get; set; } = "Obrigado!";

    public string CadastroNome { get; set; } = "Qual é o seu nome?";
    public string CadastroWhatsApp { get; set; } = "Qual é o seu WhatsApp?";
    public string CadastroEmail { get; set; } = "Qual é o seu e-mail?";
    /// <summary>Modelo com {0} = passo atual e {1} = total de passos.</summary>
    public string CadastroPasso { get; set; } = "{0} de {1}";
    public string CadastroOpcional { get; set; } = "Opcional: se preferir, siga sem responder.";
    public string CadastroVoltar { get; set; } = "Voltar";
    public string CadastroProximo { get; set; } = "Próximo";
    public string CadastroPular { get; set; } = "Pular";
    public string CadastroConcluir { get; set; } = "Concluir";
    public string CadastroSim { get; set; } = "Sim";
    public string CadastroNao { get; set; } = "Não";
    public string CadastroAceiteTitulo { get; set; } = "Podemos falar com você?";
    /// <summary>Modelo com {0} = organizador do evento.</summary>
    public string CadastroAceite { get; set; } = "Aceito receber contato de {0}.";
    public string CadastroObrigatorio { get; set; } = "Preencha este campo para continuar.";
    public string CadastroEscolha { get; set; } = "Escolha uma opção para continuar.";
    public string CadastroEmailInvalido { get; set; } = "Confira o e-mail: parece que falta alguma coisa.";
    public string CadastroCelularInvalido { get; set; } = "Confira o número: coloque o DDD e o celular.";

    public string EmailBotao { get; set; } = "Receber por e-mail";
    public string EmailTitulo { get; set; } = "Qual é o seu e-mail?";
    public string EmailFrase { get; set; } = "Enviamos sua foto para este endereço.";
    public string EmailEnviar { get; set; } = "Enviar";
    public string EmailPronto { get; set; } = "Pronto! Sua foto vai chegar no seu e-mail.";
    public string TermoTitulo { get; set; } = "Uso da imagem";
    public string TermoAceito { get; set; } = "Aceito";
    public string TermoNaoAceito { get; set; } = "Não aceito";

    public string SemInternet { get; set; } = "Estamos sem internet agora.";
    public string BaixarAgora { get; set; } = "Escaneie para baixar a foto direto da cabine";
    public string ReceberDepoisQr { get; set; } = "Ou escaneie para receber depois, quando a internet voltar";
    public string ReceberDepoisEmail { get; set; } = "Receber depois por e-mail";
    public string ReceberDepoisPronto { get; set; } = "Pronto! A foto segue para você quando a internet voltar.";

    private static readonly TextosEvento Fabrica = new();

    /// <summary>O texto de fábrica da propriedade com este nome ("" se não houver).</summary>
    public static string Padrao(string propriedade)
        => typeof(TextosEvento).GetProperty(propriedade, BindingFlags.Public | BindingFlags.Instance)?
            .GetValue(Fabrica) as string ?? "";

    /// <summary>
    /// Preenche o modelo com os valores ({0}, {1}…); modelo em branco ou com marcação errada usa
    /// o modelo de fábrica.
    /// </summary>
    public static string Formatar(string? modelo, string padrao, params object?[] valores)
    {
        if (!string.IsNullOrWhiteSpace(modelo))
        {
            try { return string.Format(modelo, valores); }
            catch (FormatException) { }
        }
        try { return string.Format(padrao, valores); }
        catch (FormatException) { return padrao; }
    }

    /// <summary>"Foto 1 de 3" com o modelo do evento.</summary>
    public string FotoDeTotalFormatado(int numero, int total)
        => Formatar(FotoDeTotal, Padrao(nameof(FotoDeTotal)), numero, total);
}
