/*
 * Gives a driver its host-facing base. CPLLCSDKExtensionBase holds the device, settings, licence
 * flag and a CPLLCSDKNode whose attribute dictionary backs each configuration item; the node
 * creates those attributes and their host definition entries. CPLLCIO holds static helpers for
 * labels and error texts. An apply clears eDict, copies each value onto its attribute with a
 * changed mark and turns eDict into the host's error result, and onEnd later clears the marks.
 * Publishing goes through update, which calls the overridable onUpdate only while isLicensed is
 * true.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Assets;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Property;

namespace SOLNOTEC.SDK.Base
{
    /// <summary>
    /// The driver's side of the host entity: its device, settings, configuration node, errors and
    /// licence state. Values the host applies land on the node's attributes.
    /// </summary>
    public class CPLLCSDKExtensionBase : DriverEntity, ICPLLCOwner, IDisposable
    {
        public const string cLicenseExpired = "PROP_License_Expired";

        public Action<string> onConsole;
        public DriverEntity Entity { get; set; }
        public CPLLCSDKExtensionBase Base { get; set; }
        public SOLNOTECBaseDevice Device { get; set; }
        public CPLLCSDKDeviceSettings Settings { get; set; }
        /// <summary>
        /// Created in the constructor, so Attributes below can forward to it without a null check.
        /// </summary>
        public CPLLCSDKNode nd { get; private set; }
        public bool isTesting { get; set; }
        public bool isLicensed { get; set; }
        public bool hasPropertiesUI { get; private set; } = true;

        /// <summary>
        /// The errors of the configuration being applied, by item.
        /// </summary>
        public Dictionary<string, string> eDict { get; } = new Dictionary<string, string>();
        /// <summary>
        /// The same dictionary object as nd.Attributes, so additions through the node show up here.
        /// </summary>
        public Dictionary<string, CPLLCSDKAttribute> Attributes { get { return nd.Attributes; } }

        protected string _module = string.Empty;
        protected string _licenseKey = string.Empty;

        public CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string build)
        {
            nd = new CPLLCSDKNode(args);
        }

        public virtual void Dispose()
        {
        }

        public void toConsole(string message)
        {
            // Each line is prefixed with _module, which stays empty unless a subclass sets it.
            CrestronConsole.PrintLine(_module + ": " + message);
        }

        /// <summary>
        /// The console gets only the message, while onConsole, when set, gets the whole exception
        /// text.
        /// </summary>
        public void onException(string context, Exception e)
        {
            CrestronConsole.PrintLine(_module + ": " + context + " " + e.Message);
            onConsole?.Invoke(context + " " + e);
        }

        protected void removePropertiesUI()
        {
            hasPropertiesUI = false;
        }

        /// <summary>
        /// Applies the values to the attributes, marking those whose value changed; a value for an
        /// item the driver does not have is an error.
        /// </summary>
        protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Errors from an earlier apply are dropped first, so the result reflects only this
            // call and whatever else is added to eDict before handleApplyConfigurationItemsReturn
            // runs.
            eDict.Clear();
            foreach (KeyValuePair<string, DriverEntityValue?> value in values)
            {
                if (!Attributes.TryGetValue(value.Key, out CPLLCSDKAttribute attribute))
                {
                    eDict[value.Key] = "unknown item";
                    continue;
                }
                // A null value becomes an empty string, and every value is stored in its string
                // form.
                string now = value.Value?.ToString() ?? string.Empty;
                // Compared as objects: a saved int 5 against an incoming "5" counts as changed,
                // and the attribute then holds the string.
                attribute.Changed = !Equals(attribute.Value, now);
                attribute.Value = now;
            }
            return handleApplyConfigurationItemsReturn();
        }

        protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
        {
            // Null rather than an empty object means no errors; the example host prints "none" for
            // it.
            if (eDict.Count == 0)
                return null;
            ConfigurationItemErrors errors = new ConfigurationItemErrors();
            foreach (KeyValuePair<string, string> e in eDict)
                errors.Errors[e.Key] = e.Value;
            return errors;
        }

        /// <summary>
        /// The end of a configuration; with reset the attributes count as unchanged again.
        /// </summary>
        public virtual void onEnd(bool reset = true)
        {
            // With reset false the Changed marks stay set for whatever reads them next.
            if (!reset)
                return;
            foreach (CPLLCSDKAttribute attribute in Attributes.Values)
                attribute.Changed = false;
        }

        /// <summary>
        /// Publishes the device's values, only while licensed.
        /// </summary>
        public void update()
        {
            // Nothing is published while unlicensed, whatever the device holds.
            if (isLicensed)
                onUpdate();
        }

        public virtual void onInitialize()
        {
        }

        public virtual void onUpdate()
        {
        }

        protected virtual void onLicenseExpired()
        {
            // Publishes only the flag; device values are left as they were last published.
            PublishProperty(cLicenseExpired, true);
        }

        protected virtual void onIsLicensed()
        {
            // Clears the expired flag first; update still checks isLicensed, so values go out only
            // if that is already true.
            PublishProperty(cLicenseExpired, false);
            update();
        }

        protected virtual void licenseStateChanged(bool licensed)
        {
        }
    }

    /// <summary>
    /// The configuration node: the attributes behind the host's configuration items, and the
    /// saved values.
    /// </summary>
    public class CPLLCSDKNode
    {
        public Action<string> onConsole;
        public DriverControllerCreationArgs Args { get; }
        public DataDrivenConfigurationController ConfigurationController { get; set; }
        public Dictionary<string, CPLLCSDKAttribute> Attributes { get; } = new Dictionary<string, CPLLCSDKAttribute>();

        public CPLLCSDKNode(DriverControllerCreationArgs args)
        {
            Args = args;
        }

        public void addString(string id, string label, string description, string value, bool required, bool secret)
        {
            onConsole?.Invoke("addString " + id);
            // An existing id is replaced, losing its value and Changed mark.
            Attributes[id] = new CPLLCSDKAttribute { Value = value, required = required };
            // The definition list is appended every time, so adding the same id twice lists the
            // item twice.
            Args.Definition.Items.Add(new ConfigurationItem { Id = id, Label = label, Description = description });
        }

        public void addSaved(string id, object value)
        {
            // Unlike addString, this adds no definition item, so the value is held without a host
            // configuration item.
            Attributes[id] = new CPLLCSDKAttribute { Value = value };
        }

        public void storeSaved(string id, object value, DataDrivenConfigurationController controller)
        {
            // The id must already exist, or the indexer throws KeyNotFoundException.
            Attributes[id].Value = value;
        }

        public T getSaved<T>(string id, T value)
        {
            // The fallback is returned when the id is missing or the stored value is not a T: a
            // saved int 30 read with T string gives the fallback.
            return Attributes.TryGetValue(id, out CPLLCSDKAttribute attribute) && attribute.Value is T saved ? saved : value;
        }

        public string getString(string id)
        {
            // Null both for an unknown id and for a stored null value.
            return Attributes.TryGetValue(id, out CPLLCSDKAttribute attribute) ? attribute.Value?.ToString() : null;
        }
    }

    public static class CPLLCIO
    {
        public static bool isTesting()
        {
            return SOLNOTECLicenseFiles.isDevelopment();
        }

        /// <summary>
        /// Gives each item without a label its id as label.
        /// </summary>
        public static void fillIn(List<ConfigurationItem> items)
        {
            foreach (ConfigurationItem item in items)
                item.Label = string.IsNullOrEmpty(item.Label) ? item.Id : item.Label;
        }

        public static void invalidIPAddress(Dictionary<string, string> errors)
        {
            // These helpers write under fixed keys rather than configuration item ids, overwriting
            // any message already under that key.
            errors["IPAddress"] = "Invalid IP address";
        }

        public static void invalidUsernamePassword(Dictionary<string, string> errors)
        {
            errors["Credentials"] = "Invalid user name or password";
        }

        public static void invalidToken(Dictionary<string, string> errors)
        {
            errors["Token"] = "Invalid token";
        }

        public static void invalidURL(Dictionary<string, string> errors)
        {
            errors["URL"] = "Invalid URL";
        }
    }
}
