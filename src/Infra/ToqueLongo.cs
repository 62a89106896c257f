/*
 * Turns a WPF element into a press-and-hold button. Pressing starts a 30 ms timer that redraws a
 * progress ring through MainWindow.Arco and fires the completion action once the hold time is
 * reached. Releasing earlier clears the ring and fires the short-tap action instead. Mouse capture
 * keeps the release arriving even when the finger leaves the element.
 */
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Cabine.App.Infra;

/// <summary>
/// Toque que so vale depois de segurar alguns segundos, com um anel girando para avisar.
/// </summary>
internal sealed class ToqueLongo
{
    private readonly FrameworkElement _alvo;
    private readonly Path _anel;
    private readonly double _centro;
    private readonly double _raio;
    private readonly double _segundos;
    private readonly Action _aoCompletar;
    private readonly Action _aoToqueCurto;
    private readonly DispatcherTimer _timer;
    private DateTime? _inicio;

    public ToqueLongo(FrameworkElement alvo, Path anel, double centro, double raio, double segundos,
        Action aoCompletar, Action aoToqueCurto)
    {
        _alvo = alvo;
        _anel = anel;
        _centro = centro;
        _raio = raio;
        _segundos = segundos;
        _aoCompletar = aoCompletar;
        _aoToqueCurto = aoToqueCurto;
        // Ticks every 30 ms, about 33 ring updates a second, on the element's dispatcher.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Input,
            (_, _) => Atualizar(), alvo.Dispatcher);

        alvo.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            _inicio = DateTime.UtcNow;
            // Capture sends the button-up to this element even when released outside it, and
            // losing capture counts as releasing.
            alvo.CaptureMouse();
            _timer.Start();
        };
        alvo.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            Soltar();
        };
        alvo.LostMouseCapture += (_, _) => Soltar();
    }

    private void Atualizar()
    {
        if (_inicio is null) { _timer.Stop(); return; }
        // Ratio of the hold time: with 3 seconds required and 1.5 held, the ring is drawn half
        // full.
        var proporcao = (DateTime.UtcNow - _inicio.Value).TotalSeconds / _segundos;
        _anel.Data = MainWindow.Arco(_centro, _raio, Math.Min(1, proporcao));
        if (proporcao >= 1)
        {
            // Cleared before releasing capture, because the release raises LostMouseCapture and
            // Soltar must then find nothing to do; that keeps the short-tap action from firing
            // after a completed hold.
            _inicio = null;
            _timer.Stop();
            _anel.Data = null;
            if (_alvo.IsMouseCaptured) _alvo.ReleaseMouseCapture();
            _aoCompletar();
        }
    }

    private void Soltar()
    {
        // Ignores releases with no press running, such as the one caused by a completed hold.
        if (_inicio is null) return;
        var segurou = (DateTime.UtcNow - _inicio.Value).TotalSeconds;
        _inicio = null;
        _timer.Stop();
        _anel.Data = null;
        if (_alvo.IsMouseCaptured) _alvo.ReleaseMouseCapture();
        // A release at or past the hold time but before the next tick fires neither action.
        if (segurou < _segundos)
            _aoToqueCurto();
    }
}
