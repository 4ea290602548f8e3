/*
 * Runs the Extension driver end to end against the Cloud fixture. apply submits one configuration
 * step carrying the serial number, the account user in PROP_UI_Manufacturer, the password in
 * PROP_UI_Model and one extra field. The tests then poll driver.Device until the linked
 * generator's ID appears. host records each Changed notification as "kind what". The tests cover
 * choosing the matching generator of two, a repeated apply, an empty serial, an unknown field, a
 * refused licence key, and a debug flag reaching the link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Assets;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Base;
using SOLNOTEC.SDK.Generac;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// The tests keep the shared args so that they can read the Definition the Extension fills
        /// in.
        /// </summary>
        readonly DriverControllerCreationArgs args = new DriverControllerCreationArgs();
        readonly List<string> host = new List<string>();

        Extension load()
        {
            Extension driver = new Extension(args, new DriverImplementationResources());
            driver.Changed += (kind, what) => { lock (host) host.Add(kind + " " + what); };
            return driver;
        }

        /// <summary>
        /// Returns null when the step is accepted, and otherwise errors keyed by field id.
        /// </summary>
        static ConfigurationItemErrors apply(Extension driver, string serial, string field = "PROP_Send_License", string value = "")
        {
            return driver.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "StepId_Configuration", new Dictionary<string, DriverEntityValue?>
            {
                ["PROP_System_Serial_Number"] = new DriverEntityValue(serial),
                ["PROP_UI_Manufacturer"] = new DriverEntityValue(Cloud.user),
                ["PROP_UI_Model"] = new DriverEntityValue(Cloud.password),
                [field] = new DriverEntityValue(value)
            });
        }

        [Fact]
        public void ConfigurationFollowsTheMatchingGeneratorOfTwo()
        {
            using Cloud cloud = new Cloud();
            using Extension driver = load();
            // The definition lists exactly these four items, in this order.
            Assert.Equal(new[] { "PROP_System_Serial_Number", "PROP_UI_Manufacturer", "PROP_UI_Model", "PROP_Send_License" }, args.Definition.Items.Select(i => i.Id));
            Assert.Null(apply(driver, "3008654321"));
            SOLNOTECGeneratorDevice device = (SOLNOTECGeneratorDevice)driver.Device;
            // Serial 3008654321 selects generator 102 of the two in the account.
            Assert.True(SpinWait.SpinUntil(() => device.ID == "102", 10000));
            Assert.Equal(SOLNOTECGeneratorStatus.running, device.status);
            Assert.Equal(12.9, device.batteryVolts);
            Assert.True(device.maintenanceDue);
            Assert.Contains("EVENT_Status_running", driver.Events);
            Assert.Contains("definition ", host);
            Thread.Sleep(500);
            // Applying the same serial again once the link is up does not log in again: loginPages
            // stays 1.
            Assert.Null(apply(driver, "3008654321"));
            Thread.Sleep(500);
            Assert.Equal(1, cloud.server.loginPages);
            // A different serial switches the same device object over to 101 and its ready status.
            Assert.Null(apply(driver, "3008123456"));
            Assert.True(SpinWait.SpinUntil(() => device.ID == "101", 10000));
            Assert.Equal(SOLNOTECGeneratorStatus.ready, device.status);
        }

        [Fact]
        public void AnEmptySerialNumberStartsNoLinkAndAnUnknownFieldIsAnError()
        {
            using Cloud cloud = new Cloud();
            using Extension driver = load();
            // An empty serial is accepted without error but starts no link: no login page and no
            // device ID after a second.
            Assert.Null(apply(driver, ""));
            // An unknown field id comes back as the single error, keyed by that id.
            Assert.Equal("PROP_Other", Assert.Single(apply(driver, "3008654321", "PROP_Other").Errors).Key);
            Thread.Sleep(1000);
            Assert.Equal(0, cloud.server.loginPages);
            Assert.Equal(string.Empty, driver.Device.ID);
        }

        [Fact]
        public void ANonMatchingLicenceKeyIsRefusedAndTheExpiredStateApplied()
        {
            using Cloud cloud = new Cloud();
            using Extension driver = load();
            // The entry count is taken first to show that the refused key wrote no file.
            int entries = SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions).Count;
            Assert.Null(apply(driver, "3008123456", "PROP_Send_License", "1234-5678-9abc-def0-1234-5678-9abc"));
            Assert.True(SpinWait.SpinUntil(() => driver.Device.ID == "101", 10000));
            Assert.False(driver.isLicensed);
            Assert.Equal(entries, SOLNOTECLicenseFiles.list(SOLNOTECLicensePaths.cExtensions).Count);
            // The refusal sets the licence-expired property to true, leaves PROP_Status null and
            // sends no PROP_Serial_Number change to the host.
            Assert.Equal(true, driver.Properties[CPLLCSDKExtensionBase.cLicenseExpired]);
            Assert.Null(driver.Properties["PROP_Status"]);
            Assert.DoesNotContain(host, h => h.StartsWith("property PROP_Serial_Number"));
        }

        [Fact]
        public void ADebuggingChangeReachesTheLinkAndDisposeTearsItDown()
        {
            using Cloud cloud = new Cloud();
            StringWriter console = new StringWriter();
            TextWriter was = Console.Out;
            // Console output is captured so that the debug lines can be seen. The finally block
            // restores the console and removes the flag.
            Console.SetOut(console);
            try
            {
                Extension driver = load();
                apply(driver, "3008654321");
                Assert.True(SpinWait.SpinUntil(() => driver.Device.ID == "102", 10000));
                Thread.Sleep(500);
                // Writing the cAll flag turns debug logging on while the driver runs, with no
                // restart.
                SOLNOTECLicenseFiles.writeFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
                Assert.True(SpinWait.SpinUntil(() => console.ToString().Contains("Generac Generator: -1530463627"), 3000));
                driver.Dispose();
                // Dispose writes its last line before it returns, so the check can run straight
                // after it.
                Assert.Contains("Generac Generator: -1530462246", console.ToString());
            }
            finally
            {
                Console.SetOut(was);
                SOLNOTECLicenseFiles.delete(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            }
        }
    }
}
