/*
 * Keeps the tray menu's blocklist submenu in step with the blocklists the account offers and with
 * the user's chosen subset, both kept in application settings. The constructor restores both from
 * settings, builds the submenu, and listens to the session so that logging in starts a polling
 * timer that fetches the list over REST. Each successful fetch replaces AvailableItems, which
 * saves the list and rebuilds the menu, then trims or fills the selection and saves it. Menu
 * commands toggle one ID, select all, or open the manage page, and menu changes run through the
 * application dispatcher.
 */
using Mixpanel;
using RestSharp;
using RestSharp.Deserializers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using FreedomPlatform.Utilities;


namespace FreedomPlatform {
    class BlocklistSelectionViewModel : INotifyPropertyChanged {
        /// <summary>
        /// Relative path joined to the REST client's base address when fetching the account's
        /// blocklists.
        /// </summary>
        const string FreedomBlocklistInfoPath = "api/v1/filters/lists/";
        public event PropertyChangedEventHandler PropertyChanged;

        bool menuEnabled;
        /// <summary>
        /// selectionMenuItem is the tray submenu found by name; the other two are reused as fixed
        /// trailing entries on every rebuild.
        /// </summary>
        MenuItem selectionMenuItem, selectAllMenuItem, manageMenuItem;
        List<Blocklist> availableItems;
        /// <summary>
        /// IDs of the chosen blocklists; loading from settings replaces this set with a new
        /// instance.
        /// </summary>
        HashSet<int> selectedItems;
        SmartDispatcherTimer infoPollingTimer;

        private SessionManager sessionManager = SessionManager.Instance;

        public BlocklistSelectionViewModel() {

            // Each stored entry has the form "id:name", as written by the AvailableItems setter.
            var availableBlocklists = Properties.Settings.Default.BlocklistsAvailable;
            availableItems = new List<Blocklist>();

            if (availableBlocklists != null) {
                // A malformed entry ends parsing there; entries already added stay in the list.
                try {
                    foreach (string item in availableBlocklists) {
                        var currentBlocklist = new Blocklist();
                        // A limit of 2 keeps colons inside the name, e.g. "7:Work: social" gives
                        // id 7 and name "Work: social".
                        string[] parameters = item.Split(new char[] { ':' }, 2);
                        currentBlocklist.id = Int32.Parse(parameters[0]);
                        currentBlocklist.name = parameters[1];
                        availableItems.Add(currentBlocklist);
                    }
                }
                catch (Exception) { }
            }


            // Must run before UpdateSelectionMenu, which reads selectedItems to set check marks.
            LoadBlocklistsSelectedSetting();

            selectAllMenuItem = new MenuItem();
            selectAllMenuItem.Header = "Select All";
            selectAllMenuItem.Command = SelectAllCommand;

            manageMenuItem = new MenuItem();
            manageMenuItem.Header = "Manage Blocklists";
            manageMenuItem.Command = ManageBlocklistsCommand;

            // Only a direct child whose type is exactly MenuItem and whose Name is
            // SelectBlocklistsMenuItem becomes the submenu.
            ContextMenu trayMenu = Application.Current.FindResource("FreedomTrayMenu") as ContextMenu;
            foreach (var item in trayMenu.Items) {
                if (item.GetType() == typeof(MenuItem)) {
                    MenuItem currentMenuItem = item as MenuItem;
                    if (currentMenuItem.Name == "SelectBlocklistsMenuItem") {
                        selectionMenuItem = currentMenuItem;
                        UpdateSelectionMenu();
                    }
                }
            }


            menuEnabled = false;

            // Ticks call UpdateBlocklistInfo; the timer starts only when a login is reported, and
            // its interval follows EnhancedPollingRateEnabled.
            infoPollingTimer = new SmartDispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
            infoPollingTimer.Tick += UpdateBlocklistInfo;
            infoPollingTimer.Interval = Common.EnhancedUserInfoPollingInterval;

            sessionManager.PropertyChanged += (object s, PropertyChangedEventArgs e) => {
                switch (e.PropertyName) {
                    case "LoggedIn":
                        // On login, start polling, reload the saved selection, and fetch at once
                        // instead of waiting a full interval.
                        if (sessionManager.LoggedIn == true) {
                            infoPollingTimer.Start();
                            LoadBlocklistsSelectedSetting();
                            UpdateBlocklistInfo();
                        }
                        else {
                            // On logout, stop polling and empty both collections in memory;
                            // settings are untouched, so the next login reloads the earlier
                            // selection.
                            infoPollingTimer.Stop();
                            availableItems.Clear();
                            selectedItems.Clear();
                        }
                        break;
                    case "EnhancedPollingRateEnabled":
                        if (sessionManager.EnhancedPollingRateEnabled) {
                            infoPollingTimer.Interval = Common.EnhancedUserInfoPollingInterval;
                        }
                        else {
                            infoPollingTimer.Interval = Common.NormalUserInfoPollingInterval;
                        }
                        break;
                    default:
                        break;
                }
            };
        }


