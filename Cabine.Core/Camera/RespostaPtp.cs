/*
 * A resposta de uma operação PTP: o código de resposta, os parâmetros que a câmera devolveu e os
 * dados da fase de dados (vazios quando a operação não tem dados para ler).
 */
namespace Cabine.Core.Camera;

/// <summary>O que a câmera respondeu a uma operação: código, parâmetros e dados.</summary>
public sealed record RespostaPtp(ushort Codigo, uint[] Parametros, byte[] Dados)
{
    /// <summary>Se a câmera respondeu OK (0x2001).</summary>
    public bool Ok => Codigo == PtpProtocolo.RespostaOk;
}
