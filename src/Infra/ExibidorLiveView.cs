/*
 * Passes live-view JPEG frames to a display callback while decoding them on the thread pool, and
 * keeps only the newest frame. Receber stores the frame under the lock and starts a worker only
 * when none is running. The worker keeps looping until it finds no frame waiting, so frames that
 * arrive mid-decode overwrite each other.
 */
using System.Windows.Media.Imaging;

namespace Cabine.App.Infra;

/// <summary>
/// Leva os quadros da live view para a tela sem travar a cabine.
/// Os quadros são abertos fora da thread que os recebe; se chega um novo antes
/// de o anterior ser processado, o anterior é descartado.
/// </summary>
internal sealed class ExibidorLiveView
{
    private readonly Action<BitmapSource> _mostrar;
    private byte[]? _proximo;
    private bool _trabalhando;
    private readonly object _trava = new();

    public ExibidorLiveView(Action<BitmapSource> mostrar) => _mostrar = mostrar;

    public void Receber(byte[] jpeg)
    {
        lock (_trava)
        {
            _proximo = jpeg;
            if (_trabalhando) return;
            _trabalhando = true;
        }
        ThreadPool.QueueUserWorkItem(_ => Processar());
    }

    private void Processar()
    {
        while (true)
        {
            byte[]? quadro;
            lock (_trava)
            {
                quadro = _proximo;
                _proximo = null;
                if (quadro == null) { _trabalhando = false; return; }
            }
            var imagem = Decodificador.Abrir(quadro);
            // _mostrar runs on the pool thread, so the callback must dispatch to the UI itself;
            // the frozen image allows that.
            if (imagem != null) _mostrar(imagem);
        }
    }
}