        /// <summary>
        /// Raises the change notification on every set, even when the value is unchanged.
        /// </summary>
        public bool SelectBlocklistsEnabled {
            get { return menuEnabled; }
            set {
                menuEnabled = value;
                NotifyPropertyChanged("SelectBlocklistsEnabled");
            }
        }

        /// <summary>
        /// Shape of the JSON response body; the blocklists sit under filter_lists.
        /// </summary>
        public class BlocklistList {
            public List<Blocklist> filter_lists { get; set; }
        }


        /// <summary>
        /// One blocklist as returned by the server; only id and name are saved to settings and
        /// shown in the menu.
        /// </summary>
        public class Blocklist {
            public bool enabled { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public string os { get; set; }
            public string timezone { get; set; }
            public int user_id { get; set; }

            public override string ToString() {
                return $"Blocklist: {{ID: {this.id}, Name: {this.name}}}";
            }
        }

        public List<Blocklist> AvailableItems {
            get { return availableItems; }
            set {
                // Reference comparison: a new list with equal content still saves and rebuilds,
                // while the same instance does nothing.
                if (value != availableItems) {
                    availableItems = value;

                    ArrayList availableBlocklistStrings = new ArrayList();

                    foreach (var item in availableItems) {
                        availableBlocklistStrings.Add(item.id + ":" + item.name);
                    }

                    // Saved as "id:name" strings so the constructor can restore the menu before
                    // the first fetch.
                    Properties.Settings.Default.BlocklistsAvailable = availableBlocklistStrings;
                    Properties.Settings.Default.Save();

                    UpdateSelectionMenu();
                    NotifyPropertyChanged("AvailableItems");
                }
            }
        }

        public HashSet<int> SelectedItems {
            get { return selectedItems; }
            set {
                // Reference comparison, so mutating the current set in place never reaches this
                // branch; callers that mutate it call UpdateSelectedItems themselves.
                if (value != selectedItems) {
                    selectedItems = value;
                    UpdateSelectedItems();
                    NotifyPropertyChanged("SelectedItems");
                }
            }
        }

        /// <summary>
        /// Rebuilds the submenu from scratch: one entry per blocklist carrying its ID as command
        /// parameter, then separators, Select All and Manage. Dispatcher.Invoke runs this
        /// synchronously on the UI thread, so it can be called from any thread.
        /// </summary>
        public void UpdateSelectionMenu() {
            App currentApp = Application.Current as App;
            currentApp.Dispatcher.Invoke(() => {
                selectionMenuItem.Items.Clear();

                foreach (var item in AvailableItems) {
                    var menuItem = new MenuItem();
                    menuItem.Header = item.name;
                    menuItem.Command = ToggleSelectionCommand;
                    menuItem.CommandParameter = item.id;
                    menuItem.IsChecked = selectedItems.Contains(item.id);

                    selectionMenuItem.Items.Add(menuItem);
                }
                // Trailing entries have no CommandParameter, which is how ToggleSelection and
                // UpdateSelectedItems skip them.
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(selectAllMenuItem);
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(manageMenuItem);
            });
        }

        public ICommand ToggleSelectionCommand {
            // Returns a new command object on each get.
            get { return new DelegateCommand(ToggleSelection); }
        }

        /// <summary>
        /// Flips the ID's membership only if a submenu entry carries that ID, e.g. clicking 5 with
        /// {3,5} selected leaves {3}; then refreshes check marks and saves.
        /// </summary>
        private void ToggleSelection(object state) {
            if (state == null) {
                return;
            }
            // UpdateSelectionMenu stored the ID as a boxed int, so this unboxing matches.
            int blocklistID = (int)state;

            foreach (var item in selectionMenuItem.Items) {
                if (item.GetType() == typeof(MenuItem)) {
                    MenuItem currentMenuItem = item as MenuItem;
                    if (currentMenuItem.CommandParameter != null && (int)currentMenuItem.CommandParameter == blocklistID) {
                        if (selectedItems.Contains(blocklistID)) {
                            selectedItems.Remove(blocklistID);
                        }
                        else {
                            selectedItems.Add(blocklistID);
                        }

                        break;
                    }
                }
            }

            UpdateSelectedItems();
            SaveBlocklistsSelectedSetting();
        }

