/*
 * Repeats a callback through Device.StartTimer until Stop cancels it; Start is ignored while a run
 * is active, and after Stop a new Start begins a fresh run.
 */
using System;
using System.Threading;
using Xamarin.Forms;

namespace DalleLia
{
    /// <summary>
    /// Runs the action on the UI thread every interval, from Start until Stop.
    /// </summary>
    public class TimerClass
    {
        private readonly TimeSpan _timeSpan;
        private readonly Action _callback;
        private CancellationTokenSource _cancellation;

        public TimerClass(TimeSpan timeSpan, Action callback)
        {
            _timeSpan = timeSpan;
            _callback = callback;
        }

        public void Start()
        {
            if (_cancellation != null)
                return;
            // Each run captures its own source, so after Stop and a quick restart the old loop
            // still sees its own cancellation and ends.
            CancellationTokenSource cancellation = _cancellation = new CancellationTokenSource();
            Device.StartTimer(_timeSpan, () =>
            {
                if (cancellation.IsCancellationRequested)
                    return false;
                _callback.Invoke();
                // Checked again so that a Stop called from inside the callback ends the timer at
                // once.
                return !cancellation.IsCancellationRequested;
            });
        }

        public void Stop()
        {
            _cancellation?.Cancel();
            _cancellation = null;
        }
    }
}
