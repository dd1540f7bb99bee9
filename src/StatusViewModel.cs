/*
 * Backs the tray icon's context menu: StatusViewModel mirrors the shared SessionManager and a
 * StartSessionViewModel it creates, re-raising their change notifications under its own property
 * names so bound menu items refresh. The constructor reads saved settings, reconciles the per-user
 * Run registry entry with the saved run-on-startup flag, sets the initial visibility of menu items
 * and subscribes to both sources. Most properties are computed from SessionManager on every get,
 * while the settable options write through to application settings and, for run-on-startup, to the
 * registry. Each command property builds a new DelegateCommand on every get, which opens a window,
 * alert or web page, or calls into SessionManager.
 */
namespace FreedomPlatform
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using Microsoft.Win32;

    /// <summary>
    /// ViewModel for the status icon context-menu
    /// </summary>
    class StatusViewModel : INotifyPropertyChanged
    {
        // MARK: Instance variables
        private SessionManager sessionManager = SessionManager.Instance;
        /// <summary>
        /// Created in the constructor and handed the session manager's auth controller; this class
        /// sets its StartSessionEnabled and forwards that property's change notifications.
        /// </summary>
        private StartSessionViewModel startSessionViewModel;
        private bool runOnStartup;
        private bool strongModeEnabled;
        /// <summary>
        /// False only while strong mode is on and a session is active; exposed as
        /// StrongModeItemsEnabled for binding.
        /// </summary>
        private bool strongModeItemsEnabled;
        /// <summary>
        /// Visibility of the sync menu item, the inverse of the enhanced polling flag.
        /// </summary>
        private Visibility syncFreedomVisible;
        private Visibility activateSchedulingVisible;
        private Visibility upgradeAccountVisible;

        // MARK: View Model Initializer
        public StatusViewModel()
        {
            startSessionViewModel = new StartSessionViewModel();
            // The child view model shares the session manager's auth controller instead of holding
            // its own.
            startSessionViewModel.authController = sessionManager.authController;

            // Initialize the "Run on Startup" boolean
            runOnStartup = Properties.Settings.Default.RunOnStartup;

            // Confirm that the current Registry key for run on startup is consistent with the property
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            // Only the presence of the app's value under the Run key is checked, not the path it
            // holds.
            bool freedomRunsOnStartup = rk.GetValue("Freedom") != null;
            rk.Close();
            // The saved setting wins: when the registry disagrees, SetRunOnStartup rewrites the
            // registry (and saves the setting again) to match it.
            if (runOnStartup != freedomRunsOnStartup)
            {
                SetRunOnStartup(runOnStartup);
            }
            //On the app load, if Enhanced Polling is enabled, turn off (=Collapse) the sync freedom button from the system tray
            //Else show the button.
            syncFreedomVisible = sessionManager.EnhancedPollingRateEnabled ? Visibility.Collapsed : Visibility.Visible;
            //On the app load, always collapse the Activate scheduling button
            activateSchedulingVisible = Visibility.Collapsed;
            upgradeAccountVisible = Visibility.Collapsed;
            // Any exception while reading the saved option falls back to strong mode off.
            try 
            {
                strongModeEnabled = Properties.Settings.Default.StrongModeEnabled;
            }
            catch (Exception)
            {
                strongModeEnabled = false;
            }
            // Starts unlocked regardless of strong mode or session state; it is recomputed on the
            // next SessionActive change or StrongModeEnabled set.
            strongModeItemsEnabled = true;

            // Subscribe to changes in the underlying state of the Session Manager
            sessionManager.PropertyChanged += (s, e) =>
            {
                // Dispatches on the source property name; each case raises the view-model
                // properties derived from it, several at once for SessionActive.
                switch (e.PropertyName)
                {
                    case "SessionActive":
                        OnPropertyChanged("SessionActive");
                        OnPropertyChanged("SessionActiveText");
                        OnPropertyChanged("SessionActiveColor");
                        OnPropertyChanged("StatusIconPath");
                        OnPropertyChanged("FreedomStatus");

                        // Menu items are locked only when strong mode is on and a session has just
                        // become active; otherwise they are unlocked.
                        if (strongModeEnabled)
                        {
                            StrongModeItemsEnabled = !SessionActive;
                        }
                        else
                        {
                            StrongModeItemsEnabled = true;
                        }

                        // Starting a session is allowed only when logged in and no session is
                        // running; the same rule is recomputed on LoggedIn.
                        startSessionViewModel.StartSessionEnabled = sessionManager.LoggedIn && !sessionManager.SessionActive;

                        var app = System.Windows.Application.Current as App;
                        // Show balloon everytime a session starts or ends
                        app.Dispatcher.Invoke(() =>
                        {
                            var balloon = new FreedomStatusPopup();
                            // The custom balloon fades in and closes after 4000 milliseconds.
                            app.notifyIcon.ShowCustomBalloon(balloon, System.Windows.Controls.Primitives.PopupAnimation.Fade, 4000);
                        });

                        break;
                    case "SessionTimeLeft":
                        OnPropertyChanged("SessionTimeLeft");
                        OnPropertyChanged("FreedomStatus");
                        break;
                    case "BlockedSites":
                        OnPropertyChanged("NumberOfSitesBlocked");
                        break;
                    case "LoggedIn":
                        OnPropertyChanged("LoggedInText");
                        startSessionViewModel.StartSessionEnabled = sessionManager.LoggedIn && !sessionManager.SessionActive;
                        break;
                    case "Username":
                        OnPropertyChanged("Username");
                        break;
                    case "StrongModeEnabled":
                        // Only a switch-off is mirrored: losing the feature forces the local
                        // option off, saves it and unlocks the items, while a switch-on leaves the
                        // user's local choice as it is.
                        if (!sessionManager.StrongModeEnabled)
                        {
                            strongModeEnabled = false;
                            Properties.Settings.Default.StrongModeEnabled = strongModeEnabled;
                            Properties.Settings.Default.Save();
                            StrongModeItemsEnabled = true;
                            OnPropertyChanged("StrongModeEnabled");
                        }
                        break;
                    case "RecurringSchedulesEnabled":
                        OnPropertyChanged("RecurringSchedulesEnabled");
                        // With recurring schedules available both upsell items are hidden; without
                        // them both are shown. They start collapsed until this event first
                        // arrives.
                        if (sessionManager.RecurringSchedulesEnabled)
                        {
                            ActivateSchedulingVisible = Visibility.Collapsed;
                            UpgradeAccountVisible = Visibility.Collapsed;
                        }
                        else
                        {
                            ActivateSchedulingVisible = Visibility.Visible;
                            UpgradeAccountVisible = Visibility.Visible;
                        }
                        break;
                    case "EnhancedPollingRateEnabled":
                        // The manual sync item is hidden while enhanced polling is on, matching
                        // the rule used at start-up.
                        if (sessionManager.EnhancedPollingRateEnabled)
                        {
                            SyncFreedomVisible = Visibility.Collapsed;           
                        }
                        else
                        {
                            SyncFreedomVisible = Visibility.Visible;
                        }
                        break;
                    default:
                        break;
                }
            };

            // Only StartSessionEnabled is forwarded, keeping the menu's Start item in step with
            // the child view model.
            startSessionViewModel.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "StartSessionEnabled":
                        OnPropertyChanged("StartSessionEnabled");
                        break;
                    default:
                        break;
                }
            };
        }
        
        // MARK: Getters and Setters
        public string FreedomStatus
        {
            get
            {
                // When active a second line gives the remaining time; for example 1500 seconds
                // left yields "Time Left: 00:25:00".
                if (SessionActive)
                {
                    return "Freedom is " + SessionActiveText + "\nTime Left: " + SessionTimeLeft;
                }
                else
                {
                    return "Freedom is " + SessionActiveText;
                }
            }
        }

        public Visibility SyncFreedomVisible
        {
            get
            {
                return syncFreedomVisible;
            }
            // These setters raise the notification on every assignment, even when the value has
            // not changed.
            set
            {
                syncFreedomVisible = value;
                this.NotifyPropertyChanged("SyncFreedomVisible");
            }
        }

        public Visibility ActivateSchedulingVisible
        {
            get
            {
                return activateSchedulingVisible;
            }
            set
            {
                activateSchedulingVisible = value;
                this.NotifyPropertyChanged("ActivateSchedulingVisible");
            }
        }

        public Visibility UpgradeAccountVisible
        {
            get
            {
                return upgradeAccountVisible;
            }
            set
            {
                upgradeAccountVisible = value;
                this.NotifyPropertyChanged("UpgradeAccountVisible");
            }
        }

        // MARK: Boilerplate for updating the UI
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName would supply the calling member's name, but every call in this class
        /// passes the name explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Same behaviour as NotifyPropertyChanged; used for properties derived from the session
        /// manager, which have no setter here.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        // MARK: SessionManager Wrappers
        public string LoggedInText
        {
            get
            {
                // The text names the action the item performs: "Sign Out" while logged in.
                return sessionManager.LoggedIn ? "Sign Out" : "Sign In";
            }
        }

        public string Username
        {
            get
            {
                return sessionManager.Username;
            }
        }

        public bool SessionActive
        {
            get
            {
                return sessionManager.SessionActive;
            }
        }

        public string SessionActiveText
        {
            get
            {
                return SessionActive ? "Active" : "Inactive";
            }
        }

        public string SessionActiveColor
        {
            get
            {
                // Green while a session is active, red otherwise.
                return SessionActive ? "#009900" : "#ff0000";
            }
        }

        public string SessionTimeLeft
        {
            get
            {
                // The remaining time is treated as whole seconds; TimeSpan formats 3725 as
                // "01:02:05", and 90000 as "1.01:00:00" once it passes a day.
                TimeSpan t = new TimeSpan(0, 0, Convert.ToInt32(sessionManager.SessionTimeLeft));
                return t.ToString();
            }
        }

        public int NumberOfSitesBlocked
        {
            get
            {
                // Counted on each get; the BlockedSites case in the constructor raises the change.
                return sessionManager.BlockedSites.Count;
            }
        }

        // MARK: StatusViewModel-Specific Getters and Setters
        public bool RunOnStartup
        {
            get
            {
                return runOnStartup;
            }
            set
            {
                // The setter writes through to settings and the registry before notifying.
                runOnStartup = value;
                SetRunOnStartup(runOnStartup);
                NotifyPropertyChanged("RunOnStartup");
            }
        }

        public bool StrongModeEnabled
        {
            get
            {
                return strongModeEnabled;
            }
            set
            {
                // Without the feature on the account the request is forced to false and an upgrade
                // alert is shown; the false value is still saved and notified, so a bound toggle
                // returns to off.
                if (!sessionManager.StrongModeEnabled)
                {
                    value = false;
                    BlockedFeatureAlert.ShowUpgradeAlert("Strong Mode", "disable quitting during a session");
                }
                strongModeEnabled = value;
                Properties.Settings.Default.StrongModeEnabled = strongModeEnabled;
                Properties.Settings.Default.Save();

                // Items are locked only if strong mode ended up on and a session is running right
                // now.
                StrongModeItemsEnabled = !(strongModeEnabled && sessionManager.SessionActive);
                NotifyPropertyChanged("StrongModeEnabled");
            }
        }

        public bool StrongModeItemsEnabled
        {
            get
            {
                return strongModeItemsEnabled;
            }
            set
            {
                strongModeItemsEnabled = value;
                NotifyPropertyChanged("StrongModeItemsEnabled");
            }
        }

        public bool StartSessionEnabled
        {
            get
            {
                return startSessionViewModel.StartSessionEnabled;
            }
        }

        /// <summary>
        /// Returns the image for the Taskbar Icon to be displayed
        /// </summary>
        public ImageSource StatusIconPath
        {
            get
            {
                // The same icon is returned in every state, although StatusIconPath is still
                // re-raised on each SessionActive change.
                string iconPath = "freedom_outline.ico";
                // A pack URI resolves to a resource in the application's Images folder; a new
                // image source is built on every get.
                return (ImageSource)new ImageSourceConverter().ConvertFromString(@"pack://application:,,,/Images/" + iconPath);
            }
        }

        /// <summary>
        /// Sets the app to run on startup from the context-menu (and updates the Registry accordingly)
        /// </summary>
        /// <param name="startup">whether or not to run on startup</param>
        private void SetRunOnStartup(bool startup)
        {
            // The setting is saved first, then the value under the current user's Run key is
            // written or deleted to match.
            Properties.Settings.Default.RunOnStartup = startup;
            Properties.Settings.Default.Save();

            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (startup)
            {
                // The executable path is wrapped in quotes so that a path containing spaces is
                // read as a single command.
                rk.SetValue("Freedom", "\"" + Assembly.GetExecutingAssembly().Location + "\"");
            }
            else
            {
                // Passing false means no exception is thrown when the value is already absent.
                rk.DeleteValue("Freedom", false);
            }
            rk.Close();
        }

        // MARK: Command Buttons
        public ICommand ShowAboutWindowCommand
        {
            get
            {
                return new DelegateCommand(ShowAboutWindow);
            }
        }

        private void ShowAboutWindow(object state)
        {
            // Want to display the MessageBox even though we don't have a visible main application window
            Window window = new Window();
            // A 1x1 transparent window at the top-left corner, hidden from the taskbar, serves as
            // the message box owner.
            window.AllowsTransparency = true;
            window.Background = Brushes.Transparent;
            window.WindowStyle = WindowStyle.None;
            window.Top = 0;
            window.Left = 0;
            window.Width = 1;
            window.Height = 1;
            window.ShowInTaskbar = false;
            window.Show();

            // Determine current version of the app
            Assembly assembly = Assembly.GetExecutingAssembly();
            // The version shown is the file version resource of the executing assembly's file.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
            string version = fvi.FileVersion;

            // Show message box
            string messageBoxText = "Version " + version + "\n\nCopyright © Portal.example 2015";
            MessageBox.Show(window, messageBoxText, "About Freedom", MessageBoxButton.OK);
        }

        public ICommand ShowBlockedSitesWindowCommand
        {
            get
            {
                return new DelegateCommand(ShowBlockedSitesWindow);
            }
        }

        private void ShowBlockedSitesWindow(object state)
        {
            BlockedSitesWindow blockedSitesWindow = new BlockedSitesWindow();
            // The window binds to this view model, while the blocked-site list is passed in
            // separately.
            blockedSitesWindow.DataContext = this;
            blockedSitesWindow.SetBlockedSitesList(sessionManager.BlockedSites);
            blockedSitesWindow.Show();
        }

        public ICommand QuitCommand
        {
            get
            {
                return new DelegateCommand(s =>
                {
                    // Shutdown runs only inside the alert's callback, that is, once the user
                    // confirms quitting.
                    SignOutAlert.ShowQuitAlert(() =>
                    {
                        Application.Current.Shutdown();
                    });
                });
            }
        }

        public ICommand ManageFreedomCommand
        {
            get
            {
                return new DelegateCommand(s =>
                {
                    // An analytics event is sent first; the manage page then opens through the
                    // shell's handler for the URL.
                    sessionManager.SendMixpanelEvent("Manage Freedom Clicked in App", null);
                    Process.Start("https://portal.example/manage");
                });
            }
        }

        public ICommand CheckForUpdatesCommand
        {
            get
            {
                return new DelegateCommand(CheckForUpdates);
            }
        }

        private void CheckForUpdates(object state)
        {
            // The updater is looked for beside the app, whatever the current directory. If it is
            // not found there, the command does nothing.
            string updaterPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Common.updaterPath);
            if (System.IO.File.Exists(updaterPath))
            {
                var proc = Process.Start(updaterPath, "/checknow");
                // Close releases only this process handle; the started updater keeps running on
                // its own.
                proc.Close();
            }
        }

        public ICommand ShowLoginWindowCommand
        {
            get
            {
                return new DelegateCommand(ShowLoginWindow);
            }
        }

        private void ShowLoginWindow(object state)
        {
            // One menu item toggles sign-in: it signs out, once confirmed, when signed in, otherwise it
            // opens the login window.
            if (sessionManager.LoggedIn)
            {
                SignOutAlert.ShowSignOutAlert(sessionManager.SignOut);
            }
            else
            {
                var app = System.Windows.Application.Current as App;
                app.OpenLoginWindow();
            }
        }

        private void RedirectToUpgradePage(string menuItemName)
        {
            // Worked example: "Upgrade Account" becomes the event "Upgrade Account Clicked", sent
            // with Source "Menu Bar". The upgrade page is then opened with that name escaped as
            // utm_content (the space becomes %20) and the app's file version as utm_campaign.
            string eventName = menuItemName + " Clicked";
            var evt = new Dictionary<string, Object>();
            evt["Source"] = "Menu Bar";
            sessionManager.SendMixpanelEvent(eventName, evt);
            var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            string utmTags = String.Format("?utm_source=desktop&utm_medium=win&utm_content={0}&utm_campaign={1}", Uri.EscapeUriString(eventName), version);
            Process.Start("https://portal.example/upgrade" + utmTags);
        }

        public ICommand SyncFreedomCommand
        {
            get
            {
                return new DelegateCommand(s => {
                    // PollServer is called directly with null for both arguments; afterwards the
                    // child view model refreshes its device and blocklist information.
                    sessionManager.PollServer(null, null);
                    startSessionViewModel.UpdateDeviceAndBlocklistInfo();
                });
            }
        }
        public ICommand ActivateSchedulingCommand
        {
            get
            {
                return new DelegateCommand(s =>
                {
                    RedirectToUpgradePage("Activate Scheduling");
                });
            }
        }
        public ICommand UpgradeAccountCommand
        {
            get
            {
                return new DelegateCommand(s =>
                {
                    RedirectToUpgradePage("Upgrade Account");
                });
            }
        }
        public ICommand ScheduleSessionCommand
        {
            get
            {
                return new DelegateCommand(s =>
                {
                    // Scheduling opens the manage page only when recurring schedules are
                    // available; otherwise an upgrade alert is shown instead.
                    if (sessionManager.RecurringSchedulesEnabled)
                    {
                        sessionManager.SendMixpanelEvent("Schedule Session Clicked in App", null);
                        Process.Start("https://portal.example/manage");
                    }
                    else
                    {
                        BlockedFeatureAlert.ShowUpgradeAlert("Schedule a Session", "schedule a session");
                    }
                });
            }
        }
    }
}
