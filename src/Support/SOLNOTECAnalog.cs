/*
 * Keeps a 16-bit level that moves through holds, ramps or direct updates, and reports each change
 * through the onAnalog event. Raise and Lower step the value by one between Min and Max, once at
 * once and then on a timer while the press lasts. Ramp walks toward a target on a repeating timer
 * over about two seconds. Every change goes through anVpAnalogUpdate under anlock, which counts
 * it, and anNotify delivers the latest value to subscribers outside the lock. Static helpers
 * convert percentages to and from the 0 to 65535 scale.
 */
using System;
using System.Timers;
using System.Threading;

namespace SOLNOTEC.Support
{
    public delegate void SOLNOTECAnalogChanged(ushort value);

    public class SOLNOTECAnalog : IDisposable
    {
        public event SOLNOTECAnalogChanged onAnalog
        {
            // Adds the handler with a compare-and-swap loop; if another thread changed the
            // delegate between the read and the swap, the loop retries with the newer delegate, so
            // no subscription is lost without a lock.
            add
            {
                SOLNOTECAnalogChanged current = _onAnalog;
                SOLNOTECAnalogChanged originalValue;
                do
                {
                    originalValue = current;
                    SOLNOTECAnalogChanged newValue = originalValue + value;
                    current = Interlocked.CompareExchange(ref _onAnalog, newValue, originalValue);
                } while (current != originalValue);
            }

            // Removal uses the same retry loop.
            remove
            {
                SOLNOTECAnalogChanged current = _onAnalog;
                SOLNOTECAnalogChanged originalValue;
                do
                {
                    originalValue = current;
                    SOLNOTECAnalogChanged newValue = originalValue - value;
                    current = Interlocked.CompareExchange(ref _onAnalog, newValue, originalValue);
                } while (current != originalValue);
            }
        }

        /// <summary>
        /// Receives exceptions thrown by onAnalog handlers; when it is null they are dropped.
        /// </summary>
        public Action<string, Exception> onException;

        private SOLNOTECAnalogChanged _onAnalog;

        public const ushort Crestron0Percent = 0;
        public const ushort Crestron1Percent = 658;
        /// <summary>
        /// 99 times 658 is 65142, while 100 percent is 65535.
        /// </summary>
        public const ushort Crestron99Percent = Crestron1Percent * 99;
        public const ushort Crestron100Percent = 0xffff;

        /// <summary>
        /// Min and Max bound Raise, Lower and the Increment and Decrement helpers; the constructor
        /// sets them to 0 and 100.
        /// </summary>
        private ushort _Min;
        public ushort Min
        {
            get
            {
                return _Min;
            }
            set
            {
                _Min = value;
            }
        }

        private ushort _Max;
        public ushort Max
        {
            get
            {
                return _Max;
            }
            set
            {
                _Max = value;
            }
        }

        /// <summary>
        /// Milliseconds between timed steps while a press is held.
        /// </summary>
        private ushort _incrementTimer;
        public ushort incrementTimer
        {
            get
            {
                return _incrementTimer;
            }

            set
            {
                _incrementTimer = value;
            }
        }

        /// <summary>
        /// Milliseconds before the first timed step after a press.
        /// </summary>
        private ushort _startTimer;
        public ushort startTimer
        {
            get
            {
                return _startTimer;
            }
            set
            {
                _startTimer = value;
            }
        }

        /// <summary>
        /// The level itself, read and written under anlock.
        /// </summary>
        private ushort uShort;

        /// <summary>
        /// Guards the level, the timer and the update counters; Monitor locks are reentrant, so
        /// anVpAnalogIncrement can read uShortValue while its caller already holds the lock.
        /// </summary>
        private readonly object anlock = new object();

        public SOLNOTECAnalog()
        {
            Min = 0;
            Max = 100;
            incrementTimer = 100;
            startTimer = 250;
        }

        public ushort uShortValue
        {
            get
            {
                lock (anlock)
                {
                    return uShort;
                }
            }

            set
            {
                lock (anlock)
                {
                    uShort = value;
                }
            }
        }

        public override string ToString()
        {
            return string.Format("{0} value {1}", base.ToString(), uShortValue);
        }

