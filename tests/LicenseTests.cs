/*
 * Tests the licensing helpers: SOLNOTECLicenseFiles entry naming, flag files in folders, key,
 * bundle and site names and the driver attributes; the shapes of SOLNOTECLicenseKey's MAC and
 * keys; LicenseKey refusing keys and raising its periodic check; SOLNOTECHomeVersion reading
 * CrestronConsole.controlSystemReply; and SOLNOTECDebugSwitch following flag files. The assembly
 * attribute below turns off parallel runs for every test class. The tests share the cExtensions
 * and cDebug folders, Console.Out, SOLNOTEC_CLOUD_URL and the static console reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.SimplSharp;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SOLNOTEC.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// The assembly that holds LicenseKey carries the version and licence-required attributes
        /// checked below.
        /// </summary>
        static readonly System.Reflection.Assembly driver = typeof(LicenseKey).Assembly;
        const string sku = "SOLNOTEC.SDK.Generac";

        [Fact]
        public void EntryNamesParseBackAndListFromAFolder()
        {
            // Traced: the key is uppercased to ABCD-12EF, "XX-XX 7" loses its dash and space to
            // give XXXX7, and "v1.2.3b" drops the v and the b to give 1.2.3. The parts are then
            // joined with ~.
            string name = SOLNOTECLicenseFiles.entryName(sku, "abcd-12ef", "XX-XX 7", "v1.2.3b", "Toolkit");
            Assert.Equal("ABCD-12EF~" + sku + "~XXXX7~1.2.3~Toolkit", name);
            SkuKey k = SOLNOTECLicenseFiles.parse(name);
            Assert.True(k.isEntry);
            Assert.Equal(new[] { "ABCD-12EF", sku, "XXXX7", "1.2.3", "Toolkit" }, new[] { k.key, k.sku, k.id, k.version, k.bundle });
            // A key "k" with empty id and version and an unknown bundle gives only INVALID~sku.
            Assert.Equal("INVALID~" + sku, SOLNOTECLicenseFiles.entryName(sku, "k", "", "", "NoBundle"));
            Assert.False(SOLNOTECLicenseFiles.parse("plain").isEntry);

            string folder = Path.Combine(Path.GetTempPath(), "solnotec-" + Guid.NewGuid());
            try
            {
                SOLNOTECLicenseFiles.writeFlag(folder, name);
                // A freeName entry is listed as free and keeps its id, id1.
                SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicenseFiles.freeName(sku, "id1"));
                var entries = SOLNOTECLicenseFiles.list(folder);
                Assert.Equal(2, entries.Count);
                Assert.Equal("id1", Assert.Single(entries, SOLNOTECLicenseFiles.isFree).id);
                Assert.True(SOLNOTECLicenseFiles.flagExists(folder, name));
                // clearFolder removes every entry, so the list is empty and the earlier flag is
                // gone.
                SOLNOTECLicenseFiles.clearFolder(folder);
                Assert.Empty(SOLNOTECLicenseFiles.list(folder));
                Assert.False(SOLNOTECLicenseFiles.flagExists(folder, name));
                SOLNOTECLicenseFiles.writeFlag(folder, SOLNOTECLicensePaths.cAll);
                // A cAll flag makes flagExists true for any name asked.
                Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "any"));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void KeysBundlesSitesAndManifest()
        {
            // A key with the non-hex letter G, and a key of 65 characters, both give INVALID.
            Assert.Equal("INVALID", SOLNOTECLicenseFiles.fileKey("12-G4"));
            Assert.Equal("INVALID", SOLNOTECLicenseFiles.fileKey(new string('a', 65)));
            // Only the known bundle name maps to a full sku, and bundleOfSku reverses that.
            // bundleName and siteName uppercase the key.
            Assert.Equal("SOLNOTEC.SOLNOTEC.Toolkit", SOLNOTECLicenseFiles.bundleSku("Toolkit"));
            Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("Other"));
            Assert.Equal("Toolkit", SOLNOTECLicenseFiles.bundleOfSku("SOLNOTEC.SOLNOTEC.Toolkit"));
            Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Toolkit", SOLNOTECLicenseFiles.bundleName("Toolkit", "ab"));
            Assert.Equal("AB~SOLNOTEC.SOLNOTEC.Site", SOLNOTECLicenseFiles.siteName("ab"));
            Assert.Equal("1.0.0.0", SOLNOTECLicenseFiles.driverVersion(driver));
            Assert.True(SOLNOTECLicenseFiles.licenseRequired(driver));
            // The test assembly lacks the attribute, so licenseRequired gives null rather than
            // false.
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
        }

        [Fact]
        public void MacAndKeyHaveTheirShapes()
        {
            string mac = SOLNOTECLicenseKey.MAC();
            // The MAC is six uppercase hex pairs separated by colons.
            Assert.Matches("^[0-9A-F]{2}(:[0-9A-F]{2}){5}$", mac);
            string key = SOLNOTECLicenseKey.getKey("Another.Sku", "00:11:22:33:44:55");
            // A key is seven lowercase groups of four hex digits. The sku's case does not change
            // it, but one different MAC digit does.
            Assert.Matches("^[0-9a-f]{4}(-[0-9a-f]{4}){6}$", key);
            Assert.Equal(key, SOLNOTECLicenseKey.getKey("another.sku", "00:11:22:33:44:55"));
            Assert.NotEqual(key, SOLNOTECLicenseKey.getKey("Another.Sku", "00:11:22:33:44:56"));
        }

        [Fact]
        public void AKeyThatDoesNotMatchIsRefusedAndTheCheckStaysUnlicensed()
        {
            string wrong = SOLNOTECLicenseFiles.entryName(sku, "0000-1111-2222-3333-4444-5555-6666");
            // A nonmatching entry is placed in the shared folder first and removed in finally.
            SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cExtensions, wrong);
            int raised = 0;
            // The period of 7200 keeps the timed check from firing during the test.
            using (LicenseKey check = new LicenseKey(driver, 7200))
            {
                check.setID("XX-XX-XX-XX-XX-XX");
                check.onLicensed = () => raised++;
                try
                {
                    Assert.False(check.isLicensed);
                    int before = SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions).Count;
                    // Neither a well-formed key that does not match nor a malformed one writes an
                    // entry or raises onLicensed.
                    check.applyKey(true, true, "1234-5678-9abc-def0-1234-5678-9abc");
                    check.applyKey(true, true, "not a key");
                    Assert.Equal(before, SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions).Count);
                    Assert.Equal(0, raised);
                    Assert.False(check.isLicensed);
                }
                finally
                {
                    SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cExtensions, wrong);
                }
            }
        }

        [Fact]
        public void TheCheckIsRaisedEachPeriod()
        {
            int raised = 0;
            LicenseKey check = new LicenseKey(driver, 1);
            check.onLicensed = () => Interlocked.Increment(ref raised);
            // With a period of 1, the check is raised within 5 s.
            Assert.True(SpinWait.SpinUntil(() => raised >= 1, 5000));
            check.Dispose();
            // The 200 ms pause lets a tick already running finish. After that the count must stay
            // the same for 1.2 s, so Dispose stops the timer.
            Thread.Sleep(200);
            int seen = raised;
            Thread.Sleep(1200);
            Assert.Equal(seen, raised);
        }

        [Fact]
        public void VersionComesFromTheControlSystemReply()
        {
            CrestronConsole.controlSystemReply = null;
            // With no reply and the third argument true, the answer is true. A reply without a
            // version gives false with the default argument.
            Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
            CrestronConsole.controlSystemReply = "MC4 no version here";
            Assert.False(SOLNOTECHomeVersion.atLeast(1, 0));
            CrestronConsole.controlSystemReply = "MC4 Cntrl Eng [v2.8000.00027 (Apr 24 2023), #00000000]";
            // The version is taken from the bracket after v and compared as major then minor:
            // 2.7999 passes, while 2.8001 and 3.0 do not.
            Assert.Equal("2.8000.00027", SOLNOTECHomeVersion.version());
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 7999));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 8001, true));
            Assert.False(SOLNOTECHomeVersion.atLeast(3, 0));
        }
    }

    public class DebugSwitchTests
    {
        [Fact]
        public void AFlagFileTurnsLoggingOnAndItsRemovalOff()
        {
            // The debug flag file is named after the driver assembly's name.
            string name = typeof(LicenseKey).Assembly.GetName().Name;
            StringWriter console = new StringWriter();
            TextWriter was = Console.Out;
            Console.SetOut(console);
            SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(LicenseKey).Assembly, "Test", false);
            bool? changed = null;
            debug.onChanged = on => changed = on;
            try
            {
                debug.Start();
                Assert.False(debug.isOn);
                // Nothing is printed while logging is off, so "hidden" must never reach the
                // console.
                debug.Log("hidden");
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDebug, name);
                Assert.True(SpinWait.SpinUntil(() => changed == true, 3000));
                Assert.True(debug.isOn);
                // While on, lines are printed with the "Test: " prefix.
                debug.Log("shown");
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, name);
                Assert.True(SpinWait.SpinUntil(() => changed == false, 3000));
                debug.Log("hidden again");
                debug.Dispose();
                // After Dispose the switch no longer watches the folder, so even the cAll flag
                // leaves it off.
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
                Thread.Sleep(1200);
                Assert.False(debug.isOn);
            }
            finally
            {
                Console.SetOut(was);
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, name);
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            }
            string text = console.ToString();
            Assert.Contains("Test: shown", text);
            Assert.DoesNotContain("hidden", text);
            // Turning on also prints a "became logging ON" notice.
            Assert.Contains("became logging ON", text);
        }

        [Fact]
        public void OnAtStartWhenAsked()
        {
            // Passing true turns logging on in the constructor, before Start. driverVersion is
            // checked after Start.
            SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(typeof(LicenseKey).Assembly, "Test", true);
            Assert.True(debug.isOn);
            debug.Start();
            Assert.Equal("1.0.0.0", debug.driverVersion);
            debug.Dispose();
        }
    }
}
