using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.VisualBasic.ApplicationServices;
using Encryption;
using Mixpanel.NET.Events;
using RestSharp;
using RestSharp.Deserializers;
using RollbarDotNet;
using FreedomPlatform.Utilities;

namespace FreedomPlatform
{
  /// <summary>
  /// Manages all Freedom functionality for the currently logged-in user.
  /// This is a singleton class, as only one user can be logged in at a time.
  /// </summary>
  public sealed class SessionManager : INotifyPropertyChanged
  {
    public const string FreedomSupportURL = "http://support.siteblocker.example/";
    public const string OAuthTokenPassword = "OAUTH_TOKEN_PASSWORD_PLACEHOLDER";
    private const string FreedomStatusPath = "devices/enabled/";
    private const string FreedomInfoPath = "devices/info/";

    /// <summary>
    /// Milliseconds since system start; unaffected by clock adjustments.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern long GetTickCount64();

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Polling rate for Freedom status updates while the app is in the foregound.
    /// </summary>
    private readonly TimeSpan statusUpdateInterval = TimeSpan.FromSeconds(0.5);
    private readonly TimeSpan enhancedPollingCheckInterval = TimeSpan.FromSeconds(10);
    private readonly TimeSpan proxyProgramCheckInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// How old the last successful authentication to the server must be allowed to enable enhanced polling.
    /// </summary>
    private readonly TimeSpan maxLastAuthenticationTime = TimeSpan.FromDays(3);
    /// <summary>
    /// How old the end time of the last active session must be allowed to enable enhanced polling.
    /// </summary>
    private readonly TimeSpan maxLastActiveSessionTime = TimeSpan.FromDays(1);

    /// <summary>
    /// Static member to hold the Singleton instance of SessionManager.
    /// </summary>
    private static readonly SessionManager instance = new SessionManager();

    /// <summary>
    /// Whether or not a session is currently active.
    /// </summary>
    private bool sessionActive;

    /// <summary>
    /// The amount of time (in seconds) left in the active session.
    /// </summary>
    private double sessionTimeLeft = 0;

    /// <summary>
    /// The approximate Environment.TickCount64 of the active session's end time.
    /// </summary>
    private long sessionEndTickCount;

    /// <summary>
    /// Whether or not the currently-authenticated user is logged in.
    /// </summary>
    private bool loggedIn;

    /// <summary>
    /// The email address of the currently logged-in user.
    /// </summary>
    private string username;

    /// <summary>
    /// The device ID of this device in the server's database.
    /// </summary>
    private int deviceID;

    /// <summary>
    /// The user ID of the currently logged-in user in the server's database.
    /// </summary>
    private int userID;

    /// <summary>
    /// The type of account the current user has.
    /// </summary>
    private string accountType;
    private int trialSessionsLeft;

    /// <summary>
    /// The list of sites to block for the running session. Obtained from the server.
    /// </summary>
    private List<string> blockedSites;

    /// <summary>
    /// Class to handle Windows connection proxy for blocking individual sites.
    /// </summary>
    private ProxyManager proxyManager;

    /// <summary>
    /// The OAuth authentication controller.
    /// </summary>
    public AuthController authController;

    /// <summary>
    /// The REST client object for the OAuth API.
    /// </summary>
    private RestClient oauthClient;

    /// <summary>
    /// Timer that checks SessionTimeLeft at regular intervals to count down to 0.
    /// </summary>
    private DispatcherTimer tickTimer;

    /// <summary>
    /// Timer that checks internal data to enable/disable enhanced polling rate.
    /// </summary>
    private DispatcherTimer enhancedPollingCheckTimer;

    /// <summary>
    /// Timer that checks to see if the proxy should be turned off if it was forcibly closed.
    /// </summary>
    private DispatcherTimer proxyProgramCheckTimer;

    /// <summary>
    /// Timer that polls the Freedom server at regular intervals to get the current session status.
    /// </summary>
    private SmartDispatcherTimer sessionStatusPollingTimer;

    /// <summary>
    /// Timer that gets updated information about the currently-logged-in user.
    /// </summary>
    private SmartDispatcherTimer userInfoPollingTimer;
    private DispatcherTimer userInfoUpdateTimer;