        /// <summary>
        /// A press starts stepping up; a release stops any running timer, whether Raise, Lower or
        /// Ramp started it.
        /// </summary>
        public void Raise(bool press)
        {
            if (press)
            {
                anVpAnalogRaiseLower(true);
            }
            else
            {
                Stop();
            }
        }

        public void Lower(bool press)
        {
            if (press)
            {
                anVpAnalogRaiseLower(false);
            }
            else
            {
                Stop();
            }
        }

        /// <summary>
        /// Sets the value without stopping a running timer, and notifies after leaving the lock so
        /// handlers do not run under anlock.
        /// </summary>
        public void updateAnalog(ushort analog)
        {
            lock (anlock)
            {
                anVpAnalogUpdate(analog);
            }
            anNotify();
        }

        public void Stop()
        {
            lock (anlock)
            {
                anVpAnalogKillTimer();
            }
        }

        /// <summary>
        /// Only the timer is stopped; subscribers stay attached.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        public void Ramp(ushort target)
        {
            lock (anlock)
            {
                double delay;
                anVpAnalogKillTimer();
                ushort current = uShort;
                // A ramp to the current value still counts as an update, so subscribers hear it
                // once.
                if (target == current)
                {
                    anVpAnalogUpdate(target);
                }
                else
                {
                    // Each unit step gets 2000 divided by the distance in ms, so the ramp takes
                    // about two seconds; below 150 ms the step grows instead. For 0 to 100 the
                    // delay is 20, so the step is Math.Round(7.5)+1 = 9 at 150 ms, giving 9, 18,
                    // up to 99, then 100, in 12 ticks.
                    delay = 2000.0d / Math.Abs(target - current);
                    int step = 1;
                    if (delay < 150.0d)
                    {
                        step = (int)(Math.Round(150.0d / delay)) + 1;
                        delay = 150.0d;
                    }
                    bool up = target > current;
                    // The timer id captured here lets a stopped or replaced ramp's pending tick
                    // do nothing, because anVpAnalogKillTimer increments anTimerId.
                    int cTimerId = anTimerId;

                    anTimer = new System.Timers.Timer(delay);
                    anTimer.AutoReset = true;
                    anTimer.Elapsed +=
                       delegate
                       {
                           lock (anlock)
                           {
                               if (anTimerId != cTimerId)
                               {
                                   return;
                               }
                               // The ramp advances its captured copy of current and clamps at
                               // target, so the last tick lands exactly on it.
                               if (up)
                                   current = (ushort)Math.Min(current + step, target);
                               else
                                   current = (ushort)Math.Max(current - step, target);
                               // At the target the repeating timer is stopped and released from
                               // inside its own tick.
                               if (current == target)
                               {
                                   anTimer.Stop();
                                   anTimer.Dispose();
                                   anTimer = null;
                               }
                               anVpAnalogUpdate(current);
                           }
                           anNotify();
                       };
                    anTimer.Start();
                    // Returning here skips the final anNotify; the first report comes from the
                    // first tick.
                    return;
                }
            }
            anNotify();
        }

        public static ushort ToCrestron(int percentage)
        {
            // Clamped at both ends; for example 50 gives 32900 and 100 gives 65535.
            if (percentage <= 0)
            {
                return Crestron0Percent;
            }
            if (percentage >= 100)
            {
                return Crestron100Percent;
            }
            return (ushort)(percentage * Crestron1Percent);
        }
        public static ushort FromCrestron(ushort percentage)
        {
            // Rounds to the nearest percent: 32900 gives 50, and 329 gives 1 (0.5 plus 0.5).
            if (percentage == Crestron100Percent)
            {
                return 100;
            }
            return (ushort)((percentage / (float)Crestron1Percent) + 0.5f);
        }

        public static short Scale(short value, short inLow, short inHigh, short outLow, short outHigh)
        {
            // Equal input bounds would divide by zero, so outLow is returned. Scale(5, 0, 10, 0,
            // 100) gives 50; the cast truncates the result toward zero.
            if (inHigh == inLow)
            {
                return outLow;
            }
            return (short)(((float)(value - inLow) / (inHigh - inLow) * (outHigh - outLow)) + outLow);
        }

