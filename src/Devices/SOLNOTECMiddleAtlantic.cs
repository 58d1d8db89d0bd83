/*
 * Drives a Middle Atlantic PDU through its web console over HTTP, using an ASP.NET session cookie.
 * Link tears down any earlier session, logs in, reads status under pollLock and then starts a
 * SOLNOTECPolling loop that calls pollingUpdate; Refresh and the outlet timer feed the same path.
 * Each read goes through getString, which logs in again once when the session is gone. The status
 * page is parsed by label into readings that drive the OnBattery and BatteryLow sensors, and the
 * outlet table becomes MiddleAtlanticOutlet children. pollLock serializes reads and switching,
 * clientLock guards the client and its session flags, and outletLock guards the outlet and pending
 * maps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Driver for Middle Atlantic PDUs. Logs in to the web console, reads the meters,
    /// and switches the outlets.
    /// </summary>
    public partial class SOLNOTECMiddleAtlantic : SOLNOTECBaseActions
    {
        /// <summary>
        /// getClient leaves this port out of the URL when it is 80 or when the address already
        /// carries a ":port".
        /// </summary>
        private int httpPort = 80;
        /// <summary>
        /// Request timeout in seconds for the main client; checkTimeout is used only for the
        /// throwaway client in checkLogin.
        /// </summary>
        private int timeout = 10;
        private int checkTimeout = 5;
        /// <summary>
        /// Compared against LineVoltage in setBatteryState; a parsed reading of 85 V is below 90,
        /// so the PDU counts as on battery.
        /// </summary>
        private double batteryVolts = 90.0;
        /// <summary>
        /// Used only while on battery with a parsed runtime: 4 minutes against 5 gives BatteryLow.
        /// Zero or less turns the runtime test off.
        /// </summary>
        private int lowRuntime = 5;

        #region parsing
        /// <summary>
        /// Used both to split pages into text lines in getLines and to strip tags out of the outlet
        /// state cell in getOutlets.
        /// </summary>
        private static readonly Regex tagRegex = new Regex(@"<[^>]+>");
        /// <summary>
        /// Group 1 is the outlet number from the quoted onclick argument, group 2 is the button
        /// text used as the outlet name, and the group state is the cell that shows its state.
        /// </summary>
        private static readonly Regex outletRegex = new Regex(@"onclick=""[^""]+'(\d+)'[^""]*"">\s*(\d+)\s*</button>\s*</div>\s*</td>\s*<td[^>]*>(?<state>[\s\S]*?)</td>\s*</tr>", RegexOptions.IgnoreCase);
        //a reading such as 120.0 V or 35.4 F
        private static readonly Regex numberRegex = new Regex(@"\d+(\.\d+)?");
        /// <summary>
        /// Any match in the condition text sets BatteryLow whether or not the PDU is on battery. It
        /// matches "this is not", "this is close", or text containing battery, replace or calibrat,
        /// in any case.
        /// </summary>
        private static readonly Regex conditionRegex = new Regex(@"this\s+is\s+(not|close)|battery|replace|calibrat", RegexOptions.IgnoreCase);
        #endregion

        /// <summary>
        /// Read only when a client is built, so a change takes effect at the next Link or
        /// checkLogin.
        /// </summary>
        public int HttpPort { get { return httpPort; } set { httpPort = value; } }
        public int timeoutSeconds { get { return timeout; } set { timeout = value; } }
        public int checkSeconds { get { return checkTimeout; } set { checkTimeout = value; } }
        /// <summary>
        /// Mains are out when the line is reporting less than this.
        /// </summary>
        public double onBatteryVolts { get { return batteryVolts; } set { batteryVolts = value; } }
        /// <summary>
        /// How much runtime means battery is nearly done.
        /// </summary>
        public int lowRuntimeMinutes { get { return lowRuntime; } set { lowRuntime = value; } }

        /// <summary>
        /// Filled by setModel; while it is empty, ToString and the sensor names fall back to the
        /// address.
        /// </summary>
        private string displayName = string.Empty;
        public string Name { get { return displayName; } }
        private void setDisplayName(string b) { displayName = b; }

        /// <summary>
        /// Set only by getToggles. Once outletsChecked is true, getStatuses reads the outlet table
        /// only when this is true.
        /// </summary>
        private bool outletsPresent = false;
        public bool hasOutlets { get { return outletsPresent; } }
        private void setHasOutlets(bool b) { outletsPresent = b; }

        /// <summary>
        /// These readings are overwritten on each successful parseMeasurements; a missing label
        /// yields 0. A failed parse leaves the earlier values in place.
        /// </summary>
        private double lineVolts = 0;
        public double LineVoltage { get { return lineVolts; } }
        private void setLineVoltage(double b) { lineVolts = b; }

        private double outputVolts = 0;
        public double OutputVoltage { get { return outputVolts; } }
        private void setOutputVoltage(double b) { outputVolts = b; }

        private double frequencyHz = 0;
        public double Frequency { get { return frequencyHz; } }
        private void setFrequency(double b) { frequencyHz = b; }

        private int loadLevel = 0;
        public int LoadPercent { get { return loadLevel; } }
        private void setLoadPercent(int b) { loadLevel = b; }

        private int batteryLevel = 0;
        public int BatteryPercent { get { return batteryLevel; } }
        private void setBatteryPercent(int b) { batteryLevel = b; }

        private int runtime = 0;
        public int RuntimeMinutes { get { return runtime; } }
        private void setRuntimeMinutes(int b) { runtime = b; }

        private double temperatureReading = 0;
        public double Temperature { get { return temperatureReading; } }
        private void setTemperature(double b) { temperatureReading = b; }

        /// <summary>
        /// Stays true unless parseMeasurements finds the unit marker without the word fahrenheit.
        /// </summary>
        private bool fahrenheit = true;
        public bool isFahrenheit { get { return fahrenheit; } }
        private void setFahrenheit(bool b) { fahrenheit = b; }

        /// <summary>
        /// Built by setCondition from the condition page; kept as it was when that page returns
        /// null.
        /// </summary>
        private string conditionText = string.Empty;
        public string Condition { get { return conditionText; } }
        private void setConditionText(string b) { conditionText = b; }

        /// <summary>
        /// Created once, in Link, and reused on later relinks, so the control ids stay the same.
        /// </summary>
        private MiddleAtlanticSensor onBatterySensor;
        /// <summary>
        /// On when mains are out and the PDU is running on its battery.
        /// </summary>
        public MiddleAtlanticSensor OnBattery { get { return onBatterySensor; } }
        private void setOnBatterySensor(MiddleAtlanticSensor b) { onBatterySensor = b; }

        /// <summary>
        /// Set alongside onBatterySensor, so either both sensors exist or neither does.
        /// </summary>
        private MiddleAtlanticSensor batteryLowSensor;
        /// <summary>
        /// On the battery and running low, or the PDU itself has reported trouble.
        /// </summary>
        public MiddleAtlanticSensor BatteryLow { get { return batteryLowSensor; } }
        private void setBatteryLowSensor(MiddleAtlanticSensor b) { batteryLowSensor = b; }

        /// <summary>
        /// Called after every successful read of the PDU.
        /// </summary>
        public Action<SOLNOTECMiddleAtlantic> onStatus;

        /// <summary>
        /// Replaced with an empty map on each Link. Outlets returns a copy under outletLock so
        /// callers can iterate it without holding the lock.
        /// </summary>
        private Dictionary<int, MiddleAtlanticOutlet> outlets = new Dictionary<int, MiddleAtlanticOutlet>();
        private readonly object outletLock = new object();
        /// <summary>
        /// Outlets keyed by their number.
        /// </summary>
        public Dictionary<int, MiddleAtlanticOutlet> Outlets { get { lock (outletLock) { return new Dictionary<int, MiddleAtlanticOutlet>(outlets); } } }

        /// <summary>
        /// Outlet number to (requested state, UTC expiry). Until the expiry passes, getOutlets
        /// reports the requested state in place of the one the table shows.
        /// </summary>
        private Dictionary<int, Tuple<bool, DateTime>> pendingOutlets = new Dictionary<int, Tuple<bool, DateTime>>();

        /// <summary>
        /// A one-shot poll 12 seconds after the last switch; each setOutlet disposes and replaces
        /// it, so only the newest one runs.
        /// </summary>
        private SOLNOTECTimer outletTimer;

        private SOLNOTECHttp httpClient;
        /// <summary>
        /// Set when the PDU refuses the credentials. getString compares against it so
        /// onInvalidLogin is raised only when a refusal first happens.
        /// </summary>
        private volatile bool loginRejected = false;
        private string loginName = string.Empty;
        private string loginPassword = string.Empty;
        private readonly object clientLock = new object();
        /// <summary>
        /// True while the main client holds a logged-in session. getString sends requests only when
        /// this is true, and logs in first otherwise.
        /// </summary>
        private bool clientReady = false;
        /// <summary>
        /// Set when the login redirects back to Login.aspx; Link reads it to report the host as not
        /// a Middle Atlantic.
        /// </summary>
        private bool sessionLost = false;
        /// <summary>
        /// HTTP status of the latest answered request in getString, 0 when nothing answered;
        /// getToggles checks it for 404.
        /// </summary>
        private int lastStatus = 0;

        private SOLNOTECPolling polling;
        private readonly object pollLock = new object();
        /// <summary>
        /// False until outlet discovery has given a definite answer; Link resets it so a relinked
        /// PDU is probed again.
        /// </summary>
        private bool outletsChecked = false;
        /// <summary>
        /// Whether the latest parse found numbers for line voltage and runtime; setBatteryState
        /// trusts those readings only when these are set.
        /// </summary>
        private bool hasLineVoltage = false;
        private bool hasRuntime = false;

        public override string ToString()
        {
            return string.IsNullOrEmpty(Name) ? "Middle Atlantic @ " + Address : Name;
        }

        /// <summary>
        /// Passes the callback to every child object that already exists; children created later
        /// receive it when they are constructed.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            if (onConsole != null) { onConsole("Middle Atlantic : Setting Console"); }

            if (httpClient != null) { httpClient.onConsole = console; }
            if (polling != null) { polling.onConsole = console; }
            if (OnBattery != null) { OnBattery.onConsole = console; }
            if (BatteryLow != null) { BatteryLow.onConsole = console; }
            // Outlets hands back a copy, so this loop does not hold outletLock.
            foreach(MiddleAtlanticOutlet o in Outlets.Values) { o.onConsole = console; }
        }

        #region public
        /// <summary>
        /// Logs in and starts polling the PDU. The port stays as set if not given.
        /// </summary>
        public bool Link(string host, string username, string password, int port = 0)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("Middle Atlantic : Link : host={0} port={1} user={2}", host, port, username));
            }
            try
            {
                // Dispose stops the old polling, timer and client and clears isLinked, so the
                // sensors and outlets are added again after this link.
                Dispose();
                Address = (host == null) ? string.Empty : host.Trim();
                loginName = (username == null) ? string.Empty : username.Trim();
                loginPassword = (password == null) ? string.Empty : password;
                loginRejected = false;
                outletsChecked = false;
                // A port of 0 or less keeps whatever HttpPort already holds.
                if (port > 0)
                {
                    HttpPort = port;
                }
                // Drops outlets from any earlier PDU; they are found again because outletsChecked
                // was reset above.
                lock (outletLock) { outlets = new Dictionary<int, MiddleAtlanticOutlet>(); }

                // These early returns happen before any client or polling exists, so nothing
                // retries until Link is called again.
                if (Address == string.Empty)
                {
                    if (onInvalidIP != null)
                    {
                        onInvalidIP();
                    }
                    return false;
                }
                if (loginName == string.Empty)
                {
                    if (onInvalidLogin != null)
                    {
                        onInvalidLogin();
                    }
                    return false;
                }

                if (OnBattery == null)
                {
                    string controlId = "middle-atlantic-" + Address.Replace('.', '_').Replace(':', '_');
                    setOnBatterySensor(new MiddleAtlanticSensor(this, controlId + "-onbattery", "battery")
                    { onConsole = onConsole, isAvailable = true });
                    setBatteryLowSensor(new MiddleAtlanticSensor(this, controlId + "-lowbattery", "lowBattery")
                    { onConsole = onConsole, isAvailable = true });
                }

                httpClient = getClient(Address, timeoutSeconds);
                if (onBegin != null) { onBegin(); }

                bool newClient;
                bool success = false;
                bool? response;
                try
                {
                    response = loginClient(httpClient, loginName, loginPassword, out newClient);
                    // Holding pollLock keeps this first read from overlapping a polling read or an
                    // outlet switch.
                    lock (pollLock)
                    {
                        // Status is read only after a successful login, and with getDevices true
                        // so model and firmware are fetched. setWatch still runs after a failed
                        // login, so clientReady ends up cleared.
                        if (response == true) { success = getStatuses(true); }
                        setWatch();
                    }
                }
                finally
                {
                    if (onEnd != null) { onEnd(); }
                }

                // false means the credentials were refused. A null reply with sessionLost set
                // means the host redirected to a login page that did not accept this flow; any
                // other failure is reported as an unreachable address.
                if (response == false)
                {
                    //the PDU answered but will not log us in, do not keep asking
                    loginRejected = true;
                    setLinkState(false);
                    if (onInvalidLogin != null) { onInvalidLogin(); }
                }
                else if (!success && !isLinked && sessionLost)
                {
                    if (onError != null) { onError("Middle Atlantic @ " + Address + " : not a Middle Atlantic"); }
                }
                else if (!success && !isLinked)
                {
                    if (onInvalidIP != null) { onInvalidIP(); }
                }

                // Polling starts even after a failure so the link keeps retrying, with backoff
                // capped at 60.
                polling = new SOLNOTECPolling() { onConsole = onConsole, onException = onException,
                    onTimedout = pollingUpdate, backoffMaximum = 60 };
                polling.Start(pollingSeconds);
                if (!success)
                {
                    // Reporting the first failure lets the backoff start from this attempt.
                    polling.Failed();
                }
                return success;
            }
            catch (Exception e) { if (onException != null) { onException("Middle Atlantic:Link", e); } }
            return false;
        }

        /// <summary>
        /// Tries a single login without keeping anything.
        /// Null when the PDU cannot be reached.
        /// </summary>
        public bool? checkLogin(string host, string username, string password, int port = 0)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("Middle Atlantic : checkLogin : host={0} port={1} user={2}", host, port, username));
            }
            try
            {
                string address = (host == null) ? string.Empty : host.Trim();
                string login = (username == null) ? string.Empty : username.Trim();
                if (address == string.Empty) { return null; }
                if (login == string.Empty) { return false; }
                // A port other than 80 goes into the address, so "host" with 8080 becomes
                // "host:8080", and getClient then ignores HttpPort because of the colon.
                string url = (port > 0 && port != 80) ? string.Format("{0}:{1}", address, port) : address;
                // The test client is separate from httpClient, so loginClient leaves clientReady
                // and sessionLost alone, and the using block disposes it.
                using (SOLNOTECHttp test = getClient(url, checkSeconds))
                {
                    bool newClient;
                    bool? success = loginClient(test, login, password == null ? string.Empty : password, out newClient);
                    // newClient is true only when the login got as far as a session, which
                    // pollClient then pings before the client goes away.
                    if (newClient) { pollClient(test); }
                    return success;
                }
            }
            catch (Exception e) { if (onException != null) { onException("Middle Atlantic:checkLogin", e); } }
            return null;
        }

        public void pollingUpdate()
        {
            if (onConsole != null) { onConsole("Middle Atlantic : pollingUpdate"); }
            if (httpClient == null) { return; }
            bool success;
            lock (pollLock)
            {
                // Model and firmware are fetched again only while the PDU is not yet linked.
                success = getStatuses(!isLinked);
                setWatch();
            }
            // The outcome feeds the polling backoff, so repeated failures lengthen the wait up to
            // its maximum.
            if (success) { polling?.Succeeded(); }
            else { polling?.Failed(); }
        }

        /// <summary>Same as onTimedout so it can be wired to a button.</summary>
        public void Refresh()
        {
            if (onConsole != null) { onConsole("Middle Atlantic : Refresh"); }
            pollingUpdate();
        }

        public override void Dispose()
        {
            if (onConsole != null) { onConsole("Middle Atlantic : Dispose"); }
            try
            {
                // Going offline first reports every child unavailable while isLinked still lets
                // updateDevices send those updates.
                if (isLinked) { setLinkState(false); }
                // Polling is stopped before the client goes away, so no poll starts on a disposed
                // client.
                polling?.Dispose(); polling = null;
                lock (outletLock)
                {
                    outletTimer?.Dispose(); outletTimer = null;
                    pendingOutlets.Clear();
                }
                lock (clientLock)
                {
                    // A session still marked ready is pinged once before the client is disposed.
                    if (clientReady && httpClient != null) { pollClient(httpClient); }
                    clientReady = false;
                    httpClient?.Dispose(); httpClient = null;
                }
                // Cleared last so a later Link adds the sensors and outlets again through
                // setOutlets.
                isLinked = false;
            }
            catch (Exception e) { if (onException != null) { onException("Middle Atlantic:Dispose", e); } }
        }

        /// <summary>
        /// Turns an outlet on or off. The new state is shown right away and held
        /// for a few seconds while the PDU catches up.
        /// </summary>
        public void setOutlet(int outlet, bool on)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("Middle Atlantic : setOutlet : outlet={0} on={1}", outlet, on));
            }
            try
            {
                MiddleAtlanticOutlet instance = null;
                bool changed = false;
                string response;
                lock (pollLock)
                {
                    // For outlet 3 switched on this requests "AFF.aspx/CS?3,'ON'". It runs under
                    // pollLock so it cannot interleave with a status read.
                    response = getString(string.Format("AFF.aspx/CS?{0},'{1}'", outlet, on ? "ON" : "OFF"));
                    if (response == null)
                    {
                        // With no response the table is read again so the shown states follow the
                        // PDU rather than the request.
                        refreshOutlets();
                    }
                    else
                    {
                        lock (outletLock)
                        {
                            // The requested state is held for 10 seconds, so polls during that
                            // window do not flip the outlet back.
                            pendingOutlets[outlet] = new Tuple<bool, DateTime>(on, DateTime.UtcNow.Add(new TimeSpan(0, 0, 10)));
                            if (outlets.TryGetValue(outlet, out instance))
                            {
                                // Updates the outlet at once, keeping its current name; the update
                                // is sent outside the locks below.
                                changed = instance.setOutlet(on, instance.Name);
                            }
                        }
                    }
                    setWatch();
                }
                if (response == null)
                {
                    if (onError != null) { onError(string.Format("Middle Atlantic {0} : setOutlet {1} {2} : {3}", Address, outlet, on ? "ON" : "OFF", noResponse())); }
                    return;
                }
                if (changed) { updateDevices(new List<MiddleAtlanticOutlet>() { instance }); }
                lock (outletLock)
                {
                    outletTimer?.Dispose();
                    // The 12 second poll lands after the 10 second hold has expired, so getOutlets
                    // drops the pending entry and shows the state the PDU reports.
                    outletTimer = new SOLNOTECTimer(outletTimedout, 12, false, false);
                    outletTimer.onConsole = onConsole;
                    outletTimer.onException = onException;
                }
            }
            catch (Exception e) { if (onException != null) { onException("Middle Atlantic:setOutlet", e); } }
        }

        private void outletTimedout()
        {
            if (onConsole != null) { onConsole("Middle Atlantic : outletTimedout"); }
            // Reuses the polling callback rather than reading here, so the read still takes
            // pollLock.
            if (polling != null) { polling.PollNow(); }
        }
        #endregion

        #region client
        private SOLNOTECHttp getClient(string address, int time)
        {
            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : getClient address={0} time={1}", address, time)); }

            SOLNOTECHttp client = new SOLNOTECHttp(false, false) { onConsole = onConsole, onException = onException };
            string url = (HttpPort > 0 && HttpPort != 80 && !address.Contains(":"))
                ? string.Format("http://{0}:{1}/", address, HttpPort) : "http://" + address + "/";
            // Naming the session cookie lets keepCookie read it back with GetCookie.
            client.Link(url, time, "ASP.NET_SessionId");
            client.AddDefaultHeader("Connection", "keep-alive");
            return client;
        }

        /// <summary>
        /// Logs in and keeps the cookie for the following requests. False when the
        /// login was refused, null when the PDU could not be reached or was not a PDU.
        /// </summary>
        private bool? loginClient(SOLNOTECHttp client, string username, string password, out bool newClient)
        {
            if (onConsole != null) { onConsole("Middle Atlantic : loginClient : " + username); }
            newClient = false;
            lock (clientLock)
            {
                // Only the main client updates the shared session flags; checkLogin's test client
                // leaves them alone.
                if (client == httpClient)
                {
                    clientReady = false;
                    sessionLost = false;
                }
                // Clearing the cookie header makes the login page hand out a fresh session.
                client.AddDefaultHeader("Cookie", string.Empty);
                client.getString("AFF.aspx/Login", TransferProtocol.GetRequest);
                if (!client.Answered) { return null; }
                keepCookie(client, "AFF.aspx/Login");
                // The credentials travel in the query string, escaped so characters such as '&' or
                // spaces keep the parameters intact.
                client.getString("LI.aspx/CN?txtUser=" + Uri.EscapeDataString(username) +
                    "&txtPW=" + Uri.EscapeDataString(password), TransferProtocol.GetRequest);
                if (!client.Answered) { return null; }
                // The password is left out of the logged request text.
                keepCookie(client, "LI.aspx/CN?txtUser=*****");

                string location = (client.Location == null) ? string.Empty : client.Location.ToString();
                // The login answer is judged by its redirect target: __INVALID__ means refused
                // credentials and Login.aspx means no session was kept.
                if (location.IndexOf("__INVALID__", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (onConsole != null) { onConsole("Middle Atlantic : loginClient : Failed authentication"); }
                    return false;
                }
                if (location.IndexOf("Login.aspx", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (onConsole != null) { onConsole("Middle Atlantic : loginClient : Session lost"); }
                    if (client == httpClient)
                    {
                        sessionLost = true;
                    }
                    return null;
                }
                // From here a session exists, so callers ping it before dropping the client.
                newClient = true;
                if (client == httpClient)
                {
                    clientReady = true;
                }
                string content = client.getString("AFF.aspx/INC", TransferProtocol.GetRequest);
                // A page whose body did not come through counts as not answered.
                if (!client.Answered || content == null) { return null; }
                // true only when the INC page is valid and contains "none"; otherwise the account
                // is logged as restricted and false is returned.
                bool success = isPageValid(client, content) && content.IndexOf("none", StringComparison.OrdinalIgnoreCase) >= 0;
                if (onConsole != null) { onConsole("Middle Atlantic : loginClient : least privilege " + (success ? "not restricted" : "restricted")); }
                return success;
            }
        }

        private void setWatch()
        {
            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : setWatch : isClientNew={0}", clientReady)); }
            lock (clientLock)
            {
                if (clientReady && httpClient != null)
                {
                    // A ping that answers leaves clientReady false, so the next getString logs in
                    // again; if the ping gets no answer, clientReady stays as it was.
                    clientReady = !pollClient(httpClient);
                }
                else
                {
                    clientReady = false;
                }
            }
        }

        private bool pollClient(SOLNOTECHttp client)
        {
            if (onConsole != null) { onConsole("Middle Atlantic : pollClient"); }
            int oldTime = client.TimeOut;
            Action<string, Exception> oldException = client.onException;
            try
            {
                // The ping uses a 2 second timeout with exception reporting switched off; both are
                // restored in finally.
                client.TimeOut = 2;
                client.onException = null;
                client.getString("AFF.aspx/PING", TransferProtocol.GetRequest);
                // A reason starting with "UnknownError:" is treated like an answer.
                if (!client.Answered && !client.NoAnswerReason.StartsWith("UnknownError:")) { return false; }
                // Clearing the cookie after the ping means the next request starts without the old
                // session.
                client.AddDefaultHeader("Cookie", string.Empty);
                return true;
            }
            catch (Exception e) { if (onException != null) { onException("Middle Atlantic:pollClient", e); } }
            finally { client.TimeOut = oldTime; client.onException = oldException; }
            return false;
        }

        /// <summary>
        /// Keeps the session cookie for the following requests.
        /// </summary>
        private void keepCookie(SOLNOTECHttp client, string request)
        {
            if (onConsole != null)
            {
                onConsole(string.Format("Middle Atlantic : closeClient : {0} -> {1} from {2}", request, client.Status, client.Location));
            }
            // When the response sets no session cookie, the earlier Cookie header is left as it
            // was.
            KeyValuePair<string, string> cookie = client.GetCookie("ASP.NET_SessionId");
            if (!string.IsNullOrEmpty(cookie.Value))
            {
                client.AddDefaultHeader("Cookie", "ASP.NET_SessionId=" + cookie.Value);
            }
        }

        /// <summary>False for a redirect or for a page that sends back to the login.</summary>
        private static bool isPageValid(SOLNOTECHttp client, string content)
        {
            // Any 3xx counts as a lost session; an empty body with another status counts as valid.
            if (client.Status >= 300 && client.Status < 400) { return false; }
            if (string.IsNullOrEmpty(content)) { return true; }
            return content.IndexOf("Login.aspx", StringComparison.OrdinalIgnoreCase) < 0
                && content.IndexOf("__INVALID__", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// A request on the logged-in client, logging in again once if needed.
        /// Null if that is not possible either.
        /// </summary>
        private string getString(string request)
        {
            if (onConsole != null) { onConsole("Middle Atlantic : getString : " + request); }
            bool invalid = false;
            lock (clientLock)
            {
                lastStatus = 0;
                if (httpClient == null) { return null; }
                bool reloggedIn = false;
                while (true)
                {
                    if (clientReady)
                    {
                        string content = httpClient.getString(request, TransferProtocol.GetRequest);
                        if (!httpClient.Answered)
                        {
                            // Only a NotFound with no answer leads to a fresh login; other
                            // failures, or any failure after logging in again, return null.
                            if (reloggedIn || httpClient.NoAnswerReason != "NotFound") { return null; }
                            clientReady = false;
                        }
                        else
                        {
                            lastStatus = httpClient.Status;
                            // A valid page is returned only with status 200, and an empty body
                            // becomes an empty string; a valid page with another status gives
                            // null.
                            if (isPageValid(httpClient, content)) { return (httpClient.Status == 200) ? content ?? string.Empty : null; }
                            if (reloggedIn) { break; }
                        }
                    }
                    if (reloggedIn) { break; }
                    reloggedIn = true;
                    bool newClient;
                    bool? success = loginClient(httpClient, loginName, loginPassword, out newClient);
                    // Unreachable or not a PDU: return at once without touching loginRejected.
                    if (!success.HasValue) { return null; }
                    if (success == false)
                    {
                        // onInvalidLogin is raised only when the credentials go from accepted to
                        // refused, not again on each poll.
                        invalid = !loginRejected;
                        loginRejected = true;
                        break;
                    }
                    loginRejected = false;
                }
            }
            // The callback runs after clientLock is released.
            if (invalid && onInvalidLogin != null) { onInvalidLogin(); }
            return null;
        }

        private string noResponse()
        {
            // A local copy so a concurrent Dispose cannot null the client between the check and
            // its use.
            SOLNOTECHttp client = httpClient;
            if (client == null) { return "no client"; }
            return client.Answered ? string.Format("HTTP {0}", client.Status) : client.NoAnswerReason;
        }
        #endregion

        #region status
        /// <summary>False if the PDU could not be reached or was not a Middle Atlantic PDU.</summary>
        private bool getStatuses(bool getDevices)
        {
            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : getStatuses : getDevices={0}", getDevices)); }
            try
            {
                string status = getString("AO.aspx/PDUSTATUSPAGEDATAJSON");
                // The status page must answer, contain inputVoltageVolt and yield a line voltage;
                // otherwise everything is marked offline.
                if (status == null || status.IndexOf("inputVoltageVolt", StringComparison.OrdinalIgnoreCase) < 0 || !parseMeasurements(status))
                {
                    if (onConsole != null) { onConsole("Middle Atlantic : getStatuses : " + noResponse()); }
                    setLinkState(false);
                    return false;
                }
                // A null condition page keeps the earlier condition text.
                setCondition(getString("mainContent/status/cgi/PDUstatusGet.cgi?req=1"));
                if (getDevices || !isLinked)
                {
                    setModel(getString("system/cgi/DD.cgi?param=3002"), getString("system/cgi/DD.cgi?param=5001"));
                }

                // The first successful pass probes for outlets; after that the table is read only
                // when outlets were found.
                if (!outletsChecked)
                {
                    getToggles();
                }
                else if (hasOutlets)
                {
                    getOutlets(getString("NQ.aspx/GetTable"));
                }

                // If the client was cleared during these reads, as Dispose does, the cycle counts
                // as failed.
                if (httpClient == null) { return false; }
                // Sensor states are set first, then availability; updates are sent only once
                // linked, so on the first pass setOutlets adds the devices with their current
                // state.
                setBatteryState();
                setLinkState(true);
                if (!isLinked) { setOutlets(); }
                if (onStatus != null) { onStatus(this); }
                return true;
            }
            catch (Exception e) { if (onException != null) { onException("Middle Atlantic:getStatuses", e); } }
            return false;
        }

        private void refreshOutlets()
        {
            if (onConsole != null) { onConsole("Middle Atlantic : refreshOutlets"); }
            if (hasOutlets)
            {
                getOutlets(getString("NQ.aspx/GetTable"));
            }
        }

        private void getToggles()
        {
            if (onConsole != null) { onConsole("Middle Atlantic : getToggles"); }
            string toggles = getString("NQ.aspx/GetTable");
            // A null table with any status other than 404 leaves outletsChecked false, so the next
            // poll probes again.
            if (toggles != null)
            {
                setHasOutlets(getOutlets(toggles));
                outletsChecked = true;
            }
            else if (lastStatus == 404)
            {
                //the firmware without switchable outlets has no such page
                setHasOutlets(false);
                outletsChecked = true;
            }
        }

        /// <summary>
        /// Splits the page on its tags into trimmed, non-empty lines.
        /// </summary>
        private static List<string> getLines(string content)
        {
            // "<td>Line Voltage</td><td>120.0 V</td>" gives ["Line Voltage", "120.0 V"]; a null
            // page gives an empty list.
            return tagRegex.Split(content ?? string.Empty).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        }

        /// <summary>The text that follows an exact label line, or empty.</summary>
        private static string getLabel(List<string> lines, string item)
        {
            // Only the first exact, case-sensitive match is used, and a label on the last line
            // yields empty.
            int index = lines.FindIndex(s => s == item);
            return (index >= 0 && index + 1 < lines.Count) ? lines[index + 1] : string.Empty;
        }

        /// <summary>A reading such as "120.0 V" as a number, zero if there is none.</summary>
        private static double getNumber(string content)
        {
            Match match = numberRegex.Match(content ?? string.Empty);
            double value;
            // "35.4 F" gives 35.4; the invariant culture keeps '.' as the decimal point whatever
            // the machine's culture is.
            return (match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) ? value : 0;
        }

        private bool parseMeasurements(string content)
        {
            if (onConsole != null) { onConsole("Middle Atlantic : parseMeasurements"); }
            List<string> lines = getLines(content);
            string inputVoltage = getLabel(lines, "Line Voltage");
            string outputVoltage = getLabel(lines, "Output Voltage");
            // These flags are set before the early return, so they describe this page even when
            // parsing stops.
            hasLineVoltage = numberRegex.IsMatch(inputVoltage);
            string runtimeMinutes = getLabel(lines, "Runtime");
            hasRuntime = numberRegex.IsMatch(runtimeMinutes);
            // Without a line voltage number nothing is stored and the earlier readings remain.
            if (!hasLineVoltage) { return false; }
            setLineVoltage(getNumber(inputVoltage));
            setOutputVoltage(getNumber(outputVoltage));
            setFrequency(getNumber(getLabel(lines, "Input Frequency")));
            // The casts truncate, so "45.9 %" gives 45.
            setLoadPercent((int)getNumber(getLabel(lines, "Output Load")));
            setBatteryPercent((int)getNumber(getLabel(lines, "Battery Capacity")));
            setRuntimeMinutes((int)getNumber(runtimeMinutes));
            string temperature = getLabel(lines, "Temperature");
            setTemperature(getNumber(temperature));
            // Fahrenheit unless the text contains SystemTemperatureUnits without fahrenheit; both
            // checks are ordinal and case-sensitive.
            setFahrenheit(temperature.IndexOf("SystemTemperatureUnits", StringComparison.Ordinal) < 0 || !(temperature.IndexOf("fahrenheit", StringComparison.Ordinal) < 0));
            return true;
        }

        private void setCondition(string content)
        {
            if (onConsole != null) { onConsole("Middle Atlantic : setCondition"); }
            // A null page leaves the earlier text; a page with no matching lines clears it to
            // empty.
            if (content == null) { return; }
            //several conditions can be true at once, list each one
            setConditionText(string.Join("; ", getLines(content).Where(l => isCondition(l))));
        }

        private void setModel(string content, string nameContent)
        {
            if (onConsole != null) { onConsole("Middle Atlantic : setModel"); }
            List<string> lines = getLines(content);
            string model = getLabel(lines, "PDUID");
            // Labels that are missing keep the earlier Model and FirmwareVersion.
            if (model != string.Empty) { Model = model; }
            string firmware = getLabel(lines, "Firmware");
            if (firmware != string.Empty) { FirmwareVersion = firmware; }
            // getLines accepts null, so an unanswered name page simply leaves the display name
            // unchanged.
            string pduName = getLabel(getLines(nameContent), "IP Address");
            if (pduName != string.Empty) { setDisplayName(pduName); }
        }

        private bool getOutlets(string content)
        {
            if (onConsole != null) { onConsole("Middle Atlantic : getOutlets"); }
            // An empty table gives false, which getToggles records as a PDU without outlets.
            if (string.IsNullOrEmpty(content)) { return false; }
            List<MiddleAtlanticOutlet> added = new List<MiddleAtlanticOutlet>();
            List<MiddleAtlanticOutlet> changed = new List<MiddleAtlanticOutlet>();
            bool hadOutlets = false;
            lock (outletLock)
            {
                foreach (Match match in outletRegex.Matches(content))
                {
                    int number;
                    // Matches whose outlet number does not parse are skipped and do not count as
                    // outlets.
                    if (!int.TryParse(match.Groups[1].Value, out number)) { continue; }
                    hadOutlets = true;
                    MiddleAtlanticOutlet instance;
                    // Outlets seen for the first time are created available and remembered so they
                    // can be announced below.
                    if (!outlets.TryGetValue(number, out instance))
                    {
                        instance = new MiddleAtlanticOutlet(this, number);
                        instance.onConsole = onConsole;
                        instance.isAvailable = true;
                        outlets[number] = instance;
                        added.Add(instance);
                    }
                    // The outlet is on only when its state cell, with tags stripped, reads
                    // "checked" in any case.
                    bool on = tagRegex.Replace(match.Groups["state"].Value, string.Empty).Trim().Equals("checked", StringComparison.OrdinalIgnoreCase);
                    Tuple<bool, DateTime> forced;
                    if (pendingOutlets.TryGetValue(number, out forced))
                    {
                        // An expired hold is dropped, and the table's own state is used from then
                        // on.
                        if (DateTime.UtcNow >= forced.Item2)
                        {
                            pendingOutlets.Remove(number);
                        }
                        else if (on != forced.Item1)
                        {
                            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : getOutlets : {0} = {1}, still waiting for {2}", number, on, forced.Item1)); }
                            on = forced.Item1;
                        }
                    }
                    // The button text, HTML-decoded and trimmed, becomes the outlet name;
                    // setOutlet reports whether state or name changed.
                    if (instance.setOutlet(on, WebUtility.HtmlDecode(match.Groups[2].Value).Trim()))
                    {
                        changed.Add(instance);
                    }
                }
            }
            // Before linking, new outlets are not announced here, because setOutlets adds them all
            // when the link is made.
            if (isLinked) { foreach (MiddleAtlanticOutlet o in added) { if (onAdd != null) { onAdd(o); } } }
            // New outlets are excluded because onAdd already announced them.
            updateDevices(changed.Except(added).ToList());
            return hadOutlets;
        }

        /// <summary>The PDU moving between battery and mains, or reporting trouble.</summary>
        private void setBatteryState()
        {
            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : setCondition : LineVoltage={0} RuntimeMinutes={1} Condition={2}", LineVoltage, RuntimeMinutes, Condition)); }
            // With no parsed line voltage the PDU is never treated as on battery; with 0 V against
            // 90 it is.
            bool onBattery = hasLineVoltage && LineVoltage < onBatteryVolts;
            // For example, on battery with 4 minutes left and a 5 minute limit gives true; any
            // condition match gives true on its own.
            bool batteryLow = conditionRegex.IsMatch(Condition) || (onBattery && hasRuntime && lowRuntimeMinutes > 0 && RuntimeMinutes <= lowRuntimeMinutes);
            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : setCondition : onBattery={0} batteryLow={1}", onBattery, batteryLow)); }
            List<SOLNOTECBaseDevice> items = new List<SOLNOTECBaseDevice>();
            // setActive reports whether the state changed, so only real changes are sent out.
            if (OnBattery.setActive(onBattery)) { items.Add(OnBattery); }
            if (BatteryLow.setActive(batteryLow)) { items.Add(BatteryLow); }
            updateDevices(items);
        }

        private void setOutlets()
        {
            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : setOutlets : Name={0} Model={1} Outlets={2}", Name, Model, Outlets.Count)); }
            List<MiddleAtlanticOutlet> items;
            lock (outletLock)
            {
                // The check and set happen under outletLock, so the devices are added only once
                // per link.
                if (isLinked) { return; }
                isLinked = true;
                //Now that the PDU has answered
                OnBattery.Name = string.Format("{0} On Battery", this);
                BatteryLow.Name = string.Format("{0} Battery Low", this);
                // Outlets are added in numeric order, after both sensors.
                items = outlets.OrderBy(i => i.Key).Select(i => i.Value).ToList();
            }
            if (onAdd != null)
            {
                onAdd(OnBattery);
                onAdd(BatteryLow);
                foreach (MiddleAtlanticOutlet o in items) { onAdd(o); }
            }
        }

        private void updateDevices<T>(List<T> items) where T : SOLNOTECBaseDevice
        {
            if (onConsole != null) { onConsole(string.Format("Middle Atlantic : updateDevices : count={0} isLinked={1}", items.Count, isLinked)); }
            // Before the first link nothing is sent; setOutlets then adds the devices with their
            // state as it stands.
            if (!isLinked) { return; }
            foreach (T item in items) { if (onUpdate != null) { onUpdate(item); } }
        }

        /// <summary>Marks the PDU and everything on it online or offline.</summary>
        private void setLinkState(bool online)
        {
            if (onConsole != null) { onConsole("Middle Atlantic : setLinkState : online=" + online); }
            isOnline = online;
            List<SOLNOTECBaseDevice> children = new List<SOLNOTECBaseDevice>();
            lock (outletLock) { children.AddRange(outlets.Values); }
            if (OnBattery != null) { children.Add(OnBattery); }
            if (BatteryLow != null) { children.Add(BatteryLow); }
            // Only children whose availability actually changes are flipped and reported.
            List<SOLNOTECBaseDevice> changed = children.Where(d => d.isAvailable != online).ToList();
            foreach (SOLNOTECBaseDevice d in changed) { d.isAvailable = online; }
            updateDevices(changed);
        }
        #endregion
    }
}
