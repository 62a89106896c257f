/*
 * Defines the camera contract the booth drives, covering state, warnings, live-view frames and
 * photo capture, plus the exception a failed shot raises.
 */
namespace Cabine.App.Camera;

/// <summary>
/// Falha de uma foto tirada: o aviso a exibir, se outro disparo ainda pode dar certo e o
/// codigo do SDK quando houver.
/// </summary>
public sealed class FalhaCameraException : Exception
{
    public FalhaCameraException(string mensagem, Exception? interna = null) : base(mensagem, interna) { }

    /// <summary>Se outro disparo ainda pode dar certo.</summary>
    public bool PodeTentarOutroDisparo { get; init; }

    /// <summary>
    /// Null when the failure didn't come from a library error code.
    /// </summary>
    public uint? CodigoErro { get; init; }
}

public interface ICamera : IDisposable
{
    string Nome { get; }
    EstadoCamera Estado { get; }
    event Action? EstadoMudou;
    string? Aviso { get; }   // ex.: cartão cheio, bateria quase acabando
    event Action<byte[]>? QuadroLiveView;
    void Iniciar();
    void LigarLiveView();
    void DesligarLiveView();
    Task<byte[]> TirarFotoAsync(CancellationToken cancelamento);

    /// <summary>Espera o disparo dado no botão de fotografar da própria câmera e entrega a foto.</summary>
    Task<byte[]> AguardarFotoDoBotaoAsync(CancellationToken cancelamento);

    /// <summary>
    /// Default interface members: implementations without a physical shutter button, or with a
    /// fixed delay, override these.
    /// </summary>
    bool TemBotaoDeDisparo => true;

    /// <summary>
    /// Atraso fixo de disparo, em milissegundos. <c>null</c> quando a câmera não usa atraso fixo.
    /// </summary>
    public virtual int? AtrasoFixoDisparoMs => null;
}