    /// <summary>
    /// Object that receives all Mixpanel events.
    /// </summary>
    private MixpanelTracker mixpanelTracker;
    /// <summary>
    /// Additional metadata added to each Mixpanel event.
    /// </summary>
    private Dictionary<string, object> mixpanelDefaultProperties;

    /// <summary>
    /// Whether "Start Session" should be enabled based on account information.
    /// </summary>
    private bool startSessionEnabled;
    /// <summary>
    /// Whether "Strong Mode" should be enabled based on account information.
    /// </summary>
    private bool strongModeEnabled;
    /// <summary>
    /// Whether "Recurring Schedules" should be enabled based on account information.
    /// </summary>
    private bool recurringSchedulesEnabled;

    /// <summary>
    /// The last time the user was authenticated via a successful call to the Freedom server.
    /// </summary>
    private DateTime lastAuthenticatedTime;
    /// <summary>
    /// The actual end time of the last active session.
    /// </summary>
    private DateTime lastActiveSessionTime;
    /// <summary>
    /// Whether enhanced polling is currently enabled.
    /// </summary>
    public bool enhancedPollingRateEnabled;
    /// <summary>
    /// Interval between updates of current session status.
    /// If it takes longer than the interval, the next update will wait until it returns.
    /// </summary>
    private TimeSpan sessionStatusPollingInterval;
    /// <summary>
    /// Interval between updates of other user data.
    /// If it takes longer than the interval, the next update will wait until it returns.
    /// </summary>
    private TimeSpan userInfoPollingInterval;

    /// <summary>
    /// DispatcherTimer binds to the dispatcher of the constructing thread, so the first access to
    /// Instance must happen on the UI thread.
    /// </summary>
    private SessionManager()
    {
      sessionTimeLeft = 0;
      sessionActive = false;
      blockedSites = new List<string>();
      loggedIn = false;
      startSessionEnabled = true;
      strongModeEnabled = true;
      recurringSchedulesEnabled = true;

      // These settings are nullable. When absent, MinValue keeps both polling windows closed until
      // a login or a session refreshes them.
      lastAuthenticatedTime = Properties.Settings.Default.LastAuthenticatedTime ?? DateTime.MinValue;
      lastActiveSessionTime = Properties.Settings.Default.LastActiveSessionTime ?? DateTime.MinValue;
      // Must agree with the enhanced intervals set below, because the EnhancedPollingRateEnabled
      // setter only reassigns the intervals when the value changes.
      enhancedPollingRateEnabled = true;

      ClearUsername();
      deviceID = 0;
      userID = 0;
      try {
        accountType = Properties.Settings.Default.AccountType;
      } catch (Exception ex) {
        Rollbar.Report(ex);
        accountType = "trial";
      }

      try {
        trialSessionsLeft = Properties.Settings.Default.TrialSessionsLeft;
      } catch (Exception ex) {
        Rollbar.Report(ex);
        trialSessionsLeft = 0;
      }

      proxyManager = new ProxyManager();
      // Attempt to immediately stop the proxy in case the app was unloaded without causing a proxy disconnect request.
      proxyManager.StopProxyProgram();

      authController = new AuthController();

      oauthClient = new RestClient("https://siteblocker.example/");

      SetupMixpanelTracker();

      tickTimer = new DispatcherTimer(DispatcherPriority.Normal);
      tickTimer.Tick += OnTimerTick;
      tickTimer.Interval = statusUpdateInterval;

      enhancedPollingCheckTimer = new DispatcherTimer(DispatcherPriority.Normal);
      enhancedPollingCheckTimer.Tick += CheckPollingRate;
      enhancedPollingCheckTimer.Interval = enhancedPollingCheckInterval;

      sessionStatusPollingInterval = Common.EnhancedStatusPollingInterval;
      userInfoPollingInterval = Common.EnhancedUserInfoPollingInterval;

      proxyProgramCheckTimer = new DispatcherTimer(DispatcherPriority.Normal);
      proxyProgramCheckTimer.Tick += CheckProxyPrograms;
      proxyProgramCheckTimer.Interval = proxyProgramCheckInterval;

      sessionStatusPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal);
      sessionStatusPollingTimer.Tick += PollServer;
      sessionStatusPollingTimer.Interval = sessionStatusPollingInterval;

      userInfoPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal);
      userInfoPollingTimer.Tick += UpdateUserInfo;
      userInfoPollingTimer.Interval = userInfoPollingInterval;

      userInfoUpdateTimer = new DispatcherTimer(DispatcherPriority.Normal);
      userInfoUpdateTimer.Interval = TimeSpan.FromSeconds(2);
      userInfoUpdateTimer.Tick += (sender, args) =>
      {
        // Stopping before the call makes this timer fire once per Start.
        userInfoUpdateTimer.Stop();
        UpdateUserInfo();
      };

      // LoginStatus is read through authController, so its change notices are re-raised here under
      // the same name for bindings on this object.
      this.authController.PropertyChanged += new PropertyChangedEventHandler((object s, PropertyChangedEventArgs e) =>
      {
        switch (e.PropertyName)
        {
          case "LoginStatus":
            OnPropertyChanged("LoginStatus");
            break;
        }
      });
    }

    /// <summary>
    /// Accessor for the singleton instance of SessionManager.
    /// </summary>
    public static SessionManager Instance
    {
      get
      {
        return instance;
      }
    }

    /// <summary>
    /// List of hostnames of the sites to be blocked.
    /// </summary>
    public List<string> BlockedSites
    {
      get { return blockedSites; }
      set
      {
        blockedSites = value;
        // The proxy receives the same list instance, not a copy.
        proxyManager.BlockedSites = blockedSites;
        NotifyPropertyChanged();
      }
    }

    /// <summary>
    /// Indicates whether the user is logged in or not.
    /// </summary>
    public bool LoggedIn
    {
      get { return loggedIn; }
      set
      {
        if (value != loggedIn)
        {
          loggedIn = value;
          NotifyPropertyChanged();

          // Logging out also resets the displayed name to the placeholder text.
          if (!loggedIn)
          {
            ClearUsername();
          }
        }
      }
    }

    /// <summary>
    /// Email address of the currently logged-in user.
    /// </summary>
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

    /// <summary>
    /// Device ID of this Windows device in the server's database.
    /// </summary>
    public int DeviceID
    {
      get { return deviceID; }
      set
      {
        if (value != deviceID)
        {
          deviceID = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// User ID of the currently logged-in user in the server's database.
    /// </summary>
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

    /// <summary>
    /// Type of Freedom account the user has ("premium" or "trial").
    /// </summary>
    public string AccountType
    {
      get { return accountType; }
      set
      {
        if (value != accountType)
        {
          accountType = value;
          Properties.Settings.Default.AccountType = accountType;
          Properties.Settings.Default.Save();
          NotifyPropertyChanged();
        }
      }
    }

    public int TrialSessionsLeft
    {
      get { return trialSessionsLeft; }
      set
      {
        if (value != trialSessionsLeft)
        {
          trialSessionsLeft = value;
          NotifyPropertyChanged();
          // The count is saved on every change, so the constructor can restore it on the
          // next launch.
          Properties.Settings.Default.TrialSessionsLeft = trialSessionsLeft;
          Properties.Settings.Default.Save();
        }
      }
    }

    /// <summary>
    /// Indicates whether there is an active Freedom session on the server.
    /// </summary>
    public bool SessionActive
    {
      get
      {
        return sessionActive;
      }
      set
      {
        if (value != sessionActive)
        {
          sessionActive = value;
          // The proxy follows SessionActive on every change, before the countdown timer is started
          // or stopped.
          proxyManager.ProxyEnabled(sessionActive);

          if (sessionActive)
          {
            tickTimer.Start();
            // This records when a session becomes active, not when it ends. It is saved
            // immediately so the one-day polling window survives a restart.
            lastActiveSessionTime = DateTime.Now;
            // Write out values every time the session becomes active to ensure they persist across sessions.
            Properties.Settings.Default.LastActiveSessionTime = lastActiveSessionTime;
            Properties.Settings.Default.Save();
            CheckPollingRate();
            if (AccountType == "trial")
            {
              // For trial accounts a one-shot refresh runs two seconds later, so
              // TrialSessionsLeft and AccountType come from the server after the
              // session starts.
              userInfoUpdateTimer.Start();
            }
          }
          else
          {
            tickTimer.Stop();
          }
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Amount of time left (in seconds) in the active Freedom session.
    /// </summary>
    public double SessionTimeLeft
    {
      get
      {
        return sessionTimeLeft;
      }
      set
      {
        if (value != sessionTimeLeft)
        {
          sessionTimeLeft = value;
          // Reaching zero is the only local path that ends a session. SessionActive goes false
          // first, which turns the proxy off and stops tickTimer; only then is the blocklist
          // emptied. Negative input is stored as 0.
          if (sessionTimeLeft <= 0)
          {
            sessionTimeLeft = 0;
            SessionActive = false;
            BlockedSites = new List<string>();
          }
          else if (!SessionActive && sessionTimeLeft > 0)
          {
            SessionActive = true;
          }
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Current status of the login operation.
    /// </summary>
    public string LoginStatus
    {
      get
      {
        return this.authController.LoginStatus;
      }
      set
      {
        this.authController.LoginStatus = value;
      }
    }

    /// <summary>
    /// Indicates whether there start sessions should be allowed.
    /// </summary>
    public bool StartSessionEnabled
    {
      get
      {
        return startSessionEnabled;
      }
      set
      {
        if (value != startSessionEnabled)
        {
          startSessionEnabled = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Indicates whether "Strong Mode" should be allowed.
    /// </summary>
    public bool StrongModeEnabled
    {
      get
      {
        return strongModeEnabled;
      }
      set
      {
        if (value != strongModeEnabled)
        {
          strongModeEnabled = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Indicates whether recurring schedules should be allowed.
    /// </summary>
    public bool RecurringSchedulesEnabled
    {
      get
      {
        return recurringSchedulesEnabled;
      }
      set
      {
        if (value != recurringSchedulesEnabled)
        {
          recurringSchedulesEnabled = value;
          NotifyPropertyChanged();
        }
      }
    }

    /// <summary>
    /// Indicates whether to use enhanced session and user data polling rates.
    /// </summary>
    public bool EnhancedPollingRateEnabled
    {
      get
      {
        return enhancedPollingRateEnabled;
      }
      set
      {
        if (value != enhancedPollingRateEnabled)
        {
          enhancedPollingRateEnabled = value;
          NotifyPropertyChanged();

          if (enhancedPollingRateEnabled)
          {
            sessionStatusPollingInterval = Common.EnhancedStatusPollingInterval;
            userInfoPollingInterval = Common.EnhancedUserInfoPollingInterval;
          }
          else
          {
            sessionStatusPollingInterval = Common.NormalStatusPollingInterval;
            userInfoPollingInterval = Common.NormalUserInfoPollingInterval;
          }
          // The new intervals are pushed into the running timers. Otherwise they would only apply
          // to the next request timeout.
          sessionStatusPollingTimer.Interval = sessionStatusPollingInterval;
          userInfoPollingTimer.Interval = userInfoPollingInterval;
        }
      }
    }

    /// <summary>
    /// Clears username to show the user is not logged in.
    /// </summary>
    public void ClearUsername()
    {
      Username = "Not Logged In";
    }

    /// <summary>
    /// Sends specified event and properties to Mixpanel using current configuration.
    /// </summary>
    /// <param name="eventName">The name of the event being sent</param>
    /// <param name="properties">The additional metadata that will be attached to the event</param>
    public void SendMixpanelEvent(string eventName, Dictionary<string, object> properties = null)
    {
      try
      {
        properties = properties ?? new Dictionary<string, object>();
        // Union compares whole key/value pairs. A caller key that repeats a default key with the
        // same value is merged, but with a different value ToDictionary throws, and the catch
        // below drops the event.
        var combinedProperties = mixpanelDefaultProperties.Union(properties).ToDictionary(k => k.Key, v => v.Value);
        mixpanelTracker.Track(eventName, combinedProperties);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Forces sending of any buffered events to Mixpanel immediately.
    /// </summary>
    public void FlushMixpanelEvents()
    {
      try
      {
        mixpanelTracker.Flush();
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Begin polling the server for session and user information.
    /// </summary>
    public void StartPolling()
    {
      // The first poll runs at once instead of waiting a full interval.
      PollServer();
      sessionStatusPollingTimer.Start();
      userInfoPollingTimer.Start();
      // The tick timer runs even with no session; OnTimerTick ignores ticks while SessionActive is
      // false.
      tickTimer.Start();
      enhancedPollingCheckTimer.Start();
      proxyProgramCheckTimer.Start();
    }

    /// <summary>
    /// Stop polling the server for session and user information.
    /// </summary>
    public void StopPolling()
    {
      sessionStatusPollingTimer.Stop();
      userInfoPollingTimer.Stop();
      tickTimer.Stop();
      enhancedPollingCheckTimer.Stop();
      proxyProgramCheckTimer.Stop();
    }

    public void UnloadProxy()
    {
      proxyManager.StopProxyProgram();
    }

    /// <summary>
    /// Logs the user out and releases all session and user data.
    /// </summary>
    public void SignOut()
    {
      SendMixpanelEvent("Signout Clicked in App");

      StopPolling();
      UnloadProxy();

      // Clear the session timer
      SessionTimeLeft = 0;

      // Clear the login information and revert to the login screen
      LoggedIn = false;
      // Clear out username and oauth_token persistence data
      Properties.Settings.Default.OAuthToken = string.Empty;
      Properties.Settings.Default.Username = string.Empty;

      // Clear out devices persistence data
      Properties.Settings.Default.DevicesAvailable = null;
      Properties.Settings.Default.DevicesSelected = null;

      // Clear out blocklists persistence data
      Properties.Settings.Default.BlocklistsAvailable = null;
      Properties.Settings.Default.BlocklistsSelected = null;

      // Save away the empty user and token data
      Properties.Settings.Default.Save();

      // Open our login window
      var app = System.Windows.Application.Current as App;
      app.OpenLoginWindow();
    }

    /// <summary>
    /// OAuth login function.
    /// </summary>
    /// <returns>True if successful, false otherwise.</returns>
    public bool Login(string email, string password, bool register)
    {
      if (!ValidateEmail(email))
      {
        LoginStatus = "Username is invalid";
        return false;
      }

      if (register)
      {
        LoginStatus = "Registering new user...";
        SendMixpanelEvent("Signup Clicked in App", new Dictionary<string, object>() { { "email", email } });
      }
      else
      {
        LoginStatus = "Signing in...";
      }

      LoggedIn = this.authController.OAuthLogin(email, password, register);

      if (LoggedIn)
      {
        // This is async void and returns at its first await, so the event below is sent with the
        // ids known before the server reply arrives.
        UpdateMixpanelIDFromServer();
        SendMixpanelEvent("App Logged In");

        StartPolling();

        proxyManager.StartProxyProgram(authController.OAuthAccessToken);

        // Update the UI with user data
        UpdateUserInfo();

        // Update the username. We do this from the login andle to properly handle registration
        Username = email;

        // Encrypt and save the oauth token
        var encryptedOAuthToken = AESThenHMAC.SimpleEncryptWithPassword(authController.OAuthAccessToken, OAuthTokenPassword);
        Properties.Settings.Default.OAuthToken = encryptedOAuthToken;
        Properties.Settings.Default.Username = email;

        // A fresh login opens the three-day authentication window. The check below then switches
        // to enhanced polling at once.
        lastAuthenticatedTime = DateTime.Now;
        Properties.Settings.Default.LastAuthenticatedTime = lastAuthenticatedTime;

        Properties.Settings.Default.Save();

        CheckPollingRate();
        ShowTrialSessionsLeftForTrialUsers();
      }

      return LoggedIn;
    }

    /// <summary>
    /// OAuth token login function.
    /// </summary>
    public void LoginWithOAuthToken(string oauthToken, string email)
    {
      // The token must be in place before the calls below, because UpdateMixpanelIDFromServer,
      // UpdateUserInfo, PollServer (through StartPolling) and the proxy all read it for their
      // requests.
      this.authController.OAuthAccessToken = oauthToken;

      UpdateMixpanelIDFromServer();
      SendMixpanelEvent("App Logged In");

      // Update the UI with user data
      UpdateUserInfo();

      // Update the username
      Username = email;

      // Update our logged-in status
      LoggedIn = true;

      StartPolling();
      proxyManager.StartProxyProgram(authController.OAuthAccessToken);
      ShowTrialSessionsLeftForTrialUsers();
    }

    private void ShowTrialSessionsLeftForTrialUsers()
    {
      if (AccountType == "trial")
      {
        TrialAlert.ShowLaunchAlert(TrialSessionsLeft);
      }
    }

    /// <summary>
    /// Validate the email address format.
    /// </summary>
    /// <param name="email">Email to validate</param>
    /// <returns>True if email is valid, false otherwise.</returns>    
    private bool ValidateEmail(string email)
    {
      var match = System.Text.RegularExpressions.Regex.Match(email, @".+@.+\..{2,}");
      return match.Success;
    }

    /// <summary>
    /// Prepare the singleton Mixpanel tracker object.
    /// </summary>
    private void SetupMixpanelTracker()
    {
      mixpanelTracker = new MixpanelTracker("MIXPANEL_TOKEN_PLACEHOLDER");

      // Add default properties to be sent with all Mixpanel events.
      mixpanelDefaultProperties = new Dictionary<string, object>();
      string distinctID = "";
      try
      {
        distinctID = Properties.Settings.Default.MixpanelID;
      }
      catch (Exception)
      {
        distinctID = "";
      }
      // With no saved ID, the authentication controller's device identifier is used until the
      // server supplies a user id.
      if (distinctID == "")
      {
        distinctID = this.authController.UniqueIdentifier();
      }
      mixpanelDefaultProperties["distinct_id"] = distinctID;
      string deviceID;
      try
      {
        deviceID = Properties.Settings.Default.DeviceID;
        if (deviceID != "")
        {
          mixpanelDefaultProperties["device_id"] = deviceID;
        }
      }
      catch (Exception) { }
      mixpanelDefaultProperties["ip"] = 1;  // This will cause Mixpanel's server to use the request's IP
      mixpanelDefaultProperties["$os"] = "Windows";
      mixpanelDefaultProperties["$os_version"] = Environment.OSVersion.Version.ToString();
      var thisExe = System.Reflection.Assembly.GetExecutingAssembly();
      var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(thisExe.Location).FileVersion;
      mixpanelDefaultProperties["$app_release"] = fileVersion;
    }

    /// <summary>
    /// Get the Mixpanel ID from the user's persisted device information.
    /// </summary>
    /// <param name="sender">Object that initiates the event.</param>
    /// <param name="e">Additional event information.</param>
    private async void UpdateMixpanelIDFromServer(object sender = null, EventArgs e = null)
    {
      // Get the session information from the server asynchronously so as to not lock the UI while we're waiting
      var request = new RestRequest(FreedomInfoPath, RestSharp.Method.POST);
      request.Timeout = 5000; // 5 seconds
      request.AddHeader("Authorization", "Bearer " + authController.OAuthAccessToken);

      // The blocking Execute runs on the thread pool. When started on the dispatcher thread, the
      // code after the await resumes there, so property changes are raised on the UI thread.
      IRestResponse response = await Task.Run(() => oauthClient.Execute(request));

      var deserializer = new JsonDeserializer();

      if (response.StatusCode == System.Net.HttpStatusCode.OK)
      {
        try
        {
          var deviceInfo = deserializer.Deserialize<DeviceInfo>(response);

          // Server ids replace the locally generated ones and are saved, so SetupMixpanelTracker
          // picks them up on the next launch. A missing key throws and is caught, keeping the
          // previous ids.
          var mixpanelID = deviceInfo.device["user_id"].ToString();
          var deviceID = deviceInfo.device["id"].ToString();
          mixpanelDefaultProperties["distinct_id"] = mixpanelID;
          mixpanelDefaultProperties["device_id"] = deviceID;
          Properties.Settings.Default.MixpanelID = mixpanelID;
          Properties.Settings.Default.DeviceID = deviceID;
          Properties.Settings.Default.Save();
          // Don't bother updating UI with info as we'll be doing that again shortly.
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Get user information from the server.
    /// </summary>
    /// <param name="sender">Object that initiates the event.</param>
    /// <param name="e">Additional event information.</param>
    private async void UpdateUserInfo(object sender = null, EventArgs e = null)
    {
      // Get the session information from the server asynchronously so as to not lock the UI while we're waiting
      var request = new RestRequest(FreedomInfoPath, RestSharp.Method.POST);
      request.Timeout = 5000; // 5 seconds
      request.AddHeader("Authorization", "Bearer " + authController.OAuthAccessToken);

      IRestResponse response = await Task.Run(() => oauthClient.Execute(request));

      var deserializer = new JsonDeserializer();

      if (response.StatusCode == System.Net.HttpStatusCode.OK)
      {
        try
        {
          // Deserialize into raw dictionary to see if new feature data fields sent from server
          var rawData = deserializer.Deserialize<Dictionary<string,object>>(response);
          var deviceInfo = deserializer.Deserialize<DeviceInfo>(response);

          // A missing id, or one not boxed as a long, yields 0. The long-to-int cast is unchecked,
          // so an out-of-range value wraps instead of throwing.
          DeviceID = (int)(deviceInfo.device.TryGetValue("id", out object idObject) ? (idObject is long ? (long)idObject : 0) : 0);
          UserID = (int)(deviceInfo.device.TryGetValue("user_id", out object userIdObject) ? (userIdObject is long ? (long)userIdObject : 0) : 0);
          AccountType = deviceInfo.account_type;
          TrialSessionsLeft = deviceInfo.trial_sessions_left;
          // The presence of a "features" key selects the response format. Within it, a feature
          // that is missing or not a bool is treated as disabled.
          if (rawData.ContainsKey("features"))
          {
            // Features parameter exists in JSON, so this is the new server deployment
            StartSessionEnabled = deviceInfo.features.TryGetValue("start_session", out object startSessionObject) ? (startSessionObject is bool ? (bool)startSessionObject : false) : false;
            StrongModeEnabled = deviceInfo.features.TryGetValue("strong_mode", out object strongModeObject) ? (strongModeObject is bool ? (bool)strongModeObject : false) : false;
            RecurringSchedulesEnabled = deviceInfo.features.TryGetValue("recurring_schedules", out object recurringSchedulesObject) ? (recurringSchedulesObject is bool ? (bool)recurringSchedulesObject : false) : false;
          }
          else
          {
            // Features parameter doesn't exist, so this is presumably the old server deployment.
            if (String.Equals(deviceInfo.account_type, "trial"))
            {
              var trialActive = deviceInfo.trial_days_left > 0;
              StartSessionEnabled = trialActive;
              StrongModeEnabled = trialActive;
              RecurringSchedulesEnabled = trialActive;
            }
            else if (String.Equals(deviceInfo.account_type, "premium"))
            {
              StartSessionEnabled = true;
              StrongModeEnabled = true;
              RecurringSchedulesEnabled = true;
            }
          }
          // Reached only when every step above succeeds. Any exception skips this call and leaves
          // earlier assignments in place.
          proxyManager.SendProxyProgramBlocklist();
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Get session status information from the server.
    /// </summary>
    /// <param name="sender">Object that initiates the event.</param>
    /// <param name="e">Additional event information.</param>
    public async void PollServer(object sender = null, EventArgs e = null)
    {
      // Get the session information from the server asynchronously so as to not lock the UI while we're waiting
      var request = new RestRequest(FreedomStatusPath, RestSharp.Method.POST);
      // The timeout tracks the current polling interval in whole seconds. For example, a 2.5 s
      // interval gives 2000 ms. It is recomputed on every poll, so a rate change takes effect on
      // the next request.
      request.Timeout = 1000 * (int)sessionStatusPollingInterval.TotalSeconds;
      request.AddHeader("Authorization", "Bearer " + authController.OAuthAccessToken);

      // Same threading as UpdateUserInfo: the request is off the UI thread, and the result is
      // applied back on the dispatcher when polling was started there.
      IRestResponse response = await Task.Run(() => oauthClient.Execute(request));

      var deserializer = new JsonDeserializer();

      // Only OK and Unauthorized change state. Any other status, including a timed-out request,
      // leaves the session as it was, so the local countdown keeps running until the next
      // successful poll.
      switch (response.StatusCode)
      {
        case System.Net.HttpStatusCode.OK:
          var sessionStatus = deserializer.Deserialize<SessionStatus>(response);
          SessionTimeLeft = sessionStatus.duration;
          // The countdown is anchored to GetTickCount64 rather than the wall clock, so changing
          // the system time does not shift the end. The fractional part of the duration is
          // dropped: a duration of 90.7 gives an end 90000 ms after now. SessionTimeLeft is
          // assigned first because its setter may activate the session and start tickTimer.
          sessionEndTickCount = GetTickCount64() + ((long)SessionTimeLeft) * 1000;
          BlockedSites = sessionStatus.enabled_uris;
          break;
        case System.Net.HttpStatusCode.Unauthorized:
          // Log this user out since they are no longer valid
          SignOut();
          break;
      }
    }

    /// <summary>
    /// Update the local session countdown timer.
    /// </summary>
    private void OnTimerTick(object sender, EventArgs e)
    {
      if (SessionActive)
      {
        // Whole seconds by integer division, re-read every 0.5 s. For example, 4500 ms remaining
        // gives 4, and 999 ms gives 0, which ends the session through the SessionTimeLeft setter.
        // A past end tick gives a negative value, which the setter clamps to 0.
        SessionTimeLeft = (sessionEndTickCount - GetTickCount64()) / 1000;
        // The countdown reaching 0 ended the session; a sign-out ends it elsewhere.
        if (!SessionActive && AccountType == "trial")
        {
          TrialAlert.ShowSessionCompleteAlert(TrialSessionsLeft);
        }
      }
    }

    /// <summary>
    /// Check whether enhanced polling rate is allowed.
    /// </summary>
    /// <param name="sender">Object that initiates the event.</param>
    /// <param name="e">Additional event information.</param>
    private void CheckPollingRate(object sender = null, EventArgs e = null)
    {
      var now = DateTime.Now;
      var timeSinceLastAuthentication = now.Subtract(lastAuthenticatedTime);
      var timeSinceLastActiveSession = now.Subtract(lastActiveSessionTime);
      // Enhanced polling stays on if either window holds. For example, authenticated 4 days ago
      // but a session active 20 hours ago gives enabled. Times left at DateTime.MinValue make both
      // spans huge, so neither window holds.
      EnhancedPollingRateEnabled = (timeSinceLastAuthentication < maxLastAuthenticationTime) || (timeSinceLastActiveSession < maxLastActiveSessionTime);
    }

    /// <summary>
    /// Check whether to reset proxy state.
    /// </summary>
    /// <param name="sender">Object that initiates the event.</param>
    /// <param name="e">Additional event information.</param>
    private void CheckProxyPrograms(object sender = null, EventArgs e = null)
    {
      proxyManager.CheckProxyStatus(authController.OAuthAccessToken);
    }

    /// <summary>
    /// Send notification that a property has changed.
    /// </summary>
    /// <param name="propertyName">The property that changed.</param>
    private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Takes an explicit name because forwarded notices cannot rely on CallerMemberName.
    /// </summary>
    private void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
  }

  /// <summary>
  /// Property names match the JSON field names so the deserializer can map them. duration and
  /// poll_interval_v2 are in seconds, and a missing poll_interval_v2 leaves the current intervals
  /// as they are.
  /// </summary>
  public class SessionStatus {
    public int duration { get; set; }
    public List<string> enabled_uris { get; set; }
    public string status { get; set; }
    public int? poll_interval_v2 { get; set; }
  }

  public class DeviceInfo {
    public string account_type { get; set; }
    public Dictionary<string, object> device { get; set; }
    public string email { get; set; }
    public string status { get; set; }
    public int trial_sessions_left { get; set; }
    public int trial_days_left { get; set; }
    public Dictionary<string, object> features { get; set; }
  }

  public class SingleInstanceManager : WindowsFormsApplicationBase {
    private App application;
    private ReadOnlyCollection<string> commandLine;

    public SingleInstanceManager() {
      this.IsSingleInstance = true;
    }

    /// <summary>
    /// The WPF application runs its own loop here. Returning false stops the base class from
    /// starting a second one after Run returns.
    /// </summary>
    protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs eventArgs) {
      commandLine = eventArgs.CommandLine;
      application = new App();
      application.Run();

      return false;
    }

    /// <summary>
    /// A second launch does not start another copy. Its command line is handed to this
    /// instance, which activates the existing window.
    /// </summary>
    protected override void OnStartupNextInstance(StartupNextInstanceEventArgs eventArgs) {
      // gets called when the application is opened a second time

      base.OnStartupNextInstance(eventArgs);
      commandLine = eventArgs.CommandLine;
      application.Activate();
    }
  }
}
