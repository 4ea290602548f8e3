/*
 * Tests SOLNOTECGenerac against the Cloud fixture. link wires onUpdate, onError and onToken into
 * updated, errors and tokens, then logs in with an optional saved token. interval reads the
 * private pollInterval. The tests cover discovery, a wrong password, poll interval switching,
 * token renewal and a forced 401, rate limits and server errors, console forwarding,
 * SOLNOTECPolling back-off, and how GeneracGenerator.apply parses apparatus and detail JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class GeneracTests
    {
        readonly List<SOLNOTECBaseDevice> updated = new List<SOLNOTECBaseDevice>();
        readonly List<string> errors = new List<string>();
        int tokens;

        SOLNOTECGenerac link(string password = Cloud.password, string saved = "")
        {
            SOLNOTECGenerac g = new SOLNOTECGenerac();
            g.onUpdate = updated.Add;
            g.onError = errors.Add;
            g.onToken = t => tokens++;
            g.Link(Cloud.user, password, saved);
            return g;
        }

        static int interval(SOLNOTECGenerac g)
        {
            // Reflection reads the field by name, so renaming pollInterval breaks these tests only
            // at run time.
            return (int)typeof(SOLNOTECGenerac).GetField("pollInterval", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g);
        }

        [Fact]
        public void LinkDiscoversBothGeneratorsAndASavedTokenSkipsTheLoginPage()
        {
            using Cloud cloud = new Cloud();
            List<GeneracGenerator> added = new List<GeneracGenerator>();
            string saved = null;
            using SOLNOTECGenerac g = new SOLNOTECGenerac();
            g.onAdd = d => added.Add((GeneracGenerator)d);
            g.onToken = t => saved = t;
            // A login with credentials fetches the login page once and reports both generators in
            // account order, with their statuses and battery voltage.
            Assert.True(g.Link(Cloud.user, Cloud.password));
            Assert.True(g.isLinked);
            Assert.Equal(new[] { "3008123456", "3008654321" }, added.Select(d => d.SerialNumber));
            Assert.Equal(new[] { SOLNOTECGeneratorStatus.ready, SOLNOTECGeneratorStatus.running }, added.Select(d => d.status));
            Assert.Equal(13.2, added[0].batteryVolts);
            // Raw returns the response text for a path.
            Assert.Contains("3008123456", g.Raw("apparatus/list"));
            Assert.Equal(1, cloud.server.loginPages);

            using SOLNOTECGenerac again = link("not the password", saved);
            Assert.True(again.isLinked);
            Assert.Equal(1, cloud.server.loginPages);
        }

        [Fact]
        public void WrongPasswordRaisesInvalidLoginAndLeavesItUnlinked()
        {
            using Cloud cloud = new Cloud();
            using SOLNOTECGenerac g = new SOLNOTECGenerac();
            bool invalid = false;
            g.onInvalidLogin = () => invalid = true;
            g.onAdd = updated.Add;
            // A wrong password makes Link return false, raises onInvalidLogin and adds no device.
            Assert.False(g.Link(Cloud.user, "wrong"));
            Assert.True(invalid);
            Assert.False(g.isLinked);
            Assert.Empty(updated);
        }

        [Fact]
        public void APollSeesAChangedStatusAndRunsFasterWhileAUnitRuns()
        {
            using Cloud cloud = new Cloud();
            using SOLNOTECGenerac g = link();
            // The interval is 120 while 102 runs, 900 once status code 5 stops it, and back to 120
            // when 101 gets code 3.
            Assert.Equal(120, interval(g));
            g.Poll();
            // A poll that finds nothing changed raises no onUpdate.
            Assert.Empty(updated);
            cloud.setStatus("102", 5);
            g.Poll();
            Assert.Equal(SOLNOTECGeneratorStatus.stopped, ((GeneracGenerator)Assert.Single(updated)).status);
            Assert.Equal(900, interval(g));
            cloud.setStatus("101", 3);
            g.Poll();
            Assert.Equal(120, interval(g));
        }

        [Fact]
        public void ARevokedTokenIsRetriedOnceWithANewOne()
        {
            using Cloud cloud = new Cloud();
            using SOLNOTECGenerac g = link();
            // Raising tokenGeneration invalidates the current token. The poll fetches a new one,
            // giving two tokens counting the one from link, and still delivers the update without
            // an error.
            cloud.edit(a => a["tokenGeneration"] = 1);
            cloud.setStatus("101", 2);
            g.Poll();
            Assert.Equal("101", Assert.Single(updated).ID);
            Assert.Equal(2, tokens);
            Assert.Empty(errors);
            // A 401 that persists gets one retry with a third token, then a single error.
            cloud.edit(a => a["apiStatus"] = 401);
            g.Poll();
            Assert.Equal(3, tokens);
            Assert.Single(errors);
        }

        [Fact]
        public void RateLimitIsOnlyLoggedAndAServerErrorRaisesOnError()
        {
            using Cloud cloud = new Cloud();
            using SOLNOTECGenerac g = link();
            cloud.setStatus("102", 5);
            cloud.edit(a => a["apiStatus"] = 429);
            // A 429 reply raises no error and delivers no update.
            g.Poll();
            Assert.Empty(errors);
            cloud.edit(a => a["apiStatus"] = 500);
            g.Poll();
            // A 500 reply raises one error, marks the link offline and keeps the interval at 120
            // because the stop was not yet seen.
            Assert.Single(errors);
            Assert.Empty(updated);
            Assert.False(g.isOnline);
            Assert.Equal(120, interval(g));
            cloud.edit(a => a["apiStatus"] = 200);
            // Once replies return to 200 the pending stop arrives as the single update, and the
            // interval becomes 900.
            g.Poll();
            Assert.Single(updated);
            Assert.Equal(900, interval(g));
        }

        [Fact]
        public void SetConsoleReachesEveryChildAndDisposeStopsIt()
        {
            using Cloud cloud = new Cloud();
            // This instance is not in a using block, because the test checks its state after
            // Dispose.
            SOLNOTECGenerac g = link();
            List<string> lines = new List<string>();
            // The sink set on the parent reaches the HTTP, Auth0, polling and generator children,
            // as the prefixes below show.
            g.setConsole(lines.Add);
            cloud.edit(a => a["tokenGeneration"] = 1);
            cloud.setStatus("102", 1);
            g.Poll();
            foreach (string child in new[] { "SOLNOTECHttp.", "SOLNOTECAuth0.", "SOLNOTECPolling.Start", "GeneracGenerator.apply" })
                Assert.Contains(lines, l => l.StartsWith(child));
            g.Dispose();
            Assert.False(g.isLinked);
            // After Dispose, Raw returns an empty string.
            Assert.Equal(string.Empty, g.Raw("apparatus/list"));
        }

        [Fact]
        public void PollingBacksOffWhileRoundsFail()
        {
            int ticks = 0;
            using SOLNOTECPolling poller = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref ticks) };
            poller.Start(1);
            // Two failures push the next tick past 2.5 s, while one success brings it back within
            // 3 s.
            poller.Failed();
            poller.Failed();
            Thread.Sleep(2500);
            Assert.Equal(0, ticks);
            poller.Succeeded();
            Assert.True(SpinWait.SpinUntil(() => ticks == 1, 3000));
        }

        [Fact]
        public void ApplyReadsStatusPropertiesAndDates()
        {
            GeneracJSONApparatus apparatus = JsonConvert.DeserializeObject<GeneracJSONApparatus>(
                "{'apparatusId':7,'name':'Shed','serialNumber':'S7','type':0,'apparatusStatus':2,'isConnected':true,'properties':[{'type':70,'value':'12.5 V'},{'type':71,'value':'1,234'}]}");
            GeneracJSONDetail detail = JsonConvert.DeserializeObject<GeneracJSONDetail>(
                "{'isConnected':false,'lastSeen':'2026-12-13T10:00:00+01:00','alarms':[{'x':'hidden key'}],'properties':[{'type':95,'value':'n/a'},{'type':32,'value':{'hours':5}}]}");
            GeneracGenerator g = new GeneracGenerator();
            // Detail overrides apparatus: its isConnected false gives offline and unavailable.
            // "12.5 V" parses to 12.5 and "1,234" to 1234, while the "n/a" and object values set
            // neither has-flag.
            Assert.True(g.apply(apparatus, detail));
            Assert.Equal(SOLNOTECGeneratorStatus.offline, g.status);
            Assert.False(g.isAvailable);
            Assert.Equal(12.5, g.batteryVolts);
            Assert.Equal(1234, g.runHours);
            Assert.False(g.hasExerciseTime);
            Assert.False(g.hasHoursProtected);
            Assert.Equal(string.Empty, g.faultText);
            // The +01:00 offset in lastSeen is honoured, giving 09:00 UTC.
            Assert.Equal(new DateTime(2026, 12, 13, 9, 0, 0, DateTimeKind.Utc), g.lastSeen.ToUniversalTime());
            // apply returns whether anything changed, so the same input a second time gives false.
            Assert.False(g.apply(apparatus, detail));
            // With the unit connected, status codes map as 4 to warning and 9 to offline, while 7
            // and 0 both map to unknown.
            foreach (var (code, status) in new[] { (4, SOLNOTECGeneratorStatus.warning), (9, SOLNOTECGeneratorStatus.offline), (7, SOLNOTECGeneratorStatus.unknown), (0, SOLNOTECGeneratorStatus.unknown) })
            {
                detail.isConnected = true;
                detail.apparatusStatus = code;
                g.apply(apparatus, detail);
                Assert.Equal(status, g.status);
            }
        }
    }
}
