/*
 * Tests SOLNOTECAnalog with xunit: held raise and lower presses that step between Min and Max on
 * the start and repeat timers, timed ramps to a target, the Crestron range conversions and
 * scaling, and the onAnalog notification with onException reporting. Each test makes its own
 * instance and records every value passed to onAnalog in a list. The list is locked because timed
 * steps can add values while the test reads it. Timing checks wait with SpinUntil and a generous
 * limit, then sleep briefly so that any extra step would appear.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class AnalogTests
    {
        [Fact]
        public void PressRaisesAndLowersAndReleaseStops()
        {
            // The short timers keep a full hold under a second, and Max of 5 bounds it.
            SOLNOTECAnalog analog = new SOLNOTECAnalog { Max = 5, startTimer = 50, incrementTimer = 20 };
            List<ushort> seen = new List<ushort>();
            analog.onAnalog += v => { lock (seen) seen.Add(v); };
            // The first step happens inside Raise(true) before any timer fires, so the value is
            // already 1 here.
            analog.Raise(true);
            Assert.Equal(1, analog.uShortValue);
            // A hold keeps stepping until Max.
            Assert.True(SpinWait.SpinUntil(() => analog.uShortValue == 5, 3000));
            // The extra wait shows that the hold stops at Max and does not overshoot or wrap.
            Thread.Sleep(100);
            analog.Raise(false);
            Assert.Equal(5, analog.uShortValue);
            analog.Lower(true);
            // A press released before the start timer elapses still makes exactly one step: 5
            // becomes 4, and no repeat follows within 150 ms.
            analog.Lower(false);
            Thread.Sleep(150);
            Assert.Equal(4, analog.uShortValue);
            // The direct assignment notifies too: the final 5 in the expected list comes from
            // here.
            analog.uShortValue = 5;
            // At Max a press neither changes the value nor adds a notification.
            analog.Raise(true);
            Thread.Sleep(150);
            Assert.Equal(5, analog.uShortValue);
            // Traced: the hold gives 1 to 5, the tap gives 4, and the assignment gives 5 again.
            Assert.Equal(new ushort[] { 1, 2, 3, 4, 5, 4, 5 }, seen);
        }

        [Fact]
        public void ARampEndsExactlyOnItsTarget()
        {
            SOLNOTECAnalog analog = new SOLNOTECAnalog();
            List<ushort> seen = new List<ushort>();
            analog.onAnalog += v => { lock (seen) seen.Add(v); };
            analog.Ramp(1000);
            Assert.True(SpinWait.SpinUntil(() => analog.uShortValue == 1000, 5000));
            Thread.Sleep(400);
            Assert.Equal(1000, seen[seen.Count - 1]);
            // From 0 the first notified step is 76, and every later value must be strictly higher
            // until the ramp lands exactly on 1000.
            Assert.Equal(76, seen[0]);
            for (int i = 1; i < seen.Count; i++)
                Assert.True(seen[i] > seen[i - 1]);
            // A ramp to the current value leaves 1000 as the last notified value.
            analog.Ramp(1000);
            Assert.Equal(1000, seen[seen.Count - 1]);
            analog.Ramp(0);
            // Stop right after Ramp(0) cancels it before any step, so the value stays 1000.
            analog.Stop();
            Thread.Sleep(400);
            Assert.Equal(1000, analog.uShortValue);
        }

        [Fact]
        public void CrestronConversionsAndLimits()
        {
            // Percent maps onto 0..65535 with clamping: -5 gives 0, 100 gives 65535, and 50 gives
            // 32900, which FromCrestron turns back into 50.
            Assert.Equal(32900, SOLNOTECAnalog.ToCrestron(50));
            Assert.Equal(0, SOLNOTECAnalog.ToCrestron(-5));
            Assert.Equal(65535, SOLNOTECAnalog.ToCrestron(100));
            Assert.Equal(50, SOLNOTECAnalog.FromCrestron(32900));
            Assert.Equal(100, SOLNOTECAnalog.FromCrestron(65535));
            Assert.Equal(99, SOLNOTECAnalog.FromCrestron(SOLNOTECAnalog.Crestron99Percent));
            Assert.Equal(50, SOLNOTECAnalog.Scale(5, 0, 10, 0, 100));
            // With an input range of zero width (3 to 3), the result is 7, the fourth argument.
            Assert.Equal(7, SOLNOTECAnalog.Scale(5, 3, 3, 7, 100));
            SOLNOTECAnalog analog = new SOLNOTECAnalog { Min = 2, Max = 4 };
            // Increment at Max stays 4, decrement at Min stays 2, and from 2 an increment gives 3.
            Assert.Equal(4, analog.IncrementCrestron(4));
            Assert.Equal(2, analog.DecrementCrestron(2));
            Assert.Equal(3, analog.IncrementCrestron(2));
        }

        [Fact]
        public void ChangesAreNotifiedAndAFailingHandlerIsReported()
        {
            SOLNOTECAnalog analog = new SOLNOTECAnalog();
            string failed = null;
            ushort last = 0;
            SOLNOTECAnalogChanged record = v => last = v;
            analog.onAnalog += record;
            // This handler throws after the recording handler has run, so 7 still reaches last.
            analog.onAnalog += v => throw new InvalidOperationException();
            analog.onException = (where, e) => failed = where;
            analog.updateAnalog(7);
            Assert.Equal(7, last);
            // onException receives "anNotify" as the place of the failure and does not stop the
            // update.
            Assert.Equal("anNotify", failed);
            // Once the recorder is removed, later updates leave last at 7.
            analog.onAnalog -= record;
            analog.updateAnalog(9);
            Assert.Equal(7, last);
        }
    }
}
