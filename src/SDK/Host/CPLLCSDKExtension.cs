/*
 * Base class for driver extensions that sets up shared state, debug logging and licensing while it
 * is constructed. The constructor stores the device, settings and module name, creates the debug
 * switch and routes onConsole through it, then calls establishLicense and establishDebugging. When
 * the debug switch changes, debuggingChange updates isTesting and console routing and ends in the
 * virtual debuggingChanged. When the license key changes, isLicensedChanged updates isLicensed and
 * calls onIsLicensed or onLicenseExpired. ApplyConfigurationItems passes the license property to
 * the key once a configuration step has no errors.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq.Expressions;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.Assets;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Base;
using SOLNOTEC.SDK.Property;

namespace SOLNOTEC.SDK.Host
{
    public class CPLLCSDKExtension : CPLLCSDKExtensionBase
    {
        /// <summary>
        /// Stays null for the license manager assembly, because establishLicense then creates no
        /// key.
        /// </summary>
        private LicenseKey licenseKeyInstance = null;
        private SOLNOTECDebugSwitch debugSwitch = null;

        protected CPLLCSDKExtension(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, string module)
            : base(args, resources, "build")
        {
            try
            {
                Entity = this;
                Base = this;
                Device = device;
                Settings = settings;
                _module = module;
                // The debug switch must exist before onConsole is set, because solnotecLog writes
                // through it.
                setDebugSwitch(new SOLNOTECDebugSwitch(Assembly.GetExecutingAssembly(), module, CPLLCIO.isTesting()));
                onConsole = solnotecLog;
                // isTesting takes the switch's state at startup; debuggingChange keeps it current
                // after that.
                isTesting = getDebugSwitch().isOn;
                Settings.isTesting = isTesting;
                if (!Settings.hasUi)
                {
                    removePropertiesUI();
                }
                onConsole?.Invoke(string.Format("construction isTesting {0}", isTesting));
                establishLicense();
                establishDebugging();
            }
            catch (Exception e)
            {
                onException("construction", e);
            }
        }

        internal LicenseKey getLicenseKey()
        {
            return licenseKeyInstance;
        }

        internal void setLicenseKey(LicenseKey a)
        {
            licenseKeyInstance = a;
        }

        internal SOLNOTECDebugSwitch getDebugSwitch()
        {
            return debugSwitch;
        }

        internal void setDebugSwitch(SOLNOTECDebugSwitch value)
        {
            debugSwitch = value;
        }

        internal SOLNOTECLogger getLogger()
        {
            // Requires the debug switch set in the constructor.
            return getDebugSwitch().Logger;
        }

        /// <summary>
        /// True only when the executing assembly is named SOLNOTEC.SDK.License; set once by
        /// establishLicense.
        /// </summary>
        private bool licenseManager = false;
        public bool isLicenseManager
        {
            get { return licenseManager; }
        }

        private void setLicenseManager(bool a)
        {
            licenseManager = a;
        }

        public override void Dispose()
        {
            onConsole?.Invoke("extension disposing");
            // Null-conditional calls cover a license key never created for the license manager and
            // members left unset by a failed constructor.
            getLicenseKey()?.Dispose();
            getDebugSwitch()?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Wires the switch's exception, console and change callbacks, then starts it; console
        /// output from the switch is routed only while testing.
        /// </summary>
        protected void establishDebugging()
        {
            onConsole?.Invoke("establishDebugging");
            getDebugSwitch().onException = onException;
            getDebugSwitch().onConsole = isTesting ? (Action<string>)toConsole : null;
            getDebugSwitch().onChanged = debuggingChange;
            getDebugSwitch().Start();
        }

        /// <summary>
        /// Updates isTesting, the settings copy, and the console routing of the switch and of nd,
        /// then lets a subclass react through debuggingChanged.
        /// </summary>
        private void debuggingChange(bool on)
        {
            isTesting = on;
            Settings.isTesting = on;
            getDebugSwitch().onConsole = on ? (Action<string>)toConsole : null;
            onConsole?.Invoke(string.Format("debuggingChange {0} {1}", on, nd != null));
            if (nd != null)
            {
                nd.onConsole = on ? (Action<string>)toConsole : null;
            }
            debuggingChanged(on);
        }

        /// <summary>
        /// Empty hook that subclasses override to reroute their own logging when debugging is
        /// switched.
        /// </summary>
        public virtual void debuggingChanged(bool on)
        {
        }

        protected void establishLicense()
        {
            string n = Assembly.GetExecutingAssembly().GetName().Name;
            // The license manager assembly counts as licensed without any key.
            setLicenseManager(n == "SOLNOTEC.SDK.License");
            onConsole?.Invoke(string.Format("{0} establishLicense isLicenseManager {1}", n, isLicenseManager));
            if (isLicenseManager)
            {
                isLicensed = true;
                return;
            }
            // The key is given the ID and bundle from the settings, and isLicensed takes its
            // current state; onLicensed is hooked last, so later changes go through
            // isLicensedChanged.
            setLicenseKey(new LicenseKey(Assembly.GetExecutingAssembly(), 7200));
            getLicenseKey().setID(Settings.licenseKey);
            getLicenseKey().setBundle(Settings.licenseBundle);
            isLicensed = getLicenseKey().isLicensed;
            getLicenseKey().onLicensed = isLicensedChanged;
        }

        public override void onEnd(bool reset = true)
        {
            onConsole?.Invoke(string.Format("onEnd reset {0} isLicensed {1}", reset, isLicensed));
            base.onEnd(reset);
            // After the base end handling, onLicenseExpired runs on every onEnd call while the
            // extension is unlicensed.
            if (!isLicensed)
            {
                onLicenseExpired();
            }
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(string.Format("ApplyConfigurationItems {0} {1}", action, stepId));
            // The actions step returns no errors before the base is consulted.
            if (stepId == "StepId_Actions")
            {
                return null;
            }
            base.ApplyConfigurationItems(action, stepId, values);
            // The key is applied only when the base recorded no errors and this is not the license
            // manager, whose key is null.
            if (eDict.Count == 0 && !isLicenseManager)
            {
                bool present = Attributes.ContainsKey("PROP_Send_License");
                // changed is true only for a present property whose value changed; the last key
                // entered stays in _licenseKey and is handed over on every pass.
                bool changed = present && Attributes["PROP_Send_License"].Changed;
                if (changed)
                {
                    _licenseKey = nd.getString("PROP_Send_License");
                }
                getLicenseKey().applyKey(present, changed, _licenseKey);
            }
            onConsole?.Invoke("ApplyConfigurationItems done");
            return handleApplyConfigurationItemsReturn();
        }

        internal void establishConfiguration(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke("establishConfiguration");
            // Fills in the definition items, then builds one configuration controller around func
            // and gives nd that same controller.
            CPLLCIO.fillIn(nd.Args.Definition.Items);
            ConfigurationController = new DelegateDataDrivenConfigurationController(nd.Args, func, null, null);
            nd.ConfigurationController = ConfigurationController;
        }

        /// <summary>
        /// Each helper below hands eDict, the collection ApplyConfigurationItems checks for errors,
        /// to the matching CPLLCIO call.
        /// </summary>
        protected void invalidIPAddress()
        {
            onConsole?.Invoke("invalidIPAddress");
            CPLLCIO.invalidIPAddress(eDict);
        }

        protected void invalidUsernamePassword()
        {
            onConsole?.Invoke("invalidUsernamePassword");
            CPLLCIO.invalidUsernamePassword(eDict);
        }

        protected void invalidToken()
        {
            onConsole?.Invoke("invalidToken");
            CPLLCIO.invalidToken(eDict);
        }

        protected void invalidURL()
        {
            onConsole?.Invoke("invalidURL");
            CPLLCIO.invalidURL(eDict);
        }

        private void solnotecLog(string msg)
        {
            getDebugSwitch().Log(msg);
        }

        private void isLicensedChanged()
        {
            onConsole?.Invoke(string.Format("isLicensedChanged {0} {1}", getLicenseKey().isLicensed, isLicensed));
            // Returns when nothing changed, so onIsLicensed, onLicenseExpired and
            // licenseStateChanged run only on a real transition.
            if (isLicensed == getLicenseKey().isLicensed)
            {
                return;
            }
            isLicensed = getLicenseKey().isLicensed;
            if (isLicensed)
            {
                onIsLicensed();
            }
            else
            {
                onLicenseExpired();
            }
            // licenseStateChanged receives the new state after the matching callback has run.
            licenseStateChanged(isLicensed);
        }
    }
}
