/*
 * Decides whether debug logging for one driver module is on, and runs a logger to match. The state
 * starts from the atStart argument. Start then reads the driver version from the assembly manifest
 * and watches two flag files in the debug folder: one named after the assembly and one shared by
 * all modules. Whenever either flag changes, activate recomputes the state, starts or stops the
 * logger, prints the change to the console and raises onChanged. Start must be called after
 * construction for file changes to be seen, and Dispose releases both watchers and stops the
 * logger.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        /// <summary>
        /// Raised only from activate with the new state, and only when the state actually flips; it
        /// is not raised for the initial state set by the constructor.
        /// </summary>
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;

        private SOLNOTECLogger _licenseLogger = new SOLNOTECLogger();
        public SOLNOTECLogger Logger { get { return _licenseLogger; } private set { _licenseLogger = value; } }

        private bool _isOn = false;
        public bool isOn { get { return _isOn; } private set { _isOn = value; } }

        private Assembly _asm;
        private string _module;
        private bool _atStart;
        private string _driverVersion = "x.x.x.x";
        public string driverVersion { get { return _driverVersion; } private set { _driverVersion = value; } }
        private SOLNOTECFileFlag _catDebug;
        private SOLNOTECFileFlag _fileDebug;

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            _asm = assembly;
            _module = module;
            _atStart = atStart;

            // The state is set before Start and before any watcher exists, so when atStart is true
            // the logger runs from construction on.
            isOn = atStart;
            if (isOn)
                startLogger();
        }

        public void Dispose()
        {
            if (onConsole != null)
                onConsole("SOLNOTECDebugSwitch.Dispose");

            _catDebug?.Dispose();
            _fileDebug?.Dispose();

            if (Logger != null)
                Logger.Stop();
        }

        public void Start()
        {
            string n = _asm.GetName().Name;

            // An empty result means the manifest has no version line; the placeholder keeps the
            // console messages readable.
            driverVersion = SOLNOTECLicenseFiles.driverVersion( _asm );
            if (driverVersion == string.Empty)
                driverVersion = "x.x.x.x";

            if (onConsole != null)
                onConsole("SOLNOTECDebugSwitch.Start: Assembly=" + n );
            if (_atStart)
                CrestronConsole.PrintLine(_module + ": " + driverVersion + " logging " + debugSign());

            // The first flag is named after the assembly's simple name. The second uses the shared
            // ALL name, so one file can turn on logging for every module.
            _catDebug = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, n);
            _fileDebug = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            foreach (SOLNOTECFileFlag ff in new SOLNOTECFileFlag[] { _catDebug, _fileDebug })
            {
                ff.onException = onExceptionSOLNOTECFileFlag;
                ff.onChanged = onFileFlagChanged;
                ff.Start();
            }
        }

        private void activate()
        {
            if (onConsole != null)
                onConsole("SOLNOTECDebugSwitch.activate");

            // atStart pins the result to true, so a switch created on can never be turned off by
            // removing flag files. Otherwise logging is on if either flag is set, and a null flag
            // (before Start) counts as unset.
            bool r = _atStart || (_catDebug?.isSet ?? false) || (_fileDebug?.isSet ?? false);
            // Returning early stops repeated notifications from both watchers from restarting the
            // logger or printing the same state twice.
            if (r == isOn)
                return;

            CrestronConsole.PrintLine(_module + ": " + driverVersion + " became logging " + debugSign(r));
            isOn = r;
            if (r)
                startLogger();
            else
                Logger.Stop();
            if (onChanged != null)
                onChanged(r);
        }

        private void startLogger()
        {
            Logger.Start();
            // displayMessage is filled only when nothing else has set it, so a handler set by the
            // owner is kept across restarts.
            if (Logger.displayMessage == null)
                Logger.displayMessage = consoleLog;
        }

        private void onExceptionSOLNOTECFileFlag(string message, Exception ex)
        {
            if (onException != null)
                onException(message, ex);
        }

        private void onFileFlagChanged(bool now)
        {
            activate();
        }
        
        private string debugSign(bool what)
        {
            return what ? "ON" : "OFF";
        }

        private string debugSign()
        {
            return debugSign(isOn);
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void consoleLog(string message)
        {
            CrestronConsole.PrintLine(_module + ": " + message);
        }
    }
}
