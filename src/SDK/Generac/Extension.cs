/*
 * Connects the driver to a generator account and mirrors the state of one generator onto the
 * driver's device. The constructor wires a CPLLCSDKDeviceGenerator to this extension and has it
 * build attributes and properties. ApplyConfigurationItems then reads the entered values, and
 * updateDevice starts a SOLNOTECGenerac link on a thread-pool thread. The link calls handleDevice
 * for the generators it reports. handleDevice picks one, copies its fields into the
 * SOLNOTECGeneratorDevice under that object's lock, and asks deviceGenerator to update.
 * generacLock guards both replacing the link and the disposed flag, which Dispose and the worker
 * both use.
 */
using System;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Assets;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using System.Collections.Generic;
using System.Threading;
using SOLNOTEC.SDK.Host;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Property;
using SOLNOTEC.SDK.Enumerators;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace SOLNOTEC.SDK.Generac
{
    public class Extension : CPLLCSDKExtension
    {
        /// <summary>
        /// Builds and refreshes the driver's attributes, properties, actions, events and UI for the
        /// device returned by getDevice.
        /// </summary>
        private CPLLCSDKDeviceGenerator deviceGenerator;
        /// <summary>
        /// The current link, null until the first restart; each worker in updateDevice replaces it,
        /// and Dispose disposes it.
        /// </summary>
        private SOLNOTECGenerac generac;

        private readonly object generacLock = new object();
        private string savedPrefix = string.Empty;
        /// <summary>
        /// ID of the generator chosen by handleDevice; empty means none has been chosen yet.
        /// </summary>
        private string selectedID = string.Empty;
        /// <summary>
        /// Serial number, user and password of the last accepted configuration, joined by newlines,
        /// so unchanged values do not relink a working link.
        /// </summary>
        private string connectionKey = string.Empty;
        private bool disposed;

        /// <summary>
        /// createDevice and createSettings are static because their results go to the base
        /// constructor before this instance exists. Failures are passed to onException and not
        /// thrown, so the constructor returns even when a step fails, leaving later steps undone.
        /// </summary>
        public Extension(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, createDevice(), createSettings(), "Generac Generator")
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} extension construction started, isTesting {1}", "Generac Generator", isTesting));
                deviceGenerator = new CPLLCSDKDeviceGenerator(this, getDevice());
                deviceGenerator.onConsole = toConsole;
                deviceGenerator.onException = onException;
                deviceGenerator.addAttributes = onAddAttributes;
                // This class's ApplyConfigurationItems override is passed in here as the
                // configuration delegate.
                deviceGenerator.establishAttributes(ApplyConfigurationItems);
                deviceGenerator.establishProperties();
                deviceGenerator.Link();
            }
            catch (Exception e)
            {
                onException("extension construction", e);
            }
        }

        private SOLNOTECGeneratorDevice getDevice()
        {
            // The base constructor sets Device to the object built in createDevice, so this cast
            // holds.
            return (SOLNOTECGeneratorDevice)Device;
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Generac Generator extension disposing");
            generac?.Dispose();
            // Taken so a restart worker still inside the lock finishes first, and its link is
            // disposed here too.
            lock (generacLock)
            {
                disposed = true;
                generac?.Dispose();
            }
            // The link is stopped before deviceGenerator and the base extension are disposed.
            deviceGenerator?.Dispose();
            base.Dispose();
        }

        public override void debuggingChanged(bool on)
        {
            onConsole?.Invoke(string.Format("{0} debugging changed, on {1}", "Generac Generator", on));
            // The link logs to the console only while debugging is on; a worker that creates a new
            // link sets the same from isTesting.
            generac?.setConsole(on ? (Action<string>)toConsole : null);
        }

        private static SOLNOTECBaseDevice createDevice()
        {
            // The has flags start true and isAvailable starts false; handleDevice later overwrites
            // isAvailable, hasBattery, hasRunHours, hasHoursProtected and hasExerciseTime with
            // what the chosen generator reports.
            return new SOLNOTECGeneratorDevice()
            {
                Name = "Generac Generator",
                URL = "https://app.vetius.com/portal/generact2_s/projects/API_Reference/",
                Manufacturer = "Generac Generator",
                isAvailable = false,
                hasUtility = true,
                hasFault = true,
                hasMaintenance = true,
                hasBattery = true,
                hasRunHours = true,
                hasHoursProtected = true,
                hasExerciseTime = true
            };
        }

        private static CPLLCSDKDeviceSettings createSettings()
        {
            // The base constructor writes isTesting into this object, and establishLicense reads
            // licenseKey from it.
            return new CPLLCSDKDeviceSettings()
            {
                isExtension = true,
                licenseKey = "XX-XX-XX-XX-XX-XX",
                isDevice = true,
                hasActions = true,
                hasEvents = true,
                ui = "DEVICE.SPS",
                uiTitle = "DEVICE.SPS",
                iconOpen = "GenericOn.svg",
                iconClose = "GenericOn.svg",
                promptScreen = true,
                promptPin = true,
                promptTileOnly = true,
                promptClick = false,
                promptFields = false,
                promptAuto = false,
                promptFeedback = false,
                promptPolling = false,
                promptIcons = false,
                defClick = false,
                defFeedback = false,
                defHome = false,
                defRoom = true,
                defTileOnly = false
            };
        }

        private void onAddAttributes()
        {
            onConsole?.Invoke("Generac Generator add attributes");
            // updateDevice reads the manufacturer and model values entered here as the link's user
            // and password, and uses the serial number to choose the generator.
            nd.addString("PROP_System_Serial_Number", "System Serial Number", "Generac System serial number", string.Empty, false, false);
            nd.addString("PROP_UI_Manufacturer", "Manufacturer Name", "Manufacturer name", string.Empty, false, false);
            nd.addString("PROP_UI_Model", "DEVICE.SPS", "Name of device model", string.Empty, false, false);
            // Saved value written by storeDevice and read by retrieveDevice.
            nd.addSaved("SAVED_License_URL", string.Empty);
        }

        private void storeDevice(string value)
        {
            onConsole?.Invoke("Generac Generator storeDevice");
            try
            {
                // Stored as the prefix, a newline, then the value, the layout retrieveDevice
                // splits at its first newline; newlines inside the value are kept.
                nd.storeSaved("SAVED_License_URL", savedPrefix + "\n" + value, ConfigurationController);
            }
            catch (Exception e)
            {
                onException("Generac Generator storeDevice", e);
            }
        }

        /// <summary>
        /// Returns empty when there is no newline, when the prefix is empty (newline at index 0),
        /// or when the prefix differs ignoring case. For example, "abc\n123" with prefix "ABC"
        /// yields "123".
        /// </summary>
        private string retrieveDevice(string prefix)
        {
            onConsole?.Invoke("Generac Generator retrieveDevice");
            string s = nd.getSaved<string>("SAVED_License_URL", string.Empty) ?? string.Empty;
            int x = s.IndexOf('\n');
            if (x <= 0 || !s.Substring(0, x).Equals(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }
            return s.Substring(x + 1);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0} ApplyConfigurationItems {1} {2}", "Generac Generator", action, stepId));
                // The actions step is answered with no errors, without running the base or the
                // stages below.
                if (stepId == "StepId_Actions")
                {
                    return null;
                }
                // The base applies the license key; its return value is not used, and the result
                // comes from handleApplyConfigurationItemsReturn below.
                base.ApplyConfigurationItems(action, stepId, values);
                // Each stage runs only while eDict has no entries, checked again before the next
                // stage, so an entry added by one stage stops the rest.
                if (eDict.Count == 0)
                {
                    deviceGenerator.RetrieveAttributes();
                }
                if (eDict.Count == 0)
                {
                    updateDevice();
                }
                if (eDict.Count == 0)
                {
                    // Actions and events are established only after attributes are retrieved and
                    // the link is requested; onEnd then runs the base end handling, which reports
                    // an expired license.
                    deviceGenerator.establishActions();
                    deviceGenerator.establishEvents();
                    deviceGenerator.handleInitialization();
                    base.RaiseDefinitionChangedEvent();
                    onEnd();
                    onConsole?.Invoke("ApplyConfigurationItems done");
                }
            }
            catch (Exception e)
            {
                onException("ApplyConfigurationItems", e);
            }
            // Reached both after the stages and after a caught exception.
            return handleApplyConfigurationItemsReturn();
        }

        private void updateDevice()
        {
            onConsole?.Invoke("Generac Generator updateDevice");
            // Serial number and password are trimmed but the user value is not; for example " SN1
            // " becomes "SN1".
            string serialNumber = (nd.getString("PROP_System_Serial_Number") ?? string.Empty).Trim();
            string user = nd.getString("PROP_UI_Manufacturer") ?? string.Empty;
            string pass = (nd.getString("PROP_UI_Model") ?? string.Empty).Trim();
            string key = serialNumber + "\n" + user + "\n" + pass;
            // Nothing restarts when the three values are unchanged and the current link reports
            // isLinked; a link that is no longer linked is restarted even with the same values.
            if (key == connectionKey && generac != null && generac.isLinked)
            {
                return;
            }
            connectionKey = key;
            // A missing serial number or user starts nothing, while the password may be empty.
            if (serialNumber.Length == 0 || user.Length == 0)
            {
                onConsole?.Invoke("updateDevice done, not enough values to start");
                return;
            }
            // The link is built on a thread-pool thread, so this returns before linking finishes.
            ThreadPool.QueueUserWorkItem((arg) =>
            {
                onConsole?.Invoke("updateDevice ThreadPool thread started");
                SOLNOTECGenerac g;
                lock (generacLock)
                {
                    // A worker that starts after Dispose builds no link.
                    if (disposed)
                    {
                        return;
                    }
                    generac?.Dispose();
                    // The new link may ask for another generator, so the choice is made again.
                    selectedID = string.Empty;
                    generac = new SOLNOTECGenerac();
                    g = generac;
                    generac.onConsole = isTesting ? (Action<string>)toConsole : null;
                    generac.onException = onException;
                    // Each generator reported is matched against the serial number asked for.
                    generac.onAdd = (d) => handleDevice(d, serialNumber);
                    generac.onUpdate = (d) => handleDevice(d, serialNumber);
                    generac.Link(user, pass);
                }
                // generac is read here outside the lock; update runs only while no later worker
                // has replaced the link this worker created.
                if (generac == g)
                {
                    update();
                }
            });
        }

        /// <summary>
        /// Called for every generator the account reports and for each refresh. requested is the
        /// name or serial number asked for; empty means take the first one reported.
        /// </summary>
        private void handleDevice(SOLNOTECBaseDevice reported, string requested)
        {
            onConsole?.Invoke(string.Format("{0} onDevice {1}", "Generac Generator", reported));
            // Reports of other device types are ignored.
            GeneracGenerator gg = reported as GeneracGenerator;
            if (gg == null)
            {
                return;
            }
            // The first match fixes selectedID until the link is restarted, and later calls ignore
            // every other generator.
            if (selectedID == string.Empty)
            {
                // With requested "SN1", a generator named "sn1" or with serial number "Sn1" is
                // taken; with requested empty, the first generator reported is taken.
                if (!(requested.Length == 0 || requested.Equals(gg.Name, StringComparison.OrdinalIgnoreCase) || requested.Equals(gg.SerialNumber, StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
                selectedID = gg.ID;
            }
            if (gg.ID != selectedID)
            {
                return;
            }
            // Fields are copied while holding the device object's lock, so code that locks the
            // same object reads one report, not a mix of two.
            SOLNOTECGeneratorDevice d = getDevice();
            lock (d)
            {
                d.ID = gg.ID;
                d.Model = gg.Model;
                d.SerialNumber = gg.SerialNumber;
                d.FirmwareVersion = gg.FirmwareVersion;
                d.isAvailable = gg.isAvailable;
                d.status = gg.status;
                d.statusText = gg.statusText;
                d.isUtilityLost = gg.isUtilityLost;
                d.faultCode = gg.faultCode;
                d.faultText = gg.faultText;
                d.maintenanceDue = gg.maintenanceDue;
                d.maintenanceText = gg.maintenanceText;
                d.hasBattery = gg.hasBattery;
                d.batteryVolts = gg.batteryVolts;
                d.hasRunHours = gg.hasRunHours;
                d.runHours = gg.runHours;
                d.hasHoursProtected = gg.hasHoursProtected;
                d.hoursProtected = gg.hoursProtected;
                d.hasExerciseTime = gg.hasExerciseTime;
                d.exerciseMinutes = gg.exerciseMinutes;
                d.hasSignal = gg.hasSignal;
                d.signalStrength = gg.signalStrength;
                d.lastSeen = gg.lastSeen;
            }
            // Called after the device lock is released.
            deviceGenerator.update();
        }

        public override void onInitialize()
        {
            onConsole?.Invoke("Generac Generator initialize");
            // The first UI refresh is left to deviceGenerator.
            deviceGenerator.updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke("Generac Generator update");
            // Later UI refreshes are left to deviceGenerator as well.
            deviceGenerator.updateUI();
        }
    }
}
