/*
 * Connects a generator device to the host entity. It adds configuration fields and declares
 * properties, actions and events; each updateUI then publishes the readings and raises events for
 * states newly entered. Both the values and the state set are read under a lock on the device
 * object. updateUIInitialize forgets the remembered state, so the pass it starts raises nothing,
 * and later passes raise only the differences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Host;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// The generator's part of the extension: its configuration fields, the properties it
    /// publishes from the device and the events it raises when the device's state changes.
    /// </summary>
    public class CPLLCSDKDeviceGenerator : IDisposable
    {
        public const string cLicenseField = "PROP_Send_License";

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// Adds the driver's own configuration fields.
        /// </summary>
        public Action addAttributes;

        /// <summary>
        /// Ten names: EVENT_Status_ joined to each of the seven statuses, e.g.
        /// EVENT_Status_running, then the three condition events; updateUI builds the same strings,
        /// so both must stay in step.
        /// </summary>
        private static readonly string[] events = Enum.GetNames(typeof(SOLNOTECGeneratorStatus)).Select(s => "EVENT_Status_" + s)
            .Concat(new[] { "EVENT_Utility_Lost", "EVENT_Fault", "EVENT_Maintenance_Due" }).ToArray();

        private readonly ICPLLCOwner Owner;
        private readonly SOLNOTECGeneratorDevice Device;
        /// <summary>
        /// Null means no state has been noted yet, so the next updateUI raises no events.
        /// </summary>
        private List<string> lastState;
        private bool initialized;
        private bool disposed;

        public CPLLCSDKDeviceGenerator(ICPLLCOwner owner, SOLNOTECGeneratorDevice device)
        {
            Owner = owner;
            Device = device;
        }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("[SDK] Generator establishAttributes");
            // The driver's own fields are added before the licence field, so they come first in
            // the host's item list.
            addAttributes?.Invoke();
            Owner.nd.addString(cLicenseField, "License Key", "License key for this controller", string.Empty, false, false);
            (Owner as CPLLCSDKExtension)?.establishConfiguration(func);
        }

        /// <summary>
        /// Declares the device's properties to the host, without values.
        /// </summary>
        public void establishProperties()
        {
            onConsole?.Invoke("[SDK] Generator establishProperties");
            if (Owner.hasPropertiesUI)
                foreach (string id in values().Keys)
                    Owner.Entity.PublishProperty(id, null);
        }

        /// <summary>
        /// Links the device's logging to this part's.
        /// </summary>
        public void Link()
        {
            Device.onConsole = onConsole;
            Device.onException = onException;
        }

        /// <summary>
        /// A required field left empty is an error.
        /// </summary>
        public void RetrieveAttributes()
        {
            // Adds to eDict, which ApplyConfigurationItems clears at its start, so these errors
            // reach the host only if this runs after that clearing and before the errors become
            // the result.
            foreach (var attribute in Owner.nd.Attributes.Where(a => a.Value.required && string.IsNullOrEmpty(a.Value.Value?.ToString())))
                Owner.eDict[attribute.Key] = "required";
        }

        public void establishActions()
        {
            if (Owner.Settings.hasActions)
                Owner.Entity.DeclareAction("StepId_Actions");
        }

        public void establishEvents()
        {
            if (Owner.Settings.hasEvents)
                foreach (string e in events)
                    Owner.Entity.DeclareEvent(e);
        }

        /// <summary>
        /// Runs the owner's initialization once, the first time the configuration ends licensed.
        /// </summary>
        public void handleInitialization()
        {
            // Returning while unlicensed leaves initialized false, so a later call after licensing
            // still runs it.
            if (initialized || !Owner.isLicensed)
                return;
            initialized = true;
            Owner.onInitialize();
        }

        public void update()
        {
            if (!disposed)
                Owner.update();
        }

        public void updateUIInitialize()
        {
            lastState = null;
            updateUI();
        }

        /// <summary>
        /// Publishes the device's values and raises the events of the states it newly entered;
        /// the first time only notes the state.
        /// </summary>
        public void updateUI()
        {
            if (Owner.hasPropertiesUI)
                foreach (KeyValuePair<string, object> value in values())
                    Owner.Entity.PublishProperty(value.Key, value.Value);
            List<string> state;
            lock (Device)
            {
                // Built under the device lock, as values() is, so the status and flags come from
                // one moment.
                state = new List<string> { "EVENT_Status_" + Device.status };
                if (Device.hasUtility && Device.isUtilityLost)
                    state.Add("EVENT_Utility_Lost");
                if (Device.hasFault && Device.faultCode.Length > 0)
                    state.Add("EVENT_Fault");
                if (Device.hasMaintenance && Device.maintenanceDue)
                    state.Add("EVENT_Maintenance_Due");
            }
            // Only states missing from the last set are raised: going from {Status_ready} to
            // {Status_running, Fault} raises both, staying there raises nothing, and a fault that
            // clears and returns raises EVENT_Fault again.
            if (Owner.Settings.hasEvents && lastState != null)
                foreach (string e in state.Except(lastState))
                    Owner.Entity.RaiseEvent(e);
            // Stored even while events are off, so turning them on later does not raise every
            // current state at once.
            lastState = state;
        }

        private Dictionary<string, object> values()
        {
            SOLNOTECGeneratorDevice d = Device;
            lock (d)
            {
                Dictionary<string, object> v = new Dictionary<string, object>
                {
                    ["PROP_Name"] = d.Name,
                    ["PROP_Model"] = d.Model,
                    ["PROP_Serial_Number"] = d.SerialNumber,
                    ["PROP_Firmware"] = d.FirmwareVersion,
                    ["PROP_Available"] = d.isAvailable,
                    ["PROP_Status"] = d.status.ToString(),
                    ["PROP_Status_Text"] = d.statusText,
                    ["PROP_Running"] = d.isRunning,
                    ["PROP_Last_Seen"] = d.lastSeen
                };
                // Optional readings go in only behind their has* flag, so a reading whose flag is
                // false is left out of this pass.
                if (d.hasUtility)
                    v["PROP_Utility_Lost"] = d.isUtilityLost;
                if (d.hasFault)
                {
                    v["PROP_Fault_Code"] = d.faultCode;
                    v["PROP_Fault_Text"] = d.faultText;
                }
                if (d.hasMaintenance)
                {
                    v["PROP_Maintenance_Due"] = d.maintenanceDue;
                    v["PROP_Maintenance_Text"] = d.maintenanceText;
                }
                if (d.hasBattery)
                    v["PROP_Battery_Volts"] = d.batteryVolts;
                if (d.hasRunHours)
                    v["PROP_Run_Hours"] = d.runHours;
                if (d.hasHoursProtected)
                    v["PROP_Hours_Protected"] = d.hoursProtected;
                if (d.hasExerciseTime)
                    v["PROP_Exercise_Minutes"] = d.exerciseMinutes;
                if (d.hasSignal)
                    v["PROP_Signal_Strength"] = d.signalStrength;
                return v;
            }
        }

        public void Dispose()
        {
            // Only sets the flag that update checks; the device and the entity are left alone.
            disposed = true;
        }
    }
}
