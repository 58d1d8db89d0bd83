/*
 * Runs a repeating poll on a one-shot Timer that poll re-arms after each call to onTimedout,
 * instead of on a fixed period. Start sets the base interval and arms the first wait. Failed and
 * Succeeded change current, and poll reads it when it re-arms. PollNow pulls the pending wait
 * forward to zero. timerLock guards the timer and both waits against the timer thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every interval. After a failure the wait doubles, up to backoffMaximum
    /// seconds, until a success brings it back to the interval.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        private readonly object timerLock = new object();
        private Timer timer;
        private int interval;
        private int current;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onTimedout;
        public int backoffMaximum = 60;

        public void Start(int seconds)
        {
            if (onConsole != null) { onConsole("SOLNOTECPolling : Start : " + seconds); }
            lock (timerLock)
            {
                timer?.Dispose();
                interval = current = seconds;
                // The period is infinite, so the timer fires once. poll re-arms it after each run,
                // which keeps a slow onTimedout from being called again by a period.
                timer = new Timer(c => poll(), null, TimeSpan.FromSeconds(current), Timeout.InfiniteTimeSpan);
            }
        }

        public void Failed()
        {
            // The wait doubles, capped at backoffMaximum or at interval if that is larger. With
            // interval 10 and maximum 60 the waits go 20, 40, 60, 60. With interval 90 they stay
            // 90. The timer is not changed here; the new wait applies at poll's next re-arm.
            lock (timerLock) { current = Math.Min(current * 2, Math.Max(backoffMaximum, interval)); }
            if (onConsole != null) { onConsole("SOLNOTECPolling : Failed : next in " + current); }
        }

        public void Succeeded()
        {
            lock (timerLock) { current = interval; }
        }

        public void PollNow()
        {
            if (onConsole != null) { onConsole("SOLNOTECPolling : PollNow"); }
            // After Dispose the timer is null and this does nothing.
            lock (timerLock) { timer?.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan); }
        }

        private void poll()
        {
            try
            {
                if (onTimedout != null) { onTimedout(); }
            }
            catch (Exception e) { if (onException != null) { onException("SOLNOTECPolling:poll", e); } }
            // Re-arms with current as it stands after onTimedout, even when onTimedout threw.
            // After Dispose the timer is null, so polling stops.
            lock (timerLock) { timer?.Change(TimeSpan.FromSeconds(current), Timeout.InfiniteTimeSpan); }
        }

        public void Dispose()
        {
            lock (timerLock)
            {
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
