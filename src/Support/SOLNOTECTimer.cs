/*
 * Runs the callback on a thread-pool timer and catches what it throws, handing it to onException
 * when that is set instead of letting it escape the timer thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls back after the given seconds, then again every period when repeating. Dispose cancels
    /// what has not run yet.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action callback;
        private readonly Timer timer;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool immediately)
        {
            this.callback = callback;
            TimeSpan period = TimeSpan.FromSeconds(seconds);
            // With seconds 30, repeat set and immediately not set, the callback runs at 30 s, 60 s
            // and so on. With immediately set and repeat not set, it runs once, at once.
            timer = new Timer(c => fire(), null, immediately ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        private void fire()
        {
            if (onConsole != null) { onConsole("SOLNOTECTimer : fire"); }
            try
            {
                callback();
            }
            catch (Exception e) { if (onException != null) { onException("SOLNOTECTimer:fire", e); } }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