        /// <summary>
        /// Sets check marks in place without rebuilding; entries with no ID are left alone.
        /// </summary>
        private void UpdateSelectedItems() {
            App currentApp = Application.Current as App;
            currentApp.Dispatcher.Invoke(() => {
                foreach (var item in selectionMenuItem.Items) {
                    if (item.GetType() == typeof(MenuItem)) {
                        MenuItem currentMenuItem = item as MenuItem;
                        if (currentMenuItem.CommandParameter != null) {
                            var id = (int)currentMenuItem.CommandParameter;
                            currentMenuItem.IsChecked = selectedItems.Contains(id);
                        }
                    }
                }
            });
        }

        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "") {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Copies the set into an ArrayList, the type the setting holds, and saves at once.
        /// </summary>
        private void SaveBlocklistsSelectedSetting() {
            var savedSelection = new ArrayList();
            foreach (var id in this.SelectedItems) {
                savedSelection.Add(id);
            }
            Properties.Settings.Default["BlocklistsSelected"] = new ArrayList(savedSelection);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// A null setting yields an empty set; a non-int entry ends loading there, keeping earlier
        /// IDs.
        /// </summary>
        private void LoadBlocklistsSelectedSetting() {
            var savedSelection = Properties.Settings.Default.BlocklistsSelected;
            this.selectedItems = new HashSet<int>();
            if (savedSelection != null) {
                try {
                    foreach (int item in savedSelection) {
                        this.selectedItems.Add(item);
                    }
                }
                catch (Exception) { }
            }
        }


        /// <summary>
        /// Signature fits the timer's Tick handler; the defaults let the login handler call it
        /// directly. Callers cannot await it.
        /// </summary>
        public async void UpdateBlocklistInfo(object sender = null, EventArgs e = null) {
            var oauthClient = new RestClient("https://blocker.example/");

            var request = new RestRequest(FreedomBlocklistInfoPath, Method.GET);
            // Timeout is in milliseconds, so five seconds.
            request.Timeout = 5 * 1000;
            request.AddHeader("Authorization", "Bearer " + sessionManager.authController.OAuthAccessToken);

            // The blocking Execute runs on the thread pool so the calling thread is not held while
            // waiting.
            IRestResponse response = await Task.Run(() => {
                return oauthClient.Execute(request);
            });

            var deserializer = new JsonDeserializer();

            // Any other status, including a timeout, leaves the current list and selection as they
            // are.
            if (response.StatusCode == HttpStatusCode.OK) {
                try {
                    // Assigning through the property saves the list and rebuilds the menu.
                    this.AvailableItems = deserializer.Deserialize<BlocklistList>(response).filter_lists;

                    HashSet<int> availableBlocklistIDs = new HashSet<int>();
                    foreach (var blocklist in AvailableItems) {
                        availableBlocklistIDs.Add(blocklist.id);
                    }

                    // With a saved selection, keep only IDs still offered, e.g. saved {1,4,9} and
                    // available {1,9,12} gives {1,9}; IntersectWith mutates in place, so check
                    // marks are refreshed explicitly. With none saved yet, everything available is
                    // selected.
                    if (Properties.Settings.Default.BlocklistsSelected != null) {
                        this.SelectedItems.IntersectWith(availableBlocklistIDs);
                        UpdateSelectedItems();
                        SaveBlocklistsSelectedSetting();
                    }
                    else {
                        // The setter refreshes check marks because this is a new set instance.
                        this.SelectedItems = availableBlocklistIDs;
                        SaveBlocklistsSelectedSetting();
                    }
                }
                catch (Exception) { }
            }
        }


        public ICommand SelectAllCommand {
            get {
                // A new set gives the SelectedItems setter a different reference, so it refreshes
                // check marks.
                return new DelegateCommand((_) => {
                    var allSelected = new HashSet<int>();
                    foreach (var blocklist in AvailableItems) {
                        allSelected.Add(blocklist.id);
                    }
                    SelectedItems = allSelected;
                    SaveBlocklistsSelectedSetting();
                });
            }
        }

        public ICommand ManageBlocklistsCommand {
            get {
                return new DelegateCommand((_) => {
                    // The Source property tells the analytics event which menu the click came
                    // from.
                    var props = new Dictionary<string, dynamic> { { "Source", "Blocklists" } };

                    sessionManager.SendMixpanelEvent("Manage Freedom Clicked in App", props);


                    // Passing a URL to Process.Start opens it through the shell, normally in the
                    // default browser.
                    System.Diagnostics.Process.Start("https://blocker.example/manage");
                });
            }
        }
    }
}
