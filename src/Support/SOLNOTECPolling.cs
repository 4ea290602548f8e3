using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Raises onTimedout every period. While rounds fail the period doubles, up to eight times
    /// the one asked for; a round that succeeds brings it back.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public const int cMaxBackoff = 3;

        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private Timer timer;
        private int seconds;
        private int failures;
        private int busy;
        private bool disposed;

        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling.Start " + seconds);
            this.seconds = seconds;
            failures = 0;
            arm();
        }

        public void Succeeded()
        {
            if (failures == 0)
                return;
            failures = 0;
            arm();
        }

        public void Failed()
        {
            failures = Math.Min(failures + 1, cMaxBackoff);
            onConsole?.Invoke("SOLNOTECPolling.Failed " + failures);
            arm();
        }

        private void arm()
        {
            lock (this)
            {
                // A disposed poller is not armed again by a round that ends after Dispose.
                if (disposed)
                    return;
                long period = (seconds * 1000L) << failures;
                timer = timer ?? new Timer(tick);
                timer.Change(period, period);
            }
        }

        private void tick(object state)
        {
            // A round still running when the next is due lets that one pass.
            if (Interlocked.Exchange(ref busy, 1) == 1)
                return;
            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECPolling.tick", e);
            }
            finally
            {
                Volatile.Write(ref busy, 0);
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
