/*
 * Shapes the state the drivers share: a base device with identity, reachability and two logging
 * callbacks, subclasses that add readings, the generator's status set and device, and a holder for
 * the callbacks and flags of a cloud link. Beyond ToString and isRunning the types only hold
 * values. GeneracGenerator.apply writes a generator's fields and CPLLCSDKDeviceGenerator reads
 * them, treating each has* flag as the gate for the reading beside it.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What every device reports: who it is and whether it can be reached.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        /// <summary>
        /// Null until something assigns them, as CPLLCSDKDeviceGenerator.Link does; callers invoke
        /// them with ?. so an unset callback is skipped.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string FirmwareVersion { get; set; } = string.Empty;
        public bool isAvailable { get; set; } = false;
        public bool hasSignal { get; set; } = false;
        public double signalStrength { get; set; } = 0.0;
        /// <summary>
        /// Stays DateTime.MinValue until something sets it.
        /// </summary>
        public DateTime lastSeen { get; set; } = DateTime.MinValue;

        public override string ToString()
        {
            // For ID "7", Name "Home" and SerialNumber "A1" this gives "7 Home serial A1"; empty
            // fields leave doubled spaces.
            return string.Format("{0} {1} serial {2}", ID, Name, SerialNumber);
        }
    }

    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
    }

    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }

    public class SOLNOTECScale
    {
    }

    public enum SOLNOTECWeatherSensorKind
    {
    }

    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public bool hasTemperature { get; set; } = false;
        public double temperature { get; set; } = 0.0;
        public bool hasHumidity { get; set; } = false;
        public double humidity { get; set; } = 0.0;
    }

    /// <summary>
    /// unknown is the first member, so it is also the enum's default value; the generator part
    /// builds an EVENT_Status_ event from each name, so renaming a member renames its event.
    /// </summary>
    public enum SOLNOTECGeneratorStatus { unknown, ready, running, exercising, warning, stopped, offline }

    /// <summary>
    /// A standby generator: its status, utility, fault and maintenance state and its readings,
    /// each reading behind its has* flag.
    /// </summary>
    public class SOLNOTECGeneratorDevice : SOLNOTECBaseDevice
    {
        public SOLNOTECGeneratorStatus status { get; set; } = SOLNOTECGeneratorStatus.unknown;
        public string statusText { get; set; } = string.Empty;
        public bool hasUtility { get; set; } = false;
        public bool isUtilityLost { get; set; } = false;
        public bool hasFault { get; set; } = false;
        public string faultCode { get; set; } = string.Empty;
        public string faultText { get; set; } = string.Empty;
        public bool hasMaintenance { get; set; } = false;
        public bool maintenanceDue { get; set; } = false;
        public string maintenanceText { get; set; } = string.Empty;
        public bool hasBattery { get; set; } = false;
        public double batteryVolts { get; set; } = 0.0;
        public bool hasRunHours { get; set; } = false;
        public double runHours { get; set; } = 0.0;
        public bool hasHoursProtected { get; set; } = false;
        public double hoursProtected { get; set; } = 0.0;
        public bool hasExerciseTime { get; set; } = false;
        public double exerciseMinutes { get; set; } = 0.0;

        /// <summary>
        /// Running, for a power cut or for its exercise.
        /// </summary>
        public bool isRunning
        {
            // exercising counts as running too, while ready, warning and the other statuses do
            // not.
            get { return status == SOLNOTECGeneratorStatus.running || status == SOLNOTECGeneratorStatus.exercising; }
        }

        public override string ToString()
        {
            // Appends the status name, e.g. "7 Home serial A1 running".
            return base.ToString() + " " + status;
        }
    }

    /// <summary>
    /// The callbacks and state of a cloud link that a driver listens to.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action<string> onError;
        public Action onInvalidLogin;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        /// <summary>
        /// Plain settable flags with no logic here; pollingSeconds is virtual so a subclass can act
        /// when it is set.
        /// </summary>
        public bool isLinked { get; set; } = false;
        public bool isOnline { get; set; } = false;
        public virtual int pollingSeconds { get; set; }

        /// <summary>
        /// Does nothing here; it is virtual so a link subclass can release its own resources.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
