/*
 * Turns the Generac account data into generator state. Discover fetches the apparatus list,
 * fetches the detail for each generator entry and hands each pair to Add. GeneracGenerator.apply
 * copies a list entry and its detail into the device fields. It takes a describe fingerprint
 * before and after, so its result says whether any listed field changed.
 */
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.Devices
{
    public partial class SOLNOTECGenerac
    {
        /// <summary>
        /// Reads the account's apparatus list and, for each generator on it, its detail; false
        /// when the list cannot be had. A unit whose detail cannot be had is left as it was.
        /// </summary>
        private bool Discover()
        {
            // A null list ends discovery with false before any detail is fetched.
            List<GeneracJSONApparatus> list = getJSON<List<GeneracJSONApparatus>>("apparatus/list");
            if (list == null)
                return false;
            // Only entries whose type equals cGenerator are read, with one detail request for each
            // such entry, in list order.
            foreach (GeneracJSONApparatus apparatus in list.Where(a => a.type == GeneracJSONApparatus.cGenerator))
            {
                GeneracJSONDetail detail = getJSON<GeneracJSONDetail>("apparatus/" + apparatus.apparatusId);
                if (detail != null)
                    Add(apparatus, detail);
            }
            // True once the list was read, even when it was empty or every detail came back null.
            return true;
        }
    }

    public partial class GeneracGenerator
    {
        /// <summary>
        /// Fills the generator from its list entry and its detail; true when anything changed.
        /// </summary>
        public bool apply(GeneracJSONApparatus apparatus, GeneracJSONDetail detail)
        {
            this.onConsole?.Invoke("GeneracGenerator.apply " + apparatus.apparatusId);
            // The snapshot is taken before any write, so the final comparison sees every change
            // this call makes.
            string before = describe();
            // The detail wins over the list entry, then false: with a null detail and a list value
            // of true this gives true, and a detail value of false gives false whatever the list
            // says.
            bool online = detail.isConnected ?? apparatus.isConnected ?? false;
            setApparatusId(apparatus.apparatusId);
            // Same precedence as online, with 0 when both are null; status below is derived from
            // this value together with online.
            setApparatusStatus(detail.apparatusStatus ?? apparatus.apparatusStatus ?? 0);
            setDeviceType(detail.deviceType ?? string.Empty);
            ID = apparatus.apparatusId.ToString();
            Name = detail.name ?? apparatus.name ?? string.Empty;
            SerialNumber = detail.serialNumber ?? apparatus.serialNumber ?? string.Empty;
            Model = apparatus.modelNumber ?? string.Empty;
            isAvailable = online;
            status = basicParseStatus(apparatusStatus, online);
            statusText = detail.statusText ?? detail.statusLabel ?? string.Empty;
            faultCode = detail.alarmEcodeLabel ?? detail.eCodeLabel ?? string.Empty;
            // currentAlarm if present, else the first entry of alarms passed through parseString;
            // with no alarms list that is parseString(null).
            faultText = detail.currentAlarm ?? parseString(detail.alarms?.FirstOrDefault());
            maintenanceDue = detail.hasMaintenanceAlert ?? false;
            maintenanceText = parseString(detail.maintenance?.FirstOrDefault());
            lastSeen = parseGeneracDate(detail.lastSeen);
            IEnumerable<GeneracJSONProperty> none = Enumerable.Empty<GeneracJSONProperty>();
            // List properties come first and detail properties after, so when both carry the same
            // type the detail's value is applied last and stays.
            foreach (GeneracJSONProperty property in (apparatus.properties ?? none).Concat(detail.properties ?? none))
            {
                double? value = parseDouble(property.value);
                switch (property.type)
                {
                    case cBattery:
                        // A value that does not parse gives null, so the flag goes false and the
                        // reading 0.0 rather than keeping the old reading.
                        hasBattery = value.HasValue;
                        batteryVolts = value ?? 0.0;
                        break;
                    case cRunHours:
                        hasRunHours = value.HasValue;
                        runHours = value ?? 0.0;
                        break;
                    case cHoursProtected:
                        hasHoursProtected = value.HasValue;
                        hoursProtected = value ?? 0.0;
                        break;
                    case cExercise:
                        hasExerciseTime = value.HasValue;
                        exerciseMinutes = value ?? 0.0;
                        break;
                    case cDevice:
                        // The cDevice property feeds two fields: the firmware from its raw value
                        // and the signal from its numeric form, so a non-numeric value still sets
                        // the firmware but clears hasSignal.
                        FirmwareVersion = parseValue(property.value);
                        hasSignal = value.HasValue;
                        signalStrength = value ?? 0.0;
                        break;
                }
            }
            // Only fields in describe count: apparatus id, apparatus status and device type are
            // set above, but a change limited to them that alters no listed field returns false.
            return describe() != before;
        }

        private string describe()
        {
            // Values are joined with "|" in their default text form, so two states count as equal
            // exactly when these strings match.
            return string.Join("|", ID, Name, SerialNumber, Model, isAvailable, status, statusText, faultCode, faultText, maintenanceDue, maintenanceText, lastSeen,
                hasBattery, batteryVolts, hasRunHours, runHours, hasHoursProtected, hoursProtected, hasExerciseTime, exerciseMinutes, FirmwareVersion, hasSignal, signalStrength);
        }
    }
}
