/*
 * The layout editor's undo history and the common end of every edit. A step is a copy of the whole
 * project taken before the change: Registrar takes it at once; Preparar keeps it aside in
 * _pendente, and Confirmar (the first change of a slider drag or of a typing burst) files it. An
 * edit that only called Preparar is filed later, the next time the history is touched, and only if
 * the project really differs from the copy. Every filed step bumps _marcaPasso, which is how sliders,
 * text boxes and arrow keys tell that a new step began. Undo and redo swap whole projects and keep
 * the selection on the piece at the same layer index. The copies and the comparison go through the
 * project's JSON, the same form the layout is saved in.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.App.Operador;

public sealed partial class JanelaEditorLayout
{
    /// <summary>Guarda o projeto como está, antes de uma mudança, num passo do desfazer.</summary>
    private void Registrar()
    {
        FecharPendente();
        Empilhar(Copia(_projeto));
    }

    /// <summary>
    /// Começa uma edição: o que estava pendente e mudou vira um passo, e o projeto de agora fica
    /// guardado à parte até a mudança se confirmar.
    /// </summary>
    private void Preparar()
    {
        FecharPendente();
        _pendente = Copia(_projeto);
        _marcaPasso++;
        AtualizarBotoesHistorico();
    }

    /// <summary>A edição começada em <see cref="Preparar"/> aconteceu: o projeto de antes vira um passo.</summary>
    private void Confirmar()
    {
        _alterado = true;
        if (_pendente is not { } antes) return;
        _pendente = null;
        Empilhar(antes);
    }

    /// <summary>Volta um passo (Ctrl+Z).</summary>
    private void Desfazer()
    {
        Encerrar();
        FecharPendente();
        if (_desfazer.Count == 0) return;
        var anterior = _desfazer[^1];
        _desfazer.RemoveAt(_desfazer.Count - 1);
        _refazer.Add(Copia(_projeto));
        Restaurar(anterior);
    }

    /// <summary>Refaz o passo desfeito (Ctrl+Y).</summary>
    private void Refazer()
    {
        Encerrar();
        FecharPendente();
        if (_refazer.Count == 0) return;
        var seguinte = _refazer[^1];
        _refazer.RemoveAt(_refazer.Count - 1);
        _desfazer.Add(Copia(_projeto));
        Restaurar(seguinte);
    }

    /// <summary>
    /// Fim comum das mudanças: marca o layout como alterado, redesenha as marcas do palco e agenda
    /// a prévia. Com <paramref name="propriedades"/>, refaz o painel inteiro (peça nova, apagada,
    /// outra camada); sem, só a lista de camadas e os avisos do QR.
    /// </summary>
    private void Mudou(bool propriedades)
    {
        _alterado = true;
        DesenharCamada(null);
        if (propriedades)
            MontarPropriedades();
        else
        {
            AtualizarCamadas();
            _atualizarAvisosQr?.Invoke();
        }
        AtualizarBotoesHistorico();
        Agendar();
    }

    /// <summary>Uma peça mudou pelo painel: conta como alteração e redesenha as marcas e as camadas.</summary>
    private void Desenhar()
    {
        _alterado = true;
        DesenharCamada(null);
        AtualizarCamadas();
    }

    /// <summary>
    /// Põe o projeto atual no editor: o tamanho do palco, o papel, as marcas, o painel e a prévia
    /// (esta só depois que a janela abriu, quando as medidas existem).
    /// </summary>
    private void AplicarProjeto()
    {
        var (largura, altura) = _projeto.Tamanho;
        _palco.Width = largura;
        _palco.Height = altura;
        _formato.Text = "Papel: " + Formatos.Nome(_projeto.Formato) + " · " + PapelCm(_projeto.Formato);
        // Uma prévia de outro papel sairia deformada até a nova chegar; e uma que ainda está sendo
        // desenhada para o projeto anterior é descartada (_versao).
        _versao++;
        if (_previa.Source is BitmapSource previa && previa.PixelHeight > 0
            && Math.Abs((double)previa.PixelWidth / previa.PixelHeight - (double)largura / altura) > 0.01)
            _previa.Source = null;
        if (_selecionado != null && !_projeto.Elementos.Contains(_selecionado))
            _selecionado = null;
        DesenharCamada(null);
        MontarPropriedades();
        AtualizarBotoesHistorico();
        if (IsLoaded) Agendar();
    }

    /// <summary>Troca o projeto por um do histórico, com a seleção na peça da mesma camada.</summary>
    private void Restaurar(ProjetoLayout projeto)
    {
        int indice = _selecionado == null ? -1 : _projeto.Elementos.IndexOf(_selecionado);
        _projeto = projeto;
        _selecionado = indice >= 0 && indice < projeto.Elementos.Count ? projeto.Elementos[indice] : null;
        _escolhidoPorCiclo = null;
        _alterado = true;
        // Os controles de arrastar e digitar começam um passo novo depois disso.
        _marcaPasso++;
        AplicarProjeto();
    }

    /// <summary>O que só passou por <see cref="Preparar"/> e de fato mudou o projeto vira um passo.</summary>
    private void FecharPendente()
    {
        if (_pendente is not { } antes) return;
        _pendente = null;
        if (!Iguais(antes, _projeto)) Empilhar(antes);
    }

    private void Empilhar(ProjetoLayout antes)
    {
        _desfazer.Add(antes);
        // Uma mudança nova apaga o que dava para refazer.
        _refazer.Clear();
        _marcaPasso++;
        AtualizarBotoesHistorico();
    }

    private void AtualizarBotoesHistorico()
    {
        _btnDesfazer.IsEnabled = _desfazer.Count > 0 || _pendente != null;
        _btnRefazer.IsEnabled = _refazer.Count > 0;
    }

    /// <summary>Cópia independente do projeto (pelo JSON, como ele é gravado).</summary>
    private static ProjetoLayout Copia(ProjetoLayout projeto) =>
        JsonSerializer.Deserialize<ProjetoLayout>(JsonSerializer.Serialize(projeto, ArquivoJson.Opcoes), ArquivoJson.Opcoes)
        ?? new ProjetoLayout();

    private static bool Iguais(ProjetoLayout a, ProjetoLayout b) =>
        JsonSerializer.Serialize(a, ArquivoJson.Opcoes) == JsonSerializer.Serialize(b, ArquivoJson.Opcoes);
}
