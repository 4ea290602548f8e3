// Stand-in for the Crestron control system and its driver SDK (the host that loads the driver).
// Only the members the driver and its example host call; the host keeps what it is given and
// renders nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        /// <summary>
        /// What the control system answers to VER; null when there is no control system.
        /// </summary>
        public static string controlSystemReply;

        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            if (command != "VER" || controlSystemReply == null)
                return false;
            reply = controlSystemReply;
            return true;
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>
        /// This machine's first non-loopback MAC address, as aa:bb:cc:dd:ee:ff.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .First(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0);
            return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs
    {
        public DriverDefinition Definition { get; } = new DriverDefinition();
    }
}

namespace Crestron.DeviceDrivers.SDK.Assets
{
    public class DriverImplementationResources
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public struct DriverEntityValue
    {
        public object Value { get; }

        public DriverEntityValue(object value)
        {
            Value = value;
        }

        public override string ToString()
        {
            return Value?.ToString() ?? string.Empty;
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    public class DriverDefinition
    {
        public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
    }

    public class ConfigurationItem
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// What the driver shows through the host: properties, actions and events. The host keeps
    /// them and tells its listener of each change.
    /// </summary>
    public abstract class DriverEntity
    {
        private readonly object hostLock = new object();
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public List<string> Actions { get; } = new List<string>();
        public List<string> Events { get; } = new List<string>();
        public Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController ConfigurationController { get; protected set; }

        /// <summary>
        /// The host's listener: a kind (property, action, event, raised, definition) and what.
        /// </summary>
        public event Action<string, string> Changed;

        public void PublishProperty(string id, object value)
        {
            lock (hostLock)
            {
                if (Properties.TryGetValue(id, out object old) && Equals(old, value))
                    return;
                Properties[id] = value;
            }
            Changed?.Invoke("property", id + "=" + value);
        }

        public void DeclareAction(string id)
        {
            declare(Actions, "action", id);
        }

        public void DeclareEvent(string id)
        {
            declare(Events, "event", id);
        }

        private void declare(List<string> list, string kind, string id)
        {
            lock (hostLock)
            {
                if (list.Contains(id))
                    return;
                list.Add(id);
            }
            Changed?.Invoke(kind, id);
        }

        public void RaiseEvent(string id)
        {
            Changed?.Invoke("raised", id);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            Changed?.Invoke("definition", string.Empty);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public class ConfigurationItemErrors
    {
        public Dictionary<string, string> Errors { get; } = new Dictionary<string, string>();
    }

    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Apply }

        /// <summary>
        /// The host applies the configuration fields the user entered; null means no errors.
        /// </summary>
        public abstract ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        public delegate ConfigurationItemErrors ApplyConfigurationItemValuesFunc(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);

        private readonly ApplyConfigurationItemValuesFunc apply;

        public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, ApplyConfigurationItemValuesFunc apply, Action validate, Action cancel)
        {
            this.apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfigurationItemValues(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return apply(action, stepId, values);
        }
    }
}
