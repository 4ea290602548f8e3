using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Generac Mobile Link cloud driver: links the account, discovers the generators and polls their status.
    /// Apparatus status: 1 ready, 2 running, 3 exercising, 4 warning, 5 stopped, 6 and 9 offline.
    /// </summary>
    public partial class SOLNOTECGenerac : SOLNOTEC.BaseClass.SOLNOTECBaseActions
    {
        public const string cApiUrl    = "https://app.mobilelinkgen.com/api/v5/";    // OEM API host
        public const string cAuthUrl   = "https://auth.ecobee.com/";    // Auth0 domain
        public const string cClientId  = "YOUR_CLIENT_ID";    // OEM public client id
        public const string cRedirect  = "com.generac.mobilelink.auth0://auth.ecobee.com/ios/com.generac.mobilelink/callback";    // OEM loginRedirect
        public const string cAudience  = "https://prod.ecobee.com/api/v1";    // Auth0 audience
        public const string cScope     = "openid email offline_access invoke:api";    // Requested scopes
        public const string cPageAgent = "Mozilla/5.0 (iPhone; CPU iPhone OS 26_4 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Mobile/15E148"; // Mobile Safari UA
        public const string cAppAgent  = "mobilelink/86535 CFNetwork/3860.500.112 Darwin/25.4.0"; // mobilelink iOS CFNetwork UA
        /// <summary>
        /// Floor for every poll interval, in seconds; PollInterval never returns less than this.
        /// </summary>
        public const int cMinimum      = 60;
    
        private SOLNOTEC.Support.SOLNOTECHttp http;
        
        /// <summary>
        /// Replaced with a new instance on every Link call.
        /// </summary>
        private SOLNOTEC.Support.SOLNOTECAuth0 auth0;         // Lazy-initialised on Link once creds are known
        private SOLNOTEC.Support.SOLNOTECPolling poller;      // Drives periodic Poll() ticks
        /// <summary>
        /// Holds the interval the poller was last started with, so Poll can restart it only when
        /// the computed value differs.
        /// </summary>
        private int pollInterval;                       // Current interval after runningSeconds clamping — used to detect when it needs to change
        
        /// <summary>
        /// Serialises all authenticated requests so two callers never interleave setting the bearer
        /// header and sending a request on the shared http client.
        /// </summary>
        private readonly object mutex = new object();

        /// <summary>     /// Optional callback for the cached access token.
        /// </summary>
        public Action<string> onToken;

        #region Constructors

        /// <summary>     /// Constructor
        /// </summary>
        public SOLNOTECGenerac() : base()
        {
        }

        #endregion Constructors

        #region Properties

        /// <summary>     /// Seconds between background polls of the generator list.
        /// </summary>
        private int m_pollingSeconds    = 15 * cMinimum;

        /// <summary>
        /// Read once by Start; a change takes effect on the next Link or on the next interval
        /// recompute in Poll. A value of zero or less makes Start skip polling.
        /// </summary>
        public override int pollingSeconds {
            get
            {
                return m_pollingSeconds;
            }
            set
            {
                m_pollingSeconds  = value;
            }
        }
        
        /// <summary>     /// While any unit is running or has lost utility power, polling drops to this interval. Zero disables.
        /// </summary>
        private int m_runningSeconds = 2 * cMinimum;
        
        /// <summary>
        /// Zero or less disables the faster interval. A value above pollingSeconds has no effect,
        /// because PollInterval takes the smaller of the two.
        /// </summary>
        public int runningSeconds {
            get
            {
                return m_runningSeconds;
            }
            set
            {
                m_runningSeconds = value;
            }
        }

        /// <summary>     /// Bearer token from the Auth0 login; empty until Link succeeds.
        /// </summary>
        public string token {
            get
            {
                // Empty before the first Link, and whenever the Auth0 service has no token.
                return this.auth0?.token ?? string.Empty;
            }
        }

        /// <summary>     /// Discovered / managed generators keyed by apparatus id. Locked for shallow snapshot reads by UI listeners.
        /// </summary>
        private Dictionary<string, GeneracGenerator> m_Devices = new Dictionary<string, GeneracGenerator>();

        public Dictionary<string, GeneracGenerator> Devices {
            get
            {
                // Returns the live dictionary, not a copy; callers that iterate it must lock on
                // it, as the code here does.
                return this.m_Devices;
            }
        }

        /// <summary>
        /// Replacing the dictionary changes the object others lock on; code that still holds the
        /// old reference would lock and read the stale one.
        /// </summary>
        private void setDevices(Dictionary<string, GeneracGenerator> value)
        {
            this.m_Devices = value;
        }
        #endregion Properties

        #region More Functions

        /// <summary>      setConsole
        /// Push the console delegate onto every long-lived child (auth, http, polling, per-device).
        /// </summary>
        public void setConsole(Action<string> console)
        {
            // Children created later (by Link, Start or Add) copy onConsole when they are built,
            // so only the ones that already exist need updating here.
            this.onConsole = console;
            this.onConsole?.Invoke(ai.gi(-1530463627));
            if (this.http != null)   { this.http.onConsole   = console; }
            if (this.auth0 != null)  { this.auth0.onConsole  = console; }
            if (this.poller != null) { this.poller.onConsole = console; }
            // Locked because Add can insert into the dictionary from the polling thread while this
            // loop runs.
            lock (this.Devices)
            {
                foreach (GeneracGenerator item in this.Devices.Values)
                {
                    item.onConsole = console;
                }
            }
        }

        /// <summary>      Link
        /// Authorize with Auth0 using the account credentials or a saved Auth0 response, then discover the generators and start polling.
        /// </summary>
        /// <param name="username">     /// Account email</param>
        /// <param name="password">     /// Account password</param>
        /// <param name="saved">     /// Optional saved response from Auth0</param>
        /// <returns>     /// True when linked; device discovery and polling are armed on success</returns>
        public bool Link(string username, string password, string saved = "")
        {
            this.onConsole?.Invoke(string.Format(ai.gi(-1530462818),username,pollingSeconds));
            try
            {
                this.onBegin?.Invoke();
                
                // Stops any earlier poller before re-authenticating, so no poll tick runs against
                // the services being replaced below.
                Stop();

                // Cleared first so that a failure anywhere below leaves the driver reported as
                // unlinked.
                this.isLinked = false;
                
                // Auth0 service setup; the previous one is released first
                this.auth0?.Dispose();
                this.auth0                     = new SOLNOTEC.Support.SOLNOTECAuth0(ai.gi(-1530462791), ai.gi(-1530462760), ai.gi(-1530462721), ai.gi(-1530462888), ai.gi(-1530462851));
                // The Auth0 settings must be assigned before Link is called, which uses them.
                this.auth0.useDPoP              = true;
                this.auth0.pageAgent            = ai.gi(-1530463094);
                this.auth0.tokenAgent           = ai.gi(-1530463202);
                // Timeout in seconds for the Auth0 requests; the http client below is given the
                // same value.
                this.auth0.timeout              = 20;
                this.auth0.authorizeExtra[ai.gi(-1530463142)]        = ai.gi(-1530463145);
                this.auth0.onConsole            = this.onConsole;
                this.auth0.onException          = this.onException;
                this.auth0.onError              = Error;
                this.auth0.onInvalidLogin       = InvalidLogin;
                this.auth0.onToken              = Token;
                // A failure here reaches the callbacks or throws into the catch below; the code
                // continues either way, and Discover then fails if no token was obtained.
                this.auth0.Link(username, password, saved);

                // Disposes the previous client before building a new one, so repeated Link calls
                // do not leak connections.
                this.http?.Dispose();
                this.http                       = new SOLNOTEC.Support.SOLNOTECHttp(false, true);
                this.http.onConsole             = this.onConsole;
                this.http.onException           = this.onException;
                this.http.Link(ai.gi(-1530463165),20,ai.gi(-1530462305));
                this.http.AddDefaultHeader(ai.gi(-1530462330),ai.gi(-1530463202));
                this.http.AddAcceptHeader(ai.gi(-1530462305));

                // Discover the generators before polling starts
                if  (!Discover()) { return false; } 

                // Start background polling
                Start();
                // Set only after Discover succeeds and polling has started, so a false return from
                // Link always leaves isLinked false.
                this.isLinked = true; 

                // Once linked we stop showing progress from driver dialog
                this.onEnd?.Invoke();

                return true;
            }
            catch (Exception e)
            {
                // Any exception is reported and Link returns false; onEnd is not raised on this
                // path.
                onException?.Invoke(ai.gi(-1530462281), e);
            }
            return false;
        }

        /// <summary>     /// Stop polling and release the http and Auth0 services.
        /// </summary>
        public override void Dispose()
        {
            this.onConsole?.Invoke(ai.gi(-1530462246));
            // Stops polling before disposing http and auth0, so a tick cannot fire against
            // released services.
            Stop();
            this.http?.Dispose();
            this.http = null;
            // The auth0 field is not set to null, so getJSON and Raw still pass their null check,
            // while http being null makes them return early.
            this.auth0?.Dispose();
            this.isLinked = false;
        }

        private T getJSON<T>(string request) where T : class
        {
            this.onConsole?.Invoke(ai.gi(-1530462272) + request);
            lock (this.mutex)
            {
                // Returns the default (null) before either service exists or after Dispose.
                if (http == null || auth0 == null) { return default(T); }

                // Two attempts: a second round only runs after the cached token has been invalidated on a 401/403.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Fetched inside the loop so the second attempt uses a token obtained after
                    // invalidate().
                    string value = this.auth0.access();
                    // access() returns "" when no token is available
                    if (value.Length == 0) 
                    { 
                        // With no token, the driver is marked offline and the request is not sent
                        // at all.
                        this.isOnline = false;
                        return default(T); 
                    }
                    http.AddBearerAuthentication(value);
                    T response = http.getJSON<T>(request, 1);
                    HttpStatusCode? status = http.Response?.StatusCode;
                    // Only a 200 counts as online; every other status, including a missing
                    // response, sets isOnline to false.
                    this.isOnline = (status == HttpStatusCode.OK);
                    if (this.isOnline) { return response; }
                    // 401 / 403: invalidate the cached token and retry once with a fresh one.
                    if ((status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden) && attempt == 0)
                    {
                        this.onConsole?.Invoke(string.Format(ai.gi(-1530462221),request,(int)status.Value));
                        this.auth0.invalidate();
                        continue;
                    }
                    // 429 = rate limited; log it without raising an error.
                    if (status.HasValue && status.Value == HttpStatusCode.TooManyRequests)
                    {
                        onConsole?.Invoke(ai.gi(-1530462458) + request + ai.gi(-1530462411));
                        return default(T);
                    }
                    // A missing response (no status) is reported with a placeholder instead of a
                    // number.
                    this.onError?.Invoke(ai.gi(-1530462379) + request + ai.gi(-1530462344) + (status.HasValue ? ((int)status.Value).ToString() : ai.gi(-1530462360)) + ai.gi(-1530462568));
                    return default(T);
                }
            }
            // Reached only if the loop finishes without returning, which the branches above do not
            // allow; kept for the compiler.
            return default(T);
        }

        public string Raw(string url)
        {
            this.onConsole?.Invoke(ai.gi(-1530462576) + url);
            lock (this.mutex)
            {
                if (http == null || auth0 == null) { return string.Empty; }
                // No retry or token invalidation here, unlike getJSON; an auth failure just yields
                // whatever body the client returns, or empty.
                string value = this.auth0.access();
                // access() returns "" when no token is available
                if (value.Length == 0) { return string.Empty; }
                http.AddBearerAuthentication(value);
                // Never returns null: a null body becomes an empty string.
                return http.getString(url, 1) ?? string.Empty;
            }
        }

        private void Add(GeneracJSONApparatus apparatus, GeneracJSONDetail detail)
        {
            this.onConsole?.Invoke(string.Format(ai.gi(-1530462671),apparatus.apparatusId,apparatus.name));
            GeneracGenerator item;
            // Devices are keyed by the apparatus id as a decimal string, so the same unit always
            // maps to the same entry across polls.
            string key = apparatus.apparatusId.ToString();
            bool isNew;
            // Only the lookup and insert are locked; apply runs outside the lock so parsing does
            // not block readers of Devices.
            lock (this.Devices)
            {
                isNew = !this.Devices.TryGetValue(key,out item);
                if (isNew)
                {
                    item = new GeneracGenerator();
                    item.onConsole   = this.onConsole;
                    item.onException = this.onException;
                    this.Devices[key] = item;
                }
            }
            // apply runs for new units too, but a new unit raises onAdd instead of onUpdate,
            // whatever apply returns.
            bool changed = item.apply(apparatus,detail);
            if (isNew)
            {
                this.onConsole?.Invoke(string.Format(ai.gi(-1530462627),item));
                this.onAdd?.Invoke(item);
            }
            else if (changed)
            {
                // An existing unit is only reported when apply says something changed, so
                // unchanged polls raise no events.
                this.onUpdate?.Invoke(item);
            }
        }

        /// <summary>        Compute the poll interval to use right now.
        ///           While any generator is running or has lost utility power we use runningSeconds (when enabled), otherwise pollingSeconds.
        /// </summary>
        /// <returns>         /// desired interval in seconds (never less than 60)</returns>
        private int PollInterval()
        {
            bool active = false;
            lock (this.Devices)
            {
                foreach (GeneracGenerator item in this.Devices.Values)
                {
                    // One running or utility-lost unit is enough to switch the whole driver to the
                    // faster interval.
                    active |= item.isRunning || item.isUtilityLost;
                }
            }
            // Example: pollingSeconds 900 and runningSeconds 120 while active gives 120;
            // runningSeconds 30 gives 60 (the floor); runningSeconds 0 gives 900; pollingSeconds
            // 45 while idle gives 60.
            return Math.Max(cMinimum, active && this.runningSeconds > 0 ? Math.Min(this.runningSeconds, this.pollingSeconds) : this.pollingSeconds);
        }

        private void Start()
        {
            this.onConsole?.Invoke(string.Format(ai.gi(-1530462595),pollingSeconds));
            // A non-positive pollingSeconds disables background polling; Link still succeeds.
            if (pollingSeconds <= 0) { return; }
            // Computed after Discover in Link, so a unit that is already running starts the poller
            // on the faster interval.
            this.pollInterval = this.PollInterval();
            this.poller = new SOLNOTEC.Support.SOLNOTECPolling();
            this.poller.onConsole   = this.onConsole;
            this.poller.onException = this.onException;
            this.poller.onTimedout  = Poll;
            this.poller.Start(this.pollInterval); 
        }

        private void Stop()
        {
            this.onConsole?.Invoke(ai.gi(-1530465892));
            this.poller?.Dispose();
            this.poller = null;
        }

        public void Poll()
        {
            this.onConsole?.Invoke(ai.gi(-1530465914));
            
            // Discovery runs on every tick, so units added to the account later are picked up
            // without relinking.
            SOLNOTEC.Support.SOLNOTECPolling current = this.poller;
            bool success = Discover();
            // Stop, Dispose or a new Link may have cleared or replaced the poller while Discover
            // was running; in that case the result is dropped.
            if (current == null || current != this.poller) { return; }
            if (success) 
            { 
                current.Succeeded(); 
            }
            else 
            { 
                current.Failed(); 
            }
            
            // Recompute the interval and restart the poller if it changed.
            int next = this.PollInterval();
            // The interval only changes after a successful round; a failed round keeps the current
            // timer so the poller's own failure handling is not reset.
            if (success && next != this.pollInterval)
            {
                this.onConsole?.Invoke(string.Format(ai.gi(-1530465879),next));
                this.pollInterval = next;
                current.Start(next);
            }
        }

        /// <summary>     /// Forward an error to UI listeners.
        /// </summary>
        private void Error(string message)
        { 
            this.onError?.Invoke(ai.gi(-1530465855) + message);
        }

        /// <summary>     /// Auth0 rejected the credentials; notify the UI so it can drop into manual login mode. Distinct from Error().
        /// </summary>
        private void InvalidLogin()
        {
            this.onInvalidLogin?.Invoke();
        }

        /// <summary>     /// New bearer token; propagate to UI listeners.
        /// </summary>
        private void Token(string value)
        {
            this.onToken?.Invoke(value);
        }
        #endregion More Functions
    }

    /// <summary>     /// A generator reported by the Generac cloud.
    /// </summary>
    public partial class GeneracGenerator : SOLNOTEC.BaseClass.SOLNOTECGeneratorDevice
    {
        public const int cBattery           = 70;
        public const int cRunHours          = 71;
        public const int cHoursProtected    = 32;
        public const int cExercise          = 95;
        public const int cDevice            = 3;

        private long m_apparatusId          = 0;
        private int m_apparatusStatus       = 0;
        private string m_deviceType         = string.Empty;

        #region Constructors

        /// <summary>     /// Constructor
        /// </summary>
        public GeneracGenerator() : base()
        {
            Manufacturer = ai.gi(-1530465811);
            hasUtility = true;
            hasFault = true;
            hasMaintenance = true;
        }

        #endregion Constructors

        #region Properties

        /// <summary>     /// Generac apparatus identifier
        /// </summary>
        public long apparatusId {
            get
            {
                return this.m_apparatusId;
            }
        }

        private void setApparatusId(long value)
        {
            this.m_apparatusId = value;
        }

        /// <summary>     /// Raw numeric apparatus status
        /// </summary>
        public int apparatusStatus {
            get
            {
                return this.m_apparatusStatus;
            }
        }

        private void setApparatusStatus(int value)
        {
            this.m_apparatusStatus = value;
        }

        /// <summary>     /// Device type label
        /// </summary>
        public string deviceType {
            get
            {
                return this.m_deviceType;
            }
        }

        private void setDeviceType(string value)
        {
            this.m_deviceType = value;
        }
        #endregion Properties

        #region Internal Functions
        private static SOLNOTECGeneratorStatus basicParseStatus(int code, bool online)
        {
            // An offline unit always maps to offline, whatever its status code says.
            if (!online)
            {
                return SOLNOTECGeneratorStatus.offline;
            }
            switch (code)
            {
                case 1:  return SOLNOTECGeneratorStatus.ready;
                case 2:  return SOLNOTECGeneratorStatus.running;
                case 3:  return SOLNOTECGeneratorStatus.exercising;
                case 4:  return SOLNOTECGeneratorStatus.warning;
                case 5:  return SOLNOTECGeneratorStatus.stopped;
                // Codes 6 and 9 both mean offline; any code not listed, including 0, maps to
                // unknown.
                case 6:
                case 9:  return SOLNOTECGeneratorStatus.offline;
                default: return SOLNOTECGeneratorStatus.unknown;
            }
        }

        /// <summary>         parseDouble
        ///         JSON numbers may arrive as numbers, strings or wrapped in an object; this helper normalises them into a nullable double.</summary>
        private static double? parseDouble(JToken token)
        {
            if (token == null) { return null; }
            // Plain JSON numbers are returned directly, without going through the string path.
            if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer) { return (double)token; }
            // An object is unwrapped through a single named field and parsed recursively; a
            // missing field gives null.
            if (token.Type == JTokenType.Object) { return parseDouble(token[ai.gi(-1530466021)]); }
            // String: strip anything that isn't a numeric char before TryParse.
            double value;
            string raw = (string)token ?? string.Empty;
            // Keeps only digits, dots and minus signs. Example: "12.5 V" becomes "12.5" and
            // "1,234" becomes "1234", but "5-3" stays "5-3" and fails to parse.
            string filtered = new string(raw.Where(c => Char.IsDigit(c) || c == '.' || c == '-').ToArray());
            // Invariant culture makes the dot the decimal separator whatever the controller's
            // locale; text with nothing numeric in it returns null.
            if (!Double.TryParse(filtered,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value))
            {
                return null;
            }
            return value;
        }

        /// <summary>         parseString
        ///         Accepts a plain string or an object holding one of several string fields and returns the first non-empty one.</summary>
        private static string parseString(JToken token)
        {
            if (token == null) { return string.Empty; }
            if (token.Type == JTokenType.String) { return ((string)token ?? string.Empty).Trim(); }
            // Numbers, booleans and arrays are returned as their JSON text, trimmed.
            if (token.Type != JTokenType.Object) { return token.ToString().Trim(); }
            // The keys are tried in this order, and the first non-blank string wins; non-string
            // children are skipped.
            foreach (string key in new string[] { ai.gi(-1530466025), ai.gi(-1530465991), ai.gi(-1530465993), ai.gi(-1530465959), ai.gi(-1530465963), ai.gi(-1530465984), ai.gi(-1530465924) })
            {
                JToken child = token[key];
                if (child != null && child.Type == JTokenType.String && ((string)child).Trim().Length > 0)
                {
                    return ((string)child).Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>         parseValue
        ///         Returns the first value of an object under one of several keys that is not null, blank or a placeholder.</summary>
        private static string parseValue(JToken token)
        {
            // Only objects are searched; a plain string or number returns empty here, unlike
            // parseString.
            if (token == null || token.Type != JTokenType.Object) { return string.Empty; }
            foreach (string key in new string[] { ai.gi(-1530465929), ai.gi(-1530465949), ai.gi(-1530466145), ai.gi(-1530466166) })
            {
                JToken child = token[key];
                // Skips nulls, blanks and one placeholder value, so the next key in the list is
                // tried instead.
                if (child != null && child.Type != JTokenType.Null && child.ToString().Trim().Length > 0 && child.ToString().Trim() != ai.gi(-1530466118))
                {
                    return child.ToString().Trim();
                }
            }
            return string.Empty;
        }

        /// <summary>     /// Parse ISO 8601 (UTC or offset) into DateTime
        /// </summary>
        private static DateTime parseGeneracDate(string date)
        {
            DateTime value;
            // A string without an offset is taken as UTC, and a string with an offset is converted
            // to UTC first, so both are normalised the same way.
            if (DateTime.TryParse(date ?? string.Empty, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out value))
            {
                // Converted to the controller's local time zone for display.
                return value.ToLocalTime();
            }
            // An empty, null or unparseable date gives MinValue, the same "not set" sentinel the
            // models use.
            return DateTime.MinValue;
        }
        #endregion Internal Functions
    }
}
