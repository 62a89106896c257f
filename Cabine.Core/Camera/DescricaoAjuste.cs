/*
 * Um ajuste da câmera lido pelo PTP (a descrição de uma propriedade): o código, o tipo de dado,
 * se dá para mudar agora, o valor atual e os valores que a câmera aceita.
 */
namespace Cabine.Core.Camera;

/// <summary>
/// Um ajuste lido da câmera pelo cabo. <see cref="Tipo"/> é o tipo de dado do PTP, que diz quantos
/// bytes o valor ocupa quando é escrito de volta (<see cref="AjustesPtp.BytesDoValor"/>).
/// </summary>
public sealed record DescricaoAjuste(ushort Codigo, ushort Tipo, bool PodeMudar, long Atual, IReadOnlyList<long> Opcoes);
