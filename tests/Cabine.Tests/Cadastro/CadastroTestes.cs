/*
 * O cadastro do convidado: os passos e as regras que decidem cada um (obrigatório, e-mail,
 * celular "(DD) 9XXXX-XXXX") e a planilha CSV do evento, lida de volta do disco.
 */
using System.Text;
using Cabine.Core.Eventos;

namespace Cabine.Tests.Cadastro;

public class CadastroTestes
{
    /// <summary>
    /// Every test starts from a registration that is on, with e-mail on and required; WhatsApp is
    /// not set here, and the steps test shows it still gives an optional step.
    /// </summary>
    private static ConfigCadastro Config(params PerguntaCadastro[] perguntas) => new()
    {
        Ligado = true,
        Email = new CampoCadastro { Ligado = true, Obrigatorio = true },
        Perguntas = perguntas.ToList()
    };

    [Fact]
    public void RespostaValidadaVaiParaAPlanilhaDoEvento()
    {
        var pasta = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // The question text holds a semicolon, the CSV separator, so its header cell must come
            // out quoted.
            var config = Config(new PerguntaCadastro { Texto = "Cor; preferida", Tipo = TipoPergunta.UmaDaLista, Opcoes = "Azul, Verde" });
            // Como a tela: um valor por passo, validado, e a resposta montada do que passou.
            var passos = CadastroConvidado.Passos(config);
            // One value per step, in step order: name, WhatsApp, e-mail, the one question, and
            // null for the consent step, which the switch ignores; Trim removes the e-mail's
            // leading space before it is validated.
            string?[] valores = ["Ana \"Ju\" Lima", "11987654321", " Ana@Exemplo.com.br", "Verde", null];
            // Respostas has one slot because only one question yields a step; AceitouContato is
            // set directly and is written as Sim in the sheet.
            var resposta = new RespostaCadastro { Quando = new DateTime(2025, 3, 4, 5, 6, 7), Sessao = "s1", AceitouContato = true, Respostas = [null] };
            for (int i = 0; i < passos.Count; i++)
            {
                string? v = valores[i]?.Trim();
                switch (passos[i].Tipo)
                {
                    case TipoPassoCadastro.Nome: resposta.Nome = v; break;
                    // The phone is kept as bare digits; the sheet below shows it written back
                    // masked as (11) 98765-4321.
                    case TipoPassoCadastro.WhatsApp: Assert.True(CadastroConvidado.CelularValido(v)); resposta.WhatsApp = CadastroConvidado.DigitosDoCelular(v); break;
                    case TipoPassoCadastro.Email: Assert.True(CadastroConvidado.EmailValido(v)); resposta.Email = CadastroConvidado.NormalizarEmail(v); break;
                    case TipoPassoCadastro.Pergunta: resposta.Respostas[passos[i].IndicePergunta] = v; break;
                }
            }
            var arquivo = PlanilhaCadastros.Gravar(pasta, config, resposta);

            var bytes = File.ReadAllBytes(arquivo);
            // The file must start with the UTF-8 byte order mark, checked on the raw bytes because
            // ReadAllLines with UTF-8 drops it.
            Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
            // The timestamp is split into Data and Hora, and the quotes in the name are doubled
            // inside a quoted field.
            Assert.Equal(
                ["Data;Hora;Sessão;Nome;WhatsApp;E-mail;\"Cor; preferida\";Aceita contato",
                 "2025-03-04;05:06:07;s1;\"Ana \"\"Ju\"\" Lima\";(11) 98765-4321;ana@exemplo.com.br;Verde;Sim"],
                File.ReadAllLines(arquivo, Encoding.UTF8));

            // Mesmas perguntas: mesma planilha. Planilha travada (aberta no Excel): vai para outra.
            Assert.Equal(arquivo, PlanilhaCadastros.Gravar(pasta, config, new RespostaCadastro { Nome = "Bia" }));
            // FileShare.None holds the file exclusively until the using ends, so Gravar cannot
            // append to it and has to choose cadastros_2.csv.
            using (new FileStream(arquivo, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.EndsWith("cadastros_2.csv", PlanilhaCadastros.Gravar(pasta, config, new RespostaCadastro { Nome = "Caio" }));
            // Perguntas mudaram: planilha nova, a mais nova por último.
            config.Perguntas.Add(new PerguntaCadastro { Texto = "Idade?" });
            // Adding a question changes the header, so a new file is made even though
            // cadastros.csv is free again.
            Assert.EndsWith("cadastros_3.csv", PlanilhaCadastros.Gravar(pasta, config, new RespostaCadastro { Nome = "Davi" }));

            Assert.Equal(["cadastros.csv", "cadastros_2.csv", "cadastros_3.csv"], PlanilhaCadastros.Arquivos(pasta).Select(Path.GetFileName));
            // Four rows are counted: Ana and Bia in the first file, Caio in the second and Davi in
            // the third; header lines don't count.
            Assert.Equal(4, PlanilhaCadastros.Contar(pasta));
            // ApagarTodos returns the number of files it deleted, here three.
            Assert.Equal(3, PlanilhaCadastros.ApagarTodos(pasta));
            Assert.Equal(0, PlanilhaCadastros.Contar(pasta));
        }
        finally { Directory.Delete(pasta, true); }
    }

    [Fact]
    public void PassosSeguemOsCamposLigadosEAsPerguntasValidas()
    {
        var config = Config(
            new PerguntaCadastro { Texto = "Empresa?", Obrigatoria = true },
            new PerguntaCadastro { Texto = "  " },
            new PerguntaCadastro { Texto = "Setor?", Tipo = TipoPergunta.UmaDaLista, Opcoes = "Só uma, " },
            new PerguntaCadastro { Texto = "Volta?", Tipo = TipoPergunta.SimNao });
        var passos = CadastroConvidado.Passos(config);
        // The blank question and the list question with a single option yield no step.
        // IndicePergunta counts only the questions kept, so Volta?, fourth in the config, gets
        // index 1; steps that are not questions use -1.
        Assert.Equal(
            [(TipoPassoCadastro.Nome, true, -1), (TipoPassoCadastro.WhatsApp, false, -1), (TipoPassoCadastro.Email, true, -1),
             (TipoPassoCadastro.Pergunta, true, 0), (TipoPassoCadastro.Pergunta, false, 1), (TipoPassoCadastro.Aceite, false, -1)],
            passos.Select(p => (p.Tipo, p.Obrigatorio, p.IndicePergunta)));
        Assert.Equal("Volta?", passos[4].Pergunta!.Texto);
        // With registration off there are no steps at all, even with fields and questions set.
        config.Ligado = false;
        Assert.Empty(CadastroConvidado.Passos(config));
    }

    [Theory]
    [InlineData("ana@exemplo.com", true)]
    [InlineData("ana.lima+festa@mail.exemplo.com.br", true)]
    [InlineData("beatriz.rocha", false)]
    [InlineData("ana@exemplo", false)]
    [InlineData("ana@@exemplo.com", false)]
    [InlineData("ana lima@exemplo.com", false)]
    [InlineData("ana..lima@exemplo.com", false)]
    [InlineData("", false)]
    public void EmailBemFormado(string email, bool valido) => Assert.Equal(valido, CadastroConvidado.EmailValido(email));

    /// <summary>
    /// A valid mobile has eleven digits, an area code not starting with 0 and a 9 right after it;
    /// the punctuation of the mask is ignored.
    /// </summary>
    [Theory]
    [InlineData("11987654321", true)]
    [InlineData("(21) 99876-5432", true)]
    [InlineData("1198765432", false)]     // faltou um dígito
    [InlineData("11387654321", false)]    // fixo, sem o 9
    [InlineData("01987654321", false)]    // DDD inválido
    [InlineData("119876543210", false)]   // dígito a mais
    public void CelularBrasileiro(string celular, bool valido) => Assert.Equal(valido, CadastroConvidado.CelularValido(celular));

    /// <summary>
    /// The mask grows with the digits typed: the parenthesis opens at once, it closes after two
    /// digits, the hyphen comes after the fifth digit of the number, and digits past eleven are
    /// dropped.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("11", "(11")]
    [InlineData("11987", "(11) 987")]
    [InlineData("11987654", "(11) 98765-4")]
    [InlineData("(11) 98765-43219", "(11) 98765-4321")]
    public void MascaraDoCelularAcompanhaADigitacao(string digitado, string mascara)
        => Assert.Equal(mascara, CadastroConvidado.MascaraCelular(CadastroConvidado.DigitosDoCelular(digitado)));
}
