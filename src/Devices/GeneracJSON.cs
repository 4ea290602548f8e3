/*
 * Plain data shapes that Newtonsoft.Json fills from JSON objects: an apparatus summary, a fuller
 * detail record, and a named property entry that both of them carry in a list. Each JsonProperty
 * attribute ties a C# property to a JSON key of the same spelling, so renaming the C# member does
 * not change the key that is read. Numbers and flags that a response may leave out are nullable,
 * so a missing key reads as null rather than as 0 or false.
 */
using Crestron.DeviceDrivers.EntityModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    public class GeneracJSONApparatus
    {
        /// <summary>
        /// A type value of 0; because type below is int?, a record with no type key holds null and
        /// cannot equal this constant.
        /// </summary>
        public const int cGenerator = 0;

        [JsonProperty("apparatusId")]
        public long apparatusId { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("serialNumber")]
        public string serialNumber { get; set; }

        [JsonProperty("type")]
        public int? type { get; set; }

        [JsonProperty("modelNumber")]
        public string modelNumber { get; set; }

        [JsonProperty("materialDescription")]
        public string materialDescription { get; set; }

        [JsonProperty("panelId")]
        public string panelId { get; set; }

        [JsonProperty("apparatusStatus")]
        public int? apparatusStatus { get; set; }

        [JsonProperty("isConnected")]
        public bool? isConnected { get; set; }

        /// <summary>
        /// Each entry keeps its value as a raw token, so properties of differing JSON types fit in
        /// one list.
        /// </summary>
        [JsonProperty("properties")]
        public List<GeneracJSONProperty> properties { get; set; }
    }
    public class GeneracJSONDetail
    {
        [JsonProperty("apparatusId")]
        public long apparatusId { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("serialNumber")]
        public string serialNumber { get; set; }

        [JsonProperty("panelId")]
        public string panelId { get; set; }

        [JsonProperty("apparatusStatus")]
        public int? apparatusStatus { get; set; }

        [JsonProperty("statusLabel")]
        public string statusLabel { get; set; }

        [JsonProperty("statusText")]
        public string statusText { get; set; }

        [JsonProperty("eCodeLabel")]
        public string eCodeLabel { get; set; } 

        [JsonProperty("alarmEcodeLabel")]
        public string alarmEcodeLabel { get; set; }

        [JsonProperty("currentAlarm")]
        public string currentAlarm { get; set; }

        [JsonProperty("isConnected")]
        public bool? isConnected { get; set; }

        [JsonProperty("isConnecting")]
        public bool? isConnecting { get; set; }

        [JsonProperty("showWarning")]
        public bool? showWarning { get; set; }

        [JsonProperty("hasMaintenanceAlert")]
        public bool? hasMaintenanceAlert { get; set; }

        [JsonProperty("lastSeen")]
        public string lastSeen { get; set; }

        [JsonProperty("deviceType")]
        public string deviceType { get; set; }

        [JsonProperty("serviceModeEnabled")]
        public bool? serviceModeEnabled { get; set; }

        [JsonProperty("properties")]
        public List<GeneracJSONProperty> properties { get; set; }

        /// <summary>
        /// Alarm, maintenance and warning entries stay as raw JSON tokens with no fixed shape, so
        /// reading them needs JToken access by key.
        /// </summary>
        [JsonProperty("alarms")]
        public List<JToken> alarms { get; set; }

        [JsonProperty("maintenance")]
        public List<JToken> maintenance { get; set; }

        [JsonProperty("warnings")]
        public List<JToken> warnings { get; set; }
    }
    public class GeneracJSONProperty
    {
        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("type")]
        public int? type { get; set; }

        /// <summary>
        /// A JToken can hold a string, number, boolean, object, array or null, so its type must be
        /// checked before converting it.
        /// </summary>
        [JsonProperty("value")]
        public JToken value { get; set; }
    }
}
