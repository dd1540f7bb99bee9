/*
 * Keeps one app-wide session for a site-blocking service. It logs in over OAuth, polls a server
 * for the remaining session time and the blocked sites, and drives a local proxy from that state.
 * Login or LoginWithOAuthToken sets the access token and starts the timers. Each status poll sets
 * SessionTimeLeft, whose setter flips SessionActive, which enables or disables the proxy and
 * starts or stops the countdown tick. A periodic check decides from the last login and
 * active-session times whether the enhanced polling rate applies, and UpdatePollingIntervals
 * pushes the chosen intervals into the two polling timers. A 401 from the status poll leads to
 * SignOut, which stops every timer and clears the stored credentials.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using System.Net.NetworkInformation;
using System.Reflection;

using System.Diagnostics;

using Microsoft.VisualBasic.ApplicationServices;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows;

using RestSharp;
using RestSharp.Deserializers;

using System.Net;

using Encryption;

using Mixpanel.NET;
using Mixpanel.NET.Events;

using FreedomPlatform.Utilities;

using RollbarDotNet;



namespace FreedomPlatform {

    /// <summary>
    /// Reached only through Instance. Raises PropertyChanged for its own properties and forwards
    /// LoginStatus changes from AuthController, so UI bindings can follow every state change.
    /// </summary>
    public sealed class SessionManager : INotifyPropertyChanged {

        #region constants
        public const string FreedomHomepageURL = "https://blocker-service.example/";
        public const string OAuthTokenPassword = "<OAUTH_TOKEN_PASSWORD>";
        private const string FreedomStatusPath = "devices/enabled/";
        private const string FreedomInfoPath = "api/v1/device/info/";

        /// <summary>
        /// Period of tickTimer, which recomputes SessionTimeLeft twice a second so the countdown
        /// shown to the user stays current.
        /// </summary>
        private readonly TimeSpan statusUpdateInterval = TimeSpan.FromSeconds(0.5);
        private readonly TimeSpan enhancedPollingCheckInterval = TimeSpan.FromSeconds(10);
        private readonly TimeSpan proxyEnabledCheckInterval = TimeSpan.FromMinutes(1);
        private readonly TimeSpan proxyProgramCheckInterval = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Used by CheckPollingRate: enhanced polling stays on while the last login or last active
        /// session is within a day, or within two hours of the last login when the server dictates
        /// a polling interval.
        /// </summary>
        private readonly TimeSpan maxLastAuthenticationTime = TimeSpan.FromDays(1);
        private readonly TimeSpan maxLastAuthenticationTimeRemoteControlled = TimeSpan.FromHours(2);
        private readonly TimeSpan maxLastActiveSessionTime = TimeSpan.FromDays(1);

        #endregion


        /// <summary>
        /// Milliseconds since system start. It is independent of the wall clock, so the session end
        /// computed from it is not moved by clock changes.
        /// </summary>
        [DllImport("kernel32.dll")]
        extern static long GetTickCount64();

        #region private members

        private static readonly SessionManager instance;

        private bool sessionActive;
        private double sessionTimeLeft;
        /// <summary>
        /// Tick count at which the current session ends. PollSessionStatus sets it and OnTimerTick
        /// counts down against it.
        /// </summary>
        private long sessionEndTickCount;

        private bool loggedIn;
        private String username;
        private int deviceID;
        private int userID;
        private String accountType;

        private List<string> blockedSites;

        private ProxyManager proxyManager;
        public AuthController authController;
        private RestClient oauthClient;
        private MessengerController messengerController;

        private DispatcherTimer tickTimer;
        private DispatcherTimer enhancedPollingCheckTimer;
        private DispatcherTimer proxyEnabledCheckTimer;
        private DispatcherTimer proxyProgramCheckTimer;
        /// <summary>
        /// These two timers run the server polls. Only their intervals change at runtime, through
        /// UpdatePollingIntervals.
        /// </summary>
        private SmartDispatcherTimer sessionStatusPollingTimer;
        private SmartDispatcherTimer userInfoPollingTimer;

        private MixpanelTracker mixpanelTracker;
        private Dictionary<string, object> mixpanelDefaultProperties;

        private DateTime lastAuthenticatedTime;
        private DateTime lastActiveSessionTime;
        public bool enhancedPollingRateEnabled;
        private TimeSpan sessionStatusPollingInterval;
        private TimeSpan userInfoPollingInterval;
        /// <summary>
        /// Null until a status response carries poll_interval_v2. Once set, it changes how
        /// CheckPollingRate and UpdatePollingIntervals behave.
        /// </summary>
        private TimeSpan? remotePollingInterval;
        #endregion

        #region public properties
        public event PropertyChangedEventHandler PropertyChanged;

        public List<string> BlockedSites {
            get { return blockedSites; }
            set {
                // The same list instance is handed to the proxy manager, so the proxy blocks
                // exactly what the server last sent.
                blockedSites = value;
                proxyManager.BlockedSites = blockedSites;
                NotifyPropertyChanged();
            }
        }

        public bool LoggedIn
        {
            get { return loggedIn;}
            set 
            {
                // Acts only on a real change. Logging out resets the displayed name, and logging
                // in registers Rollbar person data built from UserID and Username.
                if (value != loggedIn) 
                {
                    loggedIn = value;
                    NotifyPropertyChanged();
                    if (!loggedIn)
                        ClearUsername();
                    else SetupRollbarPersonData();
                }
            }
        }

        public string Username
        {
            get { return username; }
            set
            {
                if (value != username)
                {
                    username = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public int DeviceID
        {
            get { return deviceID; }
            set
            {
                if (value != deviceID)
                {
                    deviceID = value;
                    // Persisted as a string and saved immediately, so SetupMixpanelTracker can
                    // restore it on the next start.
                    Properties.Settings.Default.DeviceID = deviceID.ToString();
                    Properties.Settings.Default.Save();
                    NotifyPropertyChanged();
                }
            }
        }
        public int UserID
        {
            get { return userID; }
            set
            {
                if (value != userID)
                {
                    userID = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string AccountType
        {
            get { return accountType; }
            set
            {
                if (value != accountType)
                {
                    accountType = value;
                    NotifyPropertyChanged();
                }
            }
        }

        public bool SessionActive
        {
            get { return sessionActive; }
            set {
                if (value != sessionActive)
                {
                    sessionActive = value;
                    // The proxy follows the session state. When a session starts, its time is
                    // stored and CheckPollingRate runs at once, so the fresh activity counts
                    // without waiting for the 10-second check.
                    proxyManager.ProxyEnabled(sessionActive);
                    if (sessionActive)
                    {
                        tickTimer.Start();
                        lastActiveSessionTime = DateTime.Now;
                        Properties.Settings.Default.LastActiveSessionTime = lastActiveSessionTime;
                        Properties.Settings.Default.Save();
                        CheckPollingRate(null, null);
                    }
                    else
                    {
                        tickTimer.Stop();
                    }
                    NotifyPropertyChanged();
                }
                
            }
        }

        public double SessionTimeLeft
        {
            get { return sessionTimeLeft; }
            set
            {
                if (value != sessionTimeLeft)
                {
                    sessionTimeLeft = value;
                    // Zero or negative values are clamped to 0, which ends the session and empties
                    // the blocked list. Any positive value while inactive starts a session. For
                    // example, a tick that computes -1 stores 0, sets SessionActive to false
                    // (disabling the proxy) and then notifies SessionTimeLeft.
                    if (sessionTimeLeft <= 0)
                    {
                        sessionTimeLeft = 0;
                        SessionActive = false;
                        BlockedSites = new List<string>();
                    }
                    else if (!SessionActive && sessionTimeLeft>0)
                    {
                        SessionActive = true;
                    }
                    NotifyPropertyChanged();
                }

            }
        }

        public string LoginStatus 
        {
            // No backing field here. The value lives in AuthController, and its change events
            // reach bindings through the handler set up in the constructor.
            get { return authController.LoginStatus; }
            set { authController.LoginStatus = value; }
        }

        public bool EnhancedPollingRateEnabled
        {
            get { return enhancedPollingRateEnabled; }
            set
            {
                if (value != enhancedPollingRateEnabled)
                {
                    enhancedPollingRateEnabled = value;
                    NotifyPropertyChanged();
                    // Every change of the enhanced flag re-derives both polling intervals.
                    UpdatePollingIntervals();
                }
            }
        }

        public TimeSpan? RemotePollingInterval
        {
            get { return remotePollingInterval; }
            set
            {
                if (value != remotePollingInterval)
                {
                    remotePollingInterval = value;
                    NotifyPropertyChanged();
                    // A new server interval takes effect at once by recomputing the timer
                    // intervals.
                    UpdatePollingIntervals();
                }
            }
        }
        #endregion

        #region private functions

        /// <summary>
        /// Builds the single instance the first time the class is used.
        /// </summary>
        static SessionManager() {
            instance = new SessionManager();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private SessionManager() {
            sessionTimeLeft = 0;
            sessionActive = false;
            blockedSites = new List<string>();
            loggedIn = false;

            try {
                // Both timestamps are nullable settings. A missing value or a read failure yields
                // DateTime.MinValue, whose elapsed span is far beyond every threshold in
                // CheckPollingRate.
                lastAuthenticatedTime = Properties.Settings.Default.LastAuthenticatedTime ?? DateTime.MinValue;
            } catch (Exception ex) {
                Rollbar.Report(ex);
                lastAuthenticatedTime = DateTime.MinValue;
            }
            try {
                lastActiveSessionTime = Properties.Settings.Default.LastActiveSessionTime ?? DateTime.MinValue;
            } catch (Exception ex) {
                Rollbar.Report(ex);
                lastActiveSessionTime = DateTime.MinValue;
            }
            // Starts in enhanced mode, and the initial intervals set below match that.
            enhancedPollingRateEnabled = true;
            ClearUsername();
            userID = 0;

            proxyManager = new ProxyManager();
            // The proxy program is stopped here. Only Login and LoginWithOAuthToken start it
            // again.
            proxyManager.StopProxyProgram();

            authController = new AuthController();
            oauthClient = new RestClient(FreedomHomepageURL);
            messengerController = new MessengerController();

            // Must come after AuthController is created, because SetupMixpanelTracker may call
            // authController.UniqueIdentifier.
            SetupMixpanelTracker();

            // None of the timers is started here. StartPolling starts all of them, and the
            // SessionActive setter also starts and stops tickTimer.
            tickTimer = new DispatcherTimer(DispatcherPriority.Normal);
            tickTimer.Tick += OnTimerTick;
            tickTimer.Interval = statusUpdateInterval;

            enhancedPollingCheckTimer = new DispatcherTimer(DispatcherPriority.Normal);
            enhancedPollingCheckTimer.Tick += CheckPollingRate;
            enhancedPollingCheckTimer.Interval = enhancedPollingCheckInterval;
            sessionStatusPollingInterval = Common.EnhancedStatusPollingInterval;
            userInfoPollingInterval = Common.EnhancedUserInfoPollingInterval;

            proxyEnabledCheckTimer = new DispatcherTimer(DispatcherPriority.Normal);
            proxyEnabledCheckTimer.Tick += SetProxyEnabled;
            proxyEnabledCheckTimer.Interval = proxyEnabledCheckInterval;

            proxyProgramCheckTimer = new DispatcherTimer(DispatcherPriority.Normal);
            proxyProgramCheckTimer.Tick += CheckProxyPrograms;
            proxyProgramCheckTimer.Interval = proxyProgramCheckInterval;

            sessionStatusPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal);
            sessionStatusPollingTimer.Tick += PollSessionStatus;
            sessionStatusPollingTimer.Interval = sessionStatusPollingInterval;

            userInfoPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal);
            userInfoPollingTimer.Tick += UpdateUserInfo;
            userInfoPollingTimer.Interval = userInfoPollingInterval;

            // Only LoginStatus is forwarded, under its own name, so bindings on
            // SessionManager.LoginStatus refresh when AuthController changes it.
            authController.PropertyChanged += delegate(object s, PropertyChangedEventArgs e)
            {
                switch (e.PropertyName)
                {
                    case "LoginStatus":
                        OnPropertyChanged("LoginStatus");
                        break;
                    default:
                        break;
                }
            };
        }

        public static SessionManager Instance {
            get {
                return instance;
            }
        }

        #endregion


        #region public functions

        public void ClearUsername()
        {
            // Uses a visible placeholder rather than an empty string, so the UI always has a name
            // to show.
            Username = "Not Logged In";
        }

        public void SendMixpanelEvent(string eventName, Dictionary<string, object> properties = null)
        {
            try
            {
                // The caller's properties are merged over the defaults (distinct_id, device_id, OS
                // and release). Any exception is swallowed, so a tracking failure never reaches
                // the caller.
                properties = properties ?? new Dictionary<string, object>();
                Dictionary<string, object> combinedProperties = mixpanelDefaultProperties.Union(properties).ToDictionary(k => k.Key, v => v.Value);
                mixpanelTracker.Track(eventName, combinedProperties);
            }
            catch (Exception ex)
            {
            }
        }

        public void FlushMixpanelEvents()
        {
            try
            {
                // Exceptions from flushing are swallowed for the same reason as in
                // SendMixpanelEvent.
                mixpanelTracker.Flush();
            }
            catch (Exception ex)
            {
            }
        }

        public void StartPolling()
        {
            // Polls once right away so the status is fresh before the first timer interval passes.
            PollSessionStatus();
            sessionStatusPollingTimer.Start();
            userInfoPollingTimer.Start();
            tickTimer.Start();

            enhancedPollingCheckTimer.Start();
            proxyEnabledCheckTimer.Start();
            proxyProgramCheckTimer.Start();
        }
        
        /// <summary>
        /// Stops all six timers but leaves the proxy and the session values untouched. SignOut
        /// handles those separately.
        /// </summary>
        public void StopPolling() {
            sessionStatusPollingTimer.Stop();
            userInfoPollingTimer.Stop();
            tickTimer.Stop();

            enhancedPollingCheckTimer.Stop();
            proxyEnabledCheckTimer.Stop();
            proxyProgramCheckTimer.Stop();
        }

        public void UnloadProxy()
        {
            proxyManager.StopProxyProgram();
        }

        public void SyncFreedom()
        {
            // Raises a change event for a name that is not a property. Listeners treat it as a
            // signal to resync.
            OnPropertyChanged("SyncFreedom");
        }

        public void SignOut()
        {
            // The order matters. Polling stops first so no response can re-activate the session.
            // Setting SessionTimeLeft to 0 disables the proxy and clears the block list, and the
            // cleared settings mean the next start shows the login window. The status poll also
            // calls this on a 401.
            SendMixpanelEvent("Signout Clicked in App");
            StopPolling();
            messengerController.Disconnect();
            UnloadProxy();
            SessionTimeLeft = 0;
            LoggedIn = false;
            Properties.Settings.Default.OAuthToken = String.Empty;
            Properties.Settings.Default.Username = String.Empty;
            Properties.Settings.Default.DevicesAvailable = null;
            Properties.Settings.Default.DevicesSelected = null;
            Properties.Settings.Default.BlocklistsAvailable = null;
            Properties.Settings.Default.BlocklistsSelected = null;
            Properties.Settings.Default.Save();

            (Application.Current as App).OpenLoginWindow();
        }

        public bool Login(String email, String password, bool register)
        {
            // The email is validated locally before any network call. On failure only LoginStatus
            // changes.
            if (!ValidateEmail(email)) {
                LoginStatus = "Username is invalid";
                return false;
            }

            if (register) {
                LoginStatus = "Registering new user...";
                SendMixpanelEvent("Signup Clicked in App", new Dictionary<string, object>() { { "email", email } });
            }
            else {
                LoginStatus = "Signing in...";
            }

            // On success the Mixpanel ID request runs without being awaited. Polling, the
            // messenger and the proxy program start, and the token is stored encrypted with
            // OAuthTokenPassword. The login time is then recorded and CheckPollingRate rerun, so
            // the new login switches enhanced polling on.
            LoggedIn = authController.OAuthLogin(email, password, register);
            if (LoggedIn) {
                UpdateMixpanelIDFromServer();
                SendMixpanelEvent("App Logged In");
                StartPolling();
                messengerController.Connect(0);
                proxyManager.StartProxyProgram(authController.OAuthAccessToken);
                UpdateUserInfo();
                Username = email;
                string encryptedOAuthToken = AESThenHMAC.SimpleEncryptWithPassword(authController.OAuthAccessToken, OAuthTokenPassword);
                Properties.Settings.Default.OAuthToken = encryptedOAuthToken;
                Properties.Settings.Default.Username = email;
                lastAuthenticatedTime = DateTime.Now;
                Properties.Settings.Default.LastAuthenticatedTime = lastAuthenticatedTime;
                Properties.Settings.Default.Save();
                CheckPollingRate(null, null);
            }

            return LoggedIn;
        }

        /// <summary>
        /// Resumes a session from a stored token. Unlike Login, it neither re-saves the token nor
        /// updates lastAuthenticatedTime, so the polling rate still depends on the stored login
        /// time.
        /// </summary>
        public void LoginWithOAuthToken(string oauthToken, string email)
        {
            authController.OAuthAccessToken = oauthToken;
            UpdateMixpanelIDFromServer();
            SendMixpanelEvent("App Logged In");
            UpdateUserInfo();
            Username = email;
            LoggedIn = true;
            StartPolling();
            messengerController.Connect(0);
            proxyManager.StartProxyProgram(authController.OAuthAccessToken);
        }

        private bool ValidateEmail(String email)
        {
            return Regex.IsMatch(email, @".+@.+\..{2,}");
        }

        private void SetupMixpanelTracker()
        {
            mixpanelTracker = new MixpanelTracker("<MIXPANEL_TOKEN>");
            mixpanelDefaultProperties = new Dictionary<string, object>();
            String distinctId;
            try
            {
                // A stored ID is used as the analytics distinct_id. An empty value or a read
                // failure falls back to authController.UniqueIdentifier.
                distinctId = Properties.Settings.Default.MixpanelID;
            }
            catch (Exception ex)
            {
                distinctId = "";
            }
            if (distinctId == "")
            {
                distinctId = authController.UniqueIdentifier();
            }
            mixpanelDefaultProperties["distinct_id"] = distinctId;

            try
            {
                String deviceIDString = Properties.Settings.Default.DeviceID;
                if (deviceIDString != "")
                {
                    mixpanelDefaultProperties["device_id"] = deviceIDString;
                    // Writes the field directly, bypassing the DeviceID setter, so nothing is
                    // saved or notified. A parse failure leaves 0.
                    int.TryParse(deviceIDString, out deviceID);
                }
                else
                {
                    deviceID = 0;
                }
            }
            catch (Exception ex)
            {
            }
            
            
            mixpanelDefaultProperties["ip"] = 1;
            mixpanelDefaultProperties["$os"] = "Windows";
            mixpanelDefaultProperties["$os_version"] = Environment.OSVersion.Version.ToString();
            // Reports the executing assembly's file version as the release.
            String version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            mixpanelDefaultProperties["$app_release"] = version;
        }

        private void SetupRollbarPersonData()
        {
            // The lambda reads UserID and Username each time Rollbar calls it, so reports carry
            // the current values rather than those at login.
            Rollbar.PersonData(() => new Person(UserID.ToString()) { Email = Username });
        }

        /// <summary>
        /// async void, so callers cannot await it or see its errors. The blocking Execute runs on
        /// the thread pool, and the rest resumes in the caller's synchronization context. Non-OK
        /// responses are ignored.
        /// </summary>
        private async void UpdateMixpanelIDFromServer(object sender = null, EventArgs e = null) 
        {
            var request = new RestRequest(FreedomInfoPath,Method.GET);
            request.Timeout = 5000;
            request.AddHeader("Authorization", "Bearer " + authController.OAuthAccessToken);

            var asyncHandle = await Task.Run(() => oauthClient.Execute(request));

            IRestResponse response = asyncHandle;
            JsonDeserializer deserial = new JsonDeserializer();
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    try
                    {
                        DeviceInfo info = deserial.Deserialize<DeviceInfo>(response);

                        // Replaces both analytics identifiers with the server's values and
                        // persists them. The DeviceID setting is written directly, not through the
                        // DeviceID property.
                        String mixpanelID = info.device["user_id"].ToString();
                        String devID = info.device["id"].ToString();
                        mixpanelDefaultProperties["distinct_id"] = mixpanelID;
                        mixpanelDefaultProperties["device_id"] = devID;
                        Properties.Settings.Default.MixpanelID = mixpanelID;
                        Properties.Settings.Default.DeviceID = devID;
                        Properties.Settings.Default.Save();
                    }
                    catch (Exception ex)
                    {
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Also the Tick handler of userInfoPollingTimer, which is why it takes sender and event
        /// arguments.
        /// </summary>
        public async void UpdateUserInfo(object sender = null, EventArgs e = null) 
        {
            var request = new RestRequest(FreedomInfoPath,Method.GET);
            request.Timeout = 5000;
            request.AddHeader("Authorization","Bearer "+authController.OAuthAccessToken);

            var asyncHandle = await Task.Run(() => oauthClient.Execute(request));

            IRestResponse response = asyncHandle;
            JsonDeserializer deserial = new JsonDeserializer();
            switch (response.StatusCode) {
                case HttpStatusCode.OK:
                    try
                    {
                        Dictionary<String, object> JSONdata = deserial.Deserialize<Dictionary<String, object>>(response);
                        DeviceInfo info = deserial.Deserialize<DeviceInfo>(response);
                        object t;
                        // An id is used only when the deserializer produced a long. A missing key
                        // or any other type gives 0, then the value is cast to int. For example,
                        // {"id": 42} yields DeviceID 42, which the setter persists.
                        DeviceID = (int)(info.device.TryGetValue("id", out t)? ((t is long)?(long)t:0) : 0);
                        UserID = (int)(info.device.TryGetValue("user_id", out t) ? ((t is long) ? (long)t : 0) : 0);
                        AccountType = info.account_type;
                        // After fresh account data arrives, the current blocklist is resent to the
                        // proxy program.
                        proxyManager.SendProxyProgramBlocklist();
                    }
                    catch (Exception ex) {
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Matches the timer's Tick signature. The null argument binds to the Dictionary overload,
        /// because Dictionary is more specific than object.
        /// </summary>
        public void PollSessionStatus(object sender = null, EventArgs e = null)
        {
            PollSessionStatus(null);
        }

        public async void PollSessionStatus(Dictionary<string, object> messageInfo)
        {
            var request = new RestRequest(FreedomStatusPath,Method.POST);
            // The timeout equals the polling interval with fractional seconds dropped. A 5 s
            // interval gives 5000 ms, and a 2.5 s interval gives 2000 ms.
            request.Timeout = 1000 * (int)sessionStatusPollingInterval.TotalSeconds;
            request.AddHeader("Authorization","Bearer "+authController.OAuthAccessToken);

            // Extra message fields, when given, are sent as request parameters alongside the poll.
            if (messageInfo != null)
                foreach (KeyValuePair<string, object> entry in messageInfo)
                    request.AddParameter(entry.Key, entry.Value);

            var asyncHandle = await Task.Run(() => oauthClient.Execute(request));

            IRestResponse response = asyncHandle;
            JsonDeserializer deserial = new JsonDeserializer();
            switch (response.StatusCode) {
                case HttpStatusCode.OK:
                    SessionStatus status = deserial.Deserialize<SessionStatus>(response);
                    // Setting the time first may activate or end the session. The end tick is then
                    // recomputed from the same whole-second value. For example, a duration of 90
                    // sets the end 90000 ms after the current tick count.
                    SessionTimeLeft = status.duration;
                    sessionEndTickCount = GetTickCount64() + ((long)SessionTimeLeft * 1000); //Track exact time session should end to prevent drift when app is in the background
                    BlockedSites = status.enabled_uris;
                    // An absent poll_interval_v2 leaves any earlier remote interval in place. A
                    // present one is converted from seconds.
                    if (status.poll_interval_v2 != null) 
                    {
                        int newPollInterval = (int)status.poll_interval_v2;
                        if (RemotePollingInterval == null || newPollInterval != RemotePollingInterval.Value.TotalSeconds) 
                        {
                           RemotePollingInterval = TimeSpan.FromSeconds(newPollInterval);
                        }
                    }
                    break;
                case HttpStatusCode.Unauthorized:
                    // A rejected token ends the whole session through SignOut.
                    SignOut();
                    break;
                default:
                    break;
            }
        }

        private void OnTimerTick(object sender, EventArgs e) {
            if (SessionActive)
                SessionTimeLeft = (sessionEndTickCount - GetTickCount64()) / 1000;
        }

        private void CheckPollingRate(object sender, EventArgs e) {
            DateTime now = DateTime.Now;
            TimeSpan authenticationTimeSpan = now.Subtract(lastAuthenticatedTime);
            TimeSpan activeSessionTimeSpan = now.Subtract(lastActiveSessionTime);
            // Any account type other than "basic" or "trial" counts as premium, including null
            // before the user info has loaded.
            bool isPremiumAccount = AccountType != "basic" && AccountType != "trial";

            bool remotePollingSet = RemotePollingInterval != null;
            // With a server interval, only a login in the last two hours keeps enhanced polling.
            // Login 3 hours ago means it turns off. Without one, a login or active session within
            // a day keeps it, as does a premium account. For example, a login 2 days ago with a
            // session 5 hours ago keeps it on.
            if (remotePollingSet) {
                EnhancedPollingRateEnabled = authenticationTimeSpan < maxLastAuthenticationTimeRemoteControlled;
            } else {
                EnhancedPollingRateEnabled =
                    (authenticationTimeSpan < maxLastAuthenticationTime || activeSessionTimeSpan < maxLastActiveSessionTime) | isPremiumAccount;
            }
        }

        private void UpdatePollingIntervals() {
            // Priority: enhanced first, then the server interval, then the normal defaults. With a
            // 30 s server interval, user info is polled every 120 s.
            if (enhancedPollingRateEnabled) {
                sessionStatusPollingInterval = Common.EnhancedStatusPollingInterval;
                userInfoPollingInterval = Common.EnhancedUserInfoPollingInterval;
            } else if (remotePollingInterval != null) {
                sessionStatusPollingInterval = remotePollingInterval.Value;
                userInfoPollingInterval = TimeSpan.FromSeconds(4 * remotePollingInterval.Value.TotalSeconds);
            } else {
                sessionStatusPollingInterval = Common.NormalStatusPollingInterval;
                userInfoPollingInterval = Common.NormalUserInfoPollingInterval;
            }
            sessionStatusPollingTimer.Interval = sessionStatusPollingInterval;
            userInfoPollingTimer.Interval = userInfoPollingInterval;
        }

        private void SetProxyEnabled(object sender, EventArgs e)
        {
            // Re-asserts the proxy every minute while a session is active. It never disables the
            // proxy here.
            if (sessionActive)
                proxyManager.ProxyEnabled(true);
        }

        private void CheckProxyPrograms(object sender, EventArgs e)
        {
            // Every 10 s the proxy manager checks its programs using the current access token.
            proxyManager.CheckProxyStatus(authController.OAuthAccessToken);
        }

        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            // CallerMemberName supplies the calling property's name, so setters need not pass it.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Takes an explicit name, for events such as LoginStatus and SyncFreedom that are not
        /// raised from the matching setter.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
    #endregion
}
