/*
 * Builds the tray's start-session submenu from a saved list of recent session lengths and, when
 * one is picked, posts an immediate one-off session for the chosen devices and blocklists. The
 * constructor finds "StartSessionMenuItem" in the tray ContextMenu resource and fills it, then
 * creates the device and blocklist selection view models whose SelectedItems it reads. Picking a
 * length runs StartSession, which checks the feature flag and both selections, moves the length to
 * the end of the saved list, rebuilds the menu and sends the request. authController is public and
 * is read when a request is sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RestSharp;

namespace FreedomPlatform
{
    class StartSessionViewModel : INotifyPropertyChanged
    {
        #region Class Variables

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Assigned from outside; SendStartSessionRequest reads its access token.
        /// </summary>
        public AuthController authController;

        private SessionManager sessionManager = SessionManager.Instance;
        private bool startSessionEnabled;
        /// <summary>
        /// Found by name in the constructor and refilled by every UpdateStartSessionMenu call.
        /// </summary>
        private MenuItem startSessionMenuItem;
        private MenuItem customLengthMenuItem;
        private DeviceSelectionViewModel deviceSelectionViewModel;
        private BlocklistSelectionViewModel blocklistSelectionViewModel;

        #endregion

        #region Initialization

        public StartSessionViewModel()
        {
            // Created before the menu lookup, because UpdateStartSessionMenu appends it at the end
            // of the submenu.
            customLengthMenuItem = new MenuItem();
            customLengthMenuItem.Header = "Custom Length...";
            customLengthMenuItem.Command = AddCustomTimeCommand;

            var freedomMenu = Application.Current.FindResource("FreedomTrayMenu") as ContextMenu;
            foreach (Object menuItemObject in freedomMenu.Items)
            {
                if (menuItemObject.GetType() == typeof(MenuItem))
                {
                    // Find parent menu item
                    var parentMenuItem = menuItemObject as MenuItem;
                    if (parentMenuItem.Name == "StartSessionMenuItem")
                    {
                        startSessionMenuItem = parentMenuItem;
                        UpdateStartSessionMenu();
                    }
                }
            }
            startSessionEnabled = false;

            // The device view model's constructor also searches the tray menu and subscribes to
            // the session manager.
            deviceSelectionViewModel = new DeviceSelectionViewModel();
            blocklistSelectionViewModel = new BlocklistSelectionViewModel();
        }

        public bool StartSessionEnabled
        {
            get
            {
                return startSessionEnabled;
            }

            set
            {
                startSessionEnabled = value;
                // Turning this off closes the first open custom length window, if one exists.
                if (!startSessionEnabled)
                {
                    if (Application.Current.Windows.OfType<CustomSessionLengthWindow>().Any())
                    {
                        var customLengthWindow = Application.Current.Windows.OfType<CustomSessionLengthWindow>().First();
                        customLengthWindow.Close();
                    }
                }
                NotifyPropertyChanged("StartSessionEnabled");
            }
        }

        /// <summary>
        /// Both calls return before their requests finish.
        /// </summary>
        public void UpdateDeviceAndBlocklistInfo()
        {
            blocklistSelectionViewModel.UpdateBlocklistInfo();
            deviceSelectionViewModel.UpdateDeviceInfo();
        }

        #endregion

        #region Model Actions

        /// <summary>
        /// The stored order runs from oldest to newest, and the last entry is shown as "Last Used".
        /// The defaults apply when nothing has been saved or the setting cannot be read.
        /// </summary>
        private List<int> RecentSessionTimes()
        {
            var recentSessionDurations = new List<int>();
            ArrayList recentSessionDurationSetting = null;

            try
            {
                // The try covers only reading the setting; the loop below unboxes each entry as
                // int outside it.
                recentSessionDurationSetting = Properties.Settings.Default.RecentSessionTimesUsed;
            }
            catch (Exception) { }

            if (recentSessionDurationSetting == null)
            {
                // With these defaults 2 is last and shows as "Last Used", and the other four sort
                // to 15, 25, 30, 60.
                recentSessionDurations = new List<int> { 15, 25, 30, 60, 2 };
            }
            else
            {
                foreach (int duration in recentSessionDurationSetting)
                {
                    recentSessionDurations.Add(duration);
                }
            }
            return recentSessionDurations;
        }

        /// <summary>
        /// Layout: the last saved length marked "Last Used", a separator, the other lengths in
        /// ascending order, a separator, then the custom length entry. Each item's CommandParameter
        /// is its length in minutes.
        /// </summary>
        public void UpdateStartSessionMenu()
        {
            var recentSessionDurations = RecentSessionTimes();

            startSessionMenuItem.Items.Clear();

            var menuItem = new MenuItem();
            // Last() throws if the saved list is empty.
            var mostRecent = recentSessionDurations.Last();
            menuItem.Header = FormatTime(mostRecent) + " (Last Used)";
            menuItem.Command = StartSessionCommand;
            menuItem.CommandParameter = mostRecent;
            startSessionMenuItem.Items.Add(menuItem);

            startSessionMenuItem.Items.Add(new Separator());

            // Sorts all but the final element, which is already shown as Last Used and is excluded
            // from the loop: [30, 15, 60, 25, 45] gives "45 minutes (Last Used)" followed by 15,
            // 25, 30, 60.
            recentSessionDurations.Sort(0, recentSessionDurations.Count - 1, null);
            for (int i = 0; i < recentSessionDurations.Count - 1; i++)
            {
                menuItem = new MenuItem();
                int duration = recentSessionDurations[i];
                menuItem.Header = FormatTime(duration);
                menuItem.Command = StartSessionCommand;
                menuItem.CommandParameter = duration;
                startSessionMenuItem.Items.Add(menuItem);
            }

            startSessionMenuItem.Items.Add(new Separator());
            startSessionMenuItem.Items.Add(customLengthMenuItem);
        }

        public ICommand StartSessionCommand
        {
            get
            {
                return new DelegateCommand(this.StartSession);
            }
        }

        /// <summary>
        /// The checks run in order: feature flag, closing any custom length window, null parameter,
        /// devices, then blocklists.
        /// </summary>
        private void StartSession(object state)
        {
            if (!sessionManager.StartSessionEnabled)
            {
                BlockedFeatureAlert.ShowUpgradeAlert("Start Session", "enable starting sessions in-app");
                return;
            }

            // The window closes before the parameter and selection checks, so it closes even when
            // those checks stop the start.
            if (Application.Current.Windows.OfType<CustomSessionLengthWindow>().Any())
            {
                var customLengthWindow = Application.Current.Windows.OfType<CustomSessionLengthWindow>().First();
                customLengthWindow.Close();
            }

            if (state == null)
            {
                return;
            }

            if(deviceSelectionViewModel.SelectedItems.Count() == 0)
            {
                ShowAlert("No Devices Selected", "device");
                return;
            }

            if (blocklistSelectionViewModel.SelectedItems.Count() == 0)
            {
                ShowAlert("No Blocklists Selected", "blocklist");
                return;
            }

            int sessionTime = (int)state;
            // The length is recorded before the request is sent and whatever its outcome.
            UpdateSessionTimes(sessionTime);
            SendStartSessionRequest(sessionTime);

        }

        /// <summary>
        /// Posts a schedule whose duration is in seconds, so 25 minutes sends 1500. Only HTTP 200
        /// is handled: an analytics event is sent and PollServer is called; any other status is
        /// ignored.
        /// </summary>
        private async void SendStartSessionRequest(int sessionTime)
        {
            // Use RestAPI to send start sesson message

            var oauthClient = new RestClient(Common.FreedomURI);
            var request = new RestRequest("api/v1/schedules", Method.POST);
            request.RequestFormat = RestSharp.DataFormat.Json;
            var session = new Dictionary<string, Object>();
            session["duration"] = sessionTime * 60;
            session["start_time"] = "now";
            session["interval"] = "* * *";
            session["recurring"] = false;
            session["device_ids"] = deviceSelectionViewModel.SelectedItems;
            session["filter_list_ids"] = blocklistSelectionViewModel.SelectedItems;

            request.AddBody(session);
            request.Timeout = 5000;
            request.AddHeader("Authorization", "Bearer " + authController.OAuthAccessToken);

            IRestResponse response = await Task.Run(() => oauthClient.Execute(request));

            // Handle result
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var metadata = new Dictionary<string, object>();
                    metadata["Duration"] = sessionTime * 60;
                    metadata["Type"] = "Immediate";
                    sessionManager.SendMixpanelEvent("Block Scheduled in App", metadata);
                    sessionManager.PollServer();
                    break;
            }
        }

        /// <summary>
        /// Moves sessionTime to the end of the saved list. An existing length is taken from its old
        /// place; a new one drops the oldest entry, keeping the count: [15, 25, 30, 60, 2] with 45
        /// gives [25, 30, 60, 2, 45], and with 30 gives [15, 25, 60, 2, 30].
        /// </summary>
        private void UpdateSessionTimes(int sessionTime)
        {
            var recentSessionDurations = RecentSessionTimes();
            var recentSessionDurationsNew = new ArrayList();
            foreach (int duration in recentSessionDurations)
            {
                if (sessionTime != duration)
                {
                    recentSessionDurationsNew.Add(duration);
                }
            }

            // Equal counts mean sessionTime was not in the list, so the oldest entry goes.
            if (recentSessionDurations.Count == recentSessionDurationsNew.Count)
            {
                recentSessionDurationsNew.RemoveAt(0);
            }

            recentSessionDurationsNew.Add(sessionTime);
            Properties.Settings.Default.RecentSessionTimesUsed = recentSessionDurationsNew;
            Properties.Settings.Default.Save();
            UpdateStartSessionMenu();
        }

        public ICommand AddCustomTimeCommand
        {
            get
            {
                return new DelegateCommand(AddCustomTime);
            }
        }

        /// <summary>
        /// Opens at most one custom length window, seeded with the last used length and bound to
        /// this view model; an open window is brought forward instead.
        /// </summary>
        private void AddCustomTime(object state)
        {
            if (!(Application.Current.Windows.OfType<CustomSessionLengthWindow>().Any()))
            {
                int time;
                var recentSessionDurations = RecentSessionTimes();
                time = recentSessionDurations.Last();
                var window = new CustomSessionLengthWindow(time);
                window.DataContext = this;
                window.Show();
            }
            else
            {
                var window = Application.Current.Windows.OfType<CustomSessionLengthWindow>().First();
                window.Activate();
            }
        }

        /// <summary>
        /// Converts minutes to text: 90 gives "1 hour, 30 minutes", 120 gives "2 hours", 61 gives
        /// "1 hour, 1 minute", and 0 gives "0 minutes".
        /// </summary>
        private string FormatTime(int time)
        {
            int minutes = time % 60;
            int hours = time / 60;
            var timeStrings = new List<string>();

            if (time == 0)
            {
                return "0 minutes";
            }

            if (hours == 1)
            {
                timeStrings.Add("1 hour");
            }
            else if (hours != 0)
            {
                timeStrings.Add(hours + " hours");
            }

            if (minutes == 1)
            {
                timeStrings.Add("1 minute");
            }
            else if(minutes != 0)
            {
                timeStrings.Add(minutes + " minutes");
            }

            return string.Join(", ", timeStrings);
        }

        /// <summary>
        /// Shows the message box owned by a 1x1 transparent, borderless window at the top-left
        /// corner that is kept off the taskbar. MessageBox.Show blocks until dismissed, and then
        /// the window is closed.
        /// </summary>
        private void ShowAlert(string title, string itemType)
        {
            Window window;
            window = new Window()
            {
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                WindowStyle = WindowStyle.None,
                Top = 0,
                Left = 0,
                Width = 1,
                Height = 1,
                ShowInTaskbar = false
            };
            window.Show();

            var message = String.Format("To start a session, you must have a least one {0} selected", itemType);
            MessageBox.Show(window, message, title, MessageBoxButton.OK);
            window.Close();
        }

        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