        public ushort IncrementCrestron(ushort percentage)
        {
            // Steps a given value by one within Max without touching the stored level;
            // DecrementCrestron does the same toward Min.
            if (percentage < Max)
            {
                percentage++;
            }
            return percentage;
        }

        public ushort DecrementCrestron(ushort percentage)
        {
            if (percentage > Min)
            {
                percentage--;
            }
            return percentage;
        }

        private void anVpAnalogRaiseLower(bool raise)
        {
            lock (anlock)
            {
                anVpAnalogKillTimer();
                // The first step happens at once, and the timer starts only if there is still room
                // to move. With Max 100 and the value at 98, raising gives 99 now and 100 on the
                // first tick, after which the timer is not restarted.
                if (anVpAnalogIncrement(raise))
                {
                    int cTimerId = anTimerId;
                    // The delay is at least 1 ms. The timer fires first after startTimer, then every
                    // incrementTimer while the hold lasts and there is room to move.
                    anTimer = new System.Timers.Timer(Math.Max(startTimer, (ushort)1));
                    // A one-shot timer restarted from its own tick lets the first interval differ
                    // from the later ones.
                    anTimer.AutoReset = false;
                    anTimer.Elapsed +=
                        delegate
                        {
                            lock (anlock)
                            {
                                if (cTimerId != anTimerId)
                                {
                                    return;
                                }
                                if (anVpAnalogIncrement(raise))
                                {
                                    anTimer.Interval = Math.Max(incrementTimer, (ushort)1);
                                    anTimer.Start();
                                }
                            }
                            anNotify();
                        };
                    anTimer.Start();
                }
            }
            anNotify();
        }

        private bool anVpAnalogIncrement(bool raise)
        {
            ushort value = uShortValue;
            ushort newValue;
            if (raise)
            {
                newValue = (value < Max) ? (ushort)(value + 1) : Max;
            }
            else
            {
                newValue = (value > Min) ? (ushort)(value - 1) : Min;
            }
            // Recorded even at a bound, so subscribers receive the unchanged value again; the
            // return says whether another step in the same direction can still move.
            anVpAnalogUpdate(newValue);
            return raise ? (newValue < Max) : (newValue > Min);
        }

        private void anVpAnalogUpdate(ushort value)
        {
            // Callers hold anlock; the count marks an unreported change for anNotify.
            uShort = value;
            anUpdateCount++;
        }

        private System.Timers.Timer anTimer;
        private int anTimerId;
        private void anVpAnalogKillTimer()
        {
            anTimerId++;
            if (anTimer == null)
            {
                return;
            }
            anTimer.Stop();
            anTimer.Dispose();
            anTimer = null;
        }

        /// <summary>
        /// anUpdateNotify is the count last reported; anNotifyLock is 1 while one thread is
        /// delivering.
        /// </summary>
        private int anUpdateCount;
        private int anUpdateNotify;
        private int anNotifyLock;

        private void anNotify()
        {
            while (true)
            {
                // Only one thread delivers at a time; a caller that finds delivery under way
                // returns and leaves its change to that thread's loop.
                if (Interlocked.CompareExchange(ref anNotifyLock, 1, 0) != 0)
                {
                    return;
                }
                try
                {
                    while (true)
                    {
                        ushort value;
                        lock (anlock)
                        {
                            if (anUpdateCount == anUpdateNotify)
                            {
                                break;
                            }
                            // Only the latest value is read, so values set between two deliveries
                            // are skipped and subscribers see the newest one.
                            anUpdateNotify = anUpdateCount;
                            value = uShortValue;
                        }
                        try
                        {
                            _onAnalog?.Invoke(value);
                        }
                        catch (Exception e)
                        {
                            // A failing handler is reported, and delivery continues with any later
                            // change.
                            onException?.Invoke("anNotify", e);
                        }
                    }
                }
                finally
                {
                    Volatile.Write(ref anNotifyLock, 0);
                }
                // Rechecked after releasing the flag, because a change whose caller returned at
                // the flag just before the release would otherwise go unreported.
                lock (anlock)
                {
                    if (anUpdateCount == anUpdateNotify)
                    {
                        break;
                    }
                }
            }
        }
    }
}
