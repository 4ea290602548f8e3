using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A tri-state (open / close / stop) device with optional position and tilt.
    /// </summary>
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        /// <summary>
        /// Backing field for position; it starts at 0 and is only meaningful when m_hasPosition is
        /// true.
        /// </summary>
        private double m_position = 0.0;
        /// <summary>
        /// False by default, so a device reports no position until a subclass or caller sets it.
        /// </summary>
        private bool m_hasPosition = false;

        #region Constructors

        /// <summary>     /// Constructor
        /// </summary>
        public SOLNOTECTriStateDevice() : base()
        {
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// A plain store with no range check or clamping, so the value is kept exactly as assigned;
        /// positionScale describes how to read it.
        /// </summary>
        public double position         {
            get { return this.m_position; }
            set { this.m_position = value; }
        }

        /// <summary>
        /// Each device gets its own scale instance, so changing one device's scale never affects
        /// another.
        /// </summary>
        public SOLNOTECScale positionScale { get; set; } = new SOLNOTECScale();

        /// <summary>
        /// Callers should check this flag before trusting position, because position stays 0 on
        /// devices that never report one.
        /// </summary>
        public bool hasPosition         {
            get { return this.m_hasPosition; }
            set { this.m_hasPosition = value; }
        }

        /// <summary>
        /// Tilt, hasOpenTilt and hasCloseTilt are independent flags; a device may support tilt
        /// open/close commands without a tilt position, or the reverse.
        /// </summary>
        public bool hasTilt { get; set; } = false;

        /// <summary>
        /// Only meaningful when hasTilt is true; no range is enforced here.
        /// </summary>
        public double tilt          { get; set; } = 0.0;

        /// <summary>
        /// Advertises support for setTiltOpen; the base method itself does nothing, so a subclass
        /// must override it for the flag to have effect.
        /// </summary>
        public bool hasOpenTilt { get; set; } = false;

        /// <summary>
        /// Advertises support for setTiltClose; as with setTiltOpen, the base implementation is
        /// empty.
        /// </summary>
        public bool hasCloseTilt { get; set; } = false;


        #endregion Properties

        #region More Functions

        /// <summary>     /// Open action
        /// </summary>
        public virtual void setOpen()
        {
        }

        /// <summary>     /// Close action
        /// </summary>
        public virtual void setClose()
        {
        }

        /// <summary>     /// Stop action
        /// </summary>
        public virtual void setStop()
        {
        }

        /// <summary>     /// Position action
        /// </summary>
        /// <param name="value"></param>
        public virtual void setPosition(double value)  { }

        /// <summary>     /// Tilt open action
        /// </summary>
        public virtual void setTiltOpen()
        {
        }

        /// <summary>     /// Tilt close action
        /// </summary>
        public virtual void setTiltClose()
        {
        }

        /// <summary>
        /// Tilt position action
        /// </summary>
        /// <param name="value"></param>
        public virtual void setTiltPosition(double value)
        {
        }
        #endregion More Functions
    }

    /// <summary>
    /// General weather forecast alert information.
    /// </summary>
    public class SOLNOTECWeatherAlert
    {
        /// <summary>
        /// All string fields start empty rather than null, so ToString and consumers can format
        /// them without null checks.
        /// </summary>
        private string m_id             = string.Empty;
        private string m_eventName      = string.Empty;
        private string m_severity       = string.Empty;
        private string m_headline       = string.Empty;
        /// <summary>
        /// DateTime.MinValue marks a start time that was never set; callers should treat it as
        /// absent, not as a real date.
        /// </summary>
        private DateTime m_start        = DateTime.MinValue;
        /// <summary>
        /// Same MinValue sentinel as start: an unset end time reads as MinValue.
        /// </summary>
        private DateTime m_end          = DateTime.MinValue;

        #region Properties

        /// <summary>     /// The weather forecast alert identifier.
        /// </summary>
        public string id                {
            get { return this.m_id; }
            set { this.m_id = value; }
        }

        /// <summary>     /// The weather forecast alert name.
        /// Reports the event the alert was generated for and a short event description. Example "Winter Weather".
        /// </summary>
        public string eventName         {
            get { return this.m_eventName; }
            set { this.m_eventName = value; }
        }

        /// <summary>     /// The weather forecast alert headline.
        /// Reports a concise summary of the alert including event, severity and if applicable zone and time.
        /// </summary>
        public string headline          {
            get { return this.m_headline; }
            set { this.m_headline = value; }
        }

        /// <summary>     /// The weather forecast alert severity.
        /// Reports the severity of the weather event for the alert. Can be Minor, Moderate, Severe, or Extreme.
        /// </summary>
        public string severity          {
            get { return this.m_severity; }
            set { this.m_severity = value; }
        }

        /// <summary>     /// The weather forecast alert start time in local time.
        /// </summary>
        public DateTime start           {
            get { return this.m_start; }
            set { this.m_start = value; }
        }

        /// <summary>     /// The weather forecast alert end time in local time.
        /// </summary>
        public DateTime end             {
            get { return this.m_end; }
            set { this.m_end = value; }
        }
        #endregion Properties

        #region Functions

        /// <summary>     /// Format readable machine description
        /// </summary>
        public override string ToString()
        {
            // Only the event name, severity and the two times are formatted; id and headline are
            // left out of this description.
            return string.Format(ai.gi(-1530463362), eventName, severity, start, end);
        }
        #endregion Functions
    }

    /// <summary>     /// Weather sensor device information.
    /// This is the device information along with temperature and humidity, wind, rain, uv light, lightning, and solar light information.
    /// </summary>
    public class SOLNOTECWeatherDevice : SOLNOTECSensorDevice
    {
        /// <summary>
        /// Each reading group has its own has* flag; the reading fields keep their zero defaults
        /// when the flag is false, so zero alone does not mean a real zero reading.
        /// </summary>
        private bool m_hasWind                = false;
        private double m_windSpeed            = 0.0;
        private double m_windGust             = 0.0;
        private double m_windLull             = 0.0;
        /// <summary>
        /// A whole-number direction in degrees, stored as long; nothing here checks the documented
        /// 1 to 359 range.
        /// </summary>
        private long m_windDirection          = 0;
        private bool m_hasRain                = false;
        private bool m_isRaining              = false;
        private double m_rainRate             = 0.0;
        private double m_rainToday            = 0.0;
        private bool m_hasUV                  = false;
        private double m_uv                   = 0.0;
        private bool m_hasSolarRadiation      = false;
        /// <summary>
        /// Stored as a whole number, unlike uv, which is a double.
        /// </summary>
        private long m_solarRadiation         = 0;
        private bool m_hasLightning           = false;
        private long m_lightningDistance      = 0;
        private long m_lightningCount         = 0;
        /// <summary>
        /// MinValue until a strike time is set, so it never stands for a real strike by default.
        /// </summary>
        private DateTime m_lightningTime      = DateTime.MinValue;
        private bool m_hasBattery             = false;
        private double m_batteryVolts         = 0.0;
        private bool m_hasForecast            = false;
        private string m_conditions           = string.Empty;
        /// <summary>
        /// The lists start empty, never null, so forecast.Count in ToString works on a fresh
        /// instance.
        /// </summary>
        private List<SOLNOTECWeatherForecast> m_forecast = new List<SOLNOTECWeatherForecast>();
        private DateTime m_updated            = DateTime.MinValue;
        private bool m_hasAlerts              = false;
        /// <summary>
        /// Starts empty; hasAlerts is a separate flag and is not derived from the list's count.
        /// </summary>
        private List<SOLNOTECWeatherAlert> m_alerts = new List<SOLNOTECWeatherAlert>();
        private bool m_hasSensors             = false;
        /// <summary>
        /// Starts empty; hasSensors is set on its own and is not computed from this list.
        /// </summary>
        private List<SOLNOTECWeatherSensor> m_sensors = new List<SOLNOTECWeatherSensor>();
        private bool m_isStationPressure      = false;
        private bool m_hasElevation           = false;
        /// <summary>
        /// Only meaningful when hasElevation is true.
        /// </summary>
        private double m_elevation            = 0.0;


        #region Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public SOLNOTECWeatherDevice() : base() { }

        #endregion Constructors

        #region Properties

        /// <summary>     /// If the sensor has wind readings.
        /// </summary>
        public bool hasWind             {
            get { return this.m_hasWind; }
            set { this.m_hasWind = value; }
        }

        /// <summary>     /// The sensors average wind speed.
        /// </summary>
        public double windSpeed         {
            get { return this.m_windSpeed; }
            set { this.m_windSpeed = value; }
        }

        /// <summary>     /// The sensors wind gust speed.
        /// </summary>
        public double windGust          {
            get { return this.m_windGust; }
            set { this.m_windGust = value; }
        }

        /// <summary>     /// The sensors wind lull speed. The lowest wind gust.
        /// </summary>
        public double windLull          {
            get { return this.m_windLull; }
            set { this.m_windLull = value; }
        }

        /// <summary>     /// The sensors current wind direction from 1 to 359.
        /// </summary>
        public long windDirection       {
            get { return this.m_windDirection; }
            set { this.m_windDirection = value; }
        }

        /// <summary>     /// If the sensor has rain readings.
        /// </summary>
        public bool hasRain             {
            get { return this.m_hasRain; }
            set { this.m_hasRain = value; }
        }

        /// <summary>     /// If it is currently raining.
        /// </summary>
        public bool isRaining           {
            get { return this.m_isRaining; }
            set { this.m_isRaining = value; }
        }

        /// <summary>     /// The sensors millimeters of rain per hour for presumed future rate.
        /// </summary>
        public double rainRate          {
            get { return this.m_rainRate; }
            set { this.m_rainRate = value; }
        }

        /// <summary>     /// The sensors millimeters of rain for this day.
        /// </summary>
        public double rainToday         {
            get { return this.m_rainToday; }
            set { this.m_rainToday = value; }
        }

        /// <summary>     /// If the sensor has uv readings.
        /// </summary>
        public bool hasUV               {
            get { return this.m_hasUV; }
            set { this.m_hasUV = value; }
        }

        /// <summary>     /// The sensors current UV rating index.
        /// </summary>
        public double uv                {
            get { return this.m_uv; }
            set { this.m_uv = value; }
        }

        /// <summary>     /// If the sensor has solar readings.
        /// </summary>
        public bool hasSolarRadiation   {
            get { return this.m_hasSolarRadiation; }
            set { this.m_hasSolarRadiation = value; }
        }

        /// <summary>     /// The sensors current solar radiation value.
        /// </summary>
        public long solarRadiation      {
            get { return this.m_solarRadiation; }
            set { this.m_solarRadiation = value; }
        }

        /// <summary>     /// If the sensor has lightning readings.
        /// </summary>
        public bool hasLightning        {
            get { return this.m_hasLightning; }
            set { this.m_hasLightning = value; }
        }

        /// <summary>     /// The sensors last lightning strike distance in miles.
        /// </summary>
        public long lightningDistance   {
            get { return this.m_lightningDistance; }
            set { this.m_lightningDistance = value; }
        }

        /// <summary>     /// The sensors lightning strikes in the past count minutes.
        /// </summary>
        public long lightningCount      {
            get { return this.m_lightningCount; }
            set { this.m_lightningCount = value; }
        }

        /// <summary>     /// The sensors last lightning date and time in local land time.
        /// </summary>
        public DateTime lightningTime   {
            get { return this.m_lightningTime; }
            set { this.m_lightningTime = value; }
        }

        /// <summary>     /// If the sensor has battery readings.
        /// </summary>
        public bool hasBattery          {
            get { return this.m_hasBattery; }
            set { this.m_hasBattery = value; }
        }

        /// <summary>     /// The sensors remanding battery voltage.
        /// </summary>
        public double batteryVolts      {
            get { return this.m_batteryVolts; }
            set { this.m_batteryVolts = value; }
        }

        /// <summary>     /// If the sensor has been forecasted.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public bool hasForecast         {
            get { return this.m_hasForecast; }
            set { this.m_hasForecast = value; }
        }

        /// <summary>     /// The specific weather sensor location weather conditions.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public string conditions        {
            get { return this.m_conditions; }
            set { this.m_conditions = value; }
        }

        /// <summary>     /// List of forecasted future days weather conditions.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public List<SOLNOTECWeatherForecast> forecast {
            // The setter replaces the whole list reference, so a null assignment would make
            // ToString fail on forecast.Count.
            get { return this.m_forecast; }
            set { this.m_forecast = value; }
        }

        /// <summary>     /// The date of last weather upload.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public DateTime updated         {
            get { return this.m_updated; }
            set { this.m_updated = value; }
        }

        /// <summary>     /// If the sensor has alerts.
        /// </summary>
        public bool hasAlerts           {
            get { return this.m_hasAlerts; }
            set { this.m_hasAlerts = value; }
        }

        /// <summary>     /// List of specific weather sensor location alerts.
        /// </summary>
        public List<SOLNOTECWeatherAlert> alerts {
            // Replacing this list swaps the reference; holders of the old list keep seeing the old
            // alerts.
            get { return this.m_alerts; }
            set { this.m_alerts = value; }
        }

        /// <summary>     /// If the weather report has multiple sensors.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public bool hasSensors          {
            get { return this.m_hasSensors; }
            set { this.m_hasSensors = value; }
        }

        /// <summary>     /// List of weather sensors.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public List<SOLNOTECWeatherSensor> sensors {
            // Same reference-swap behaviour as alerts: the setter does not copy.
            get { return this.m_sensors; }
            set { this.m_sensors = value; }
        }

        /// <summary>     /// If is the station pressure.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public bool isStationPressure   {
            get { return this.m_isStationPressure; }
            set { this.m_isStationPressure = value; }
        }

        /// <summary>     /// If has this sensor elevation above sea level in meters.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public bool hasElevation        {
            get { return this.m_hasElevation; }
            set { this.m_hasElevation = value; }
        }

        /// <summary>     /// The elevation above sea level in meters.
        /// NOTE: only the specific weather location and not its sensors so here just FYI.
        /// </summary>
        public double elevation         {
            get { return this.m_elevation; }
            set { this.m_elevation = value; }
        }
        #endregion Properties

        #region Functions

        /// <summary>     /// Format readable machine description
        /// </summary>
        public override string ToString()
        {
            // Each optional reading prints a placeholder when its has* flag is false, so an
            // unsupported reading is shown differently from a zero reading. Temperature and
            // humidity come from the base sensor fields; the forecast only contributes its count.
            return ai.gi(-1530463588) + base.ID + ai.gi(-1530463594) + base.Name + ai.gi(-1530463614) + (base.hasTemperature ? string.Format(ai.gi(-1530463988), base.temperature) : ai.gi(-1530463980)) + ai.gi(-1530463554) + (base.hasHumidity ? string.Format(ai.gi(-1530463988), base.humidity) : ai.gi(-1530463980)) + ai.gi(-1530463574) + (this.hasWind ? string.Format(ai.gi(-1530463578), this.windSpeed, this.windGust, this.windDirection) : ai.gi(-1530463980)) + ai.gi(-1530463544) + (this.hasRain ? string.Format(ai.gi(-1530463548), this.isRaining, this.rainToday) : ai.gi(-1530463980)) + ai.gi(-1530463956) + string.Format(ai.gi(-1530463502), this.hasLightning ? string.Format(ai.gi(-1530463720), this.lightningCount, this.lightningDistance) : ai.gi(-1530463980), this.forecast.Count);
        }

        #endregion Functions
    }

    /// <summary>     /// General weather forecast information.
    /// </summary>
    public class SOLNOTECWeatherForecast
    {
        /// <summary>
        /// Date starts at MinValue, which marks a forecast day that was never filled in.
        /// </summary>
        private DateTime m_date            = DateTime.MinValue;
        private string m_conditions        = string.Empty;
        private string m_icon              = string.Empty;
        private double m_high              = 0.0;
        private double m_low               = 0.0;
        /// <summary>
        /// A whole-number percentage; no 0 to 100 range is enforced here.
        /// </summary>
        private long m_precipChance        = 0;

        #region Properties

        /// <summary>     /// The forecasted date.
        /// </summary>
        public DateTime date           {
            get { return this.m_date; }
            set { this.m_date = value; }
        }

        /// <summary>     /// The forecasted weather condition for the day.
        /// </summary>
        public string conditions       {
            get { return this.m_conditions; }
            set { this.m_conditions = value; }
        }

        /// <summary>     /// The forecasted weather condition icon for the day.
        /// </summary>
        public string icon             {
            get { return this.m_icon; }
            set { this.m_icon = value; }
        }

        /// <summary>     /// The forecasted high temperature for the day.
        /// </summary>
        public double high             {
            get { return this.m_high; }
            set { this.m_high = value; }
        }

        /// <summary>     /// The forecasted low temperature for the day.
        /// </summary>
        public double low              {
            get { return this.m_low; }
            set { this.m_low = value; }
        }

        /// <summary>     /// The forecasted percentage of precipitation chances for the day.
        /// </summary>
        public long precipChance       {
            get { return this.m_precipChance; }
            set { this.m_precipChance = value; }
        }
        #endregion Properties

        #region Functions

        /// <summary>     /// Format readable machine description
        /// </summary>
        public override string ToString()
        {
            // Includes every field except icon.
            return string.Format(ai.gi(-1530463722), this.date, this.conditions, this.high, this.low, this.precipChance);
        }
        #endregion Functions
    }

    /// <summary>     /// Weather sensor information inside a weather sensor device.
    /// </summary>
    public class SOLNOTECWeatherSensor
    {
        private string m_id             = string.Empty;
        private string m_name           = string.Empty;
        /// <summary>
        /// Left at the enum's default value until set.
        /// </summary>
        private SOLNOTECWeatherSensorKind m_kind;
        private bool m_isPresent        = false;
        private double m_temperature    = 0.0;
        /// <summary>
        /// Starts at -1 instead of 0, so a sensor that never received a humidity reading can be
        /// told apart from one reading 0.
        /// </summary>
        private long m_humidity         = -1;
        private double m_value          = 0.0;
        private bool m_isWet            = false;

        #region Properties

        /// <summary>     /// The sensor identifier.
        /// </summary>
        public string id               {
            get { return this.m_id; }
            set { this.m_id = value; }
        }

        /// <summary>     /// The sensor name.
        /// </summary>
        public string name             {
            get { return this.m_name; }
            set { this.m_name = value; }
        }

        /// <summary>     /// The sensor kind.
        /// </summary>
        public SOLNOTECWeatherSensorKind kind {
            get { return this.m_kind; }
            set { this.m_kind = value; }
        }

        /// <summary>     /// If the sensor is present and working.
        /// </summary>
        public bool isPresent          {
            get { return this.m_isPresent; }
            set { this.m_isPresent = value; }
        }

        /// <summary>     /// The sensors temperature reading.
        /// </summary>
        public double temperature      {
            get { return this.m_temperature; }
            set { this.m_temperature = value; }
        }

        /// <summary>     /// The sensors humidity reading.
        /// </summary>
        public long humidity           {
            get { return this.m_humidity; }
            set { this.m_humidity = value; }
        }

        /// <summary>     /// The sensors reading.
        /// </summary>
        public double value            {
            get { return this.m_value; }
            set { this.m_value = value; }
        }

        /// <summary>     /// The sensors wet reading.
        /// </summary>
        public bool isWet              {
            get { return this.m_isWet; }
            set { this.m_isWet = value; }
        }

        #endregion Properties

        #region Functions
        /// <summary>           /// Format readable machine description
        /// </summary>
        public override string ToString()
        {
            // An extra marker is printed only when the sensor is not present; a present sensor
            // adds an empty string in that slot.
            return string.Format(ai.gi(-1530463710), this.id, this.name, this.kind, this.isPresent ? string.Empty : ai.gi(-1530463673), this.temperature, this.humidity, this.value, this.isWet);
        }
        #endregion Functions
    }
}
