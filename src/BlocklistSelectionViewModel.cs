/*
 * Keeps the tray menu's blocklist submenu in step with the server's list of blocklists and with
 * the user's checked subset, and stores both in application settings. The constructor rebuilds the
 * cached list from settings entries of the form id:name, loads the saved selection, finds the
 * submenu named SelectBlocklistsMenuItem in the FreedomTrayMenu resource and fills it. While the
 * user is logged in, a dispatcher timer calls UpdateBlocklistInfo, which fetches the list,
 * replaces AvailableItems (saving it and rebuilding the menu) and then reconciles the selection. A
 * click on a menu entry toggles its id in the selected set, refreshes the check marks and saves
 * the set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using FreedomPlatform.Utilities;
using RestSharp;
using RestSharp.Deserializers;
using RollbarDotNet;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FreedomPlatform
{
    /// <summary>
    /// View model behind the blocklist submenu; it raises PropertyChanged for
    /// SelectBlocklistsEnabled, AvailableItems and SelectedItems.
    /// </summary>
    class BlocklistSelectionViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared session object: its PropertyChanged events start and stop polling, and its
        /// authController supplies the bearer token for each fetch.
        /// </summary>
        private SessionManager sessionManager = SessionManager.Instance;

        /// <summary>
        /// Backing value for SelectBlocklistsEnabled; the constructor sets it to false and
        /// afterwards it changes only through the property.
        /// </summary>
        private bool menuEnabled;
        /// <summary>
        /// Submenu found by name in the tray menu; every rebuild and every check-mark refresh works
        /// on its Items.
        /// </summary>
        private MenuItem selectionMenuItem;
        private MenuItem selectAllMenuItem;
        private MenuItem unselectAllMenuItem;
        private MenuItem manageMenuItem;
        /// <summary>
        /// Blocklists shown in the menu, in server order; replacing them through AvailableItems
        /// also writes them to the BlocklistsAvailable setting.
        /// </summary>
        private List<Blocklist> availableItems;
        /// <summary>
        /// Ids of the checked blocklists. It can hold ids that are no longer in availableItems
        /// until the next successful fetch intersects it with the server list.
        /// </summary>
        private HashSet<int> selectedItems;
        /// <summary>
        /// Fires UpdateBlocklistInfo on each tick; it is started on login and stopped on logout.
        /// </summary>
        private SmartDispatcherTimer infoPollingTimer;

        /// <summary>
        /// Relative path that RestSharp appends to Common.FreedomURI for the GET request.
        /// </summary>
        private const string FreedomBlocklistInfoPath = "api/v1/filters/lists/";

        public BlocklistSelectionViewModel()
        {
            ArrayList availableStringItems = null;
            try
            {
                // If reading the setting fails, the error is reported and the cached list starts
                // out empty.
                availableStringItems = Properties.Settings.Default.BlocklistsAvailable;
            }
            catch (Exception e)
            {
                Rollbar.Report(e, ErrorLevel.Error);
            }

            //set up the availableItems list
            availableItems = new List<Blocklist>();
            if (availableStringItems != null)
            {
                try
                {
                    foreach (string availableItem in availableStringItems)
                    {
                        Blocklist b = new Blocklist();
                        // Splits at the first colon only, so a name that contains colons stays
                        // whole: "12:Work: Social" gives id 12 and name "Work: Social".
                        string[] splitItem = availableItem.Split(new char[] { ':' }, 2);
                        // A malformed entry (a non-numeric id, or no colon) throws and ends the
                        // loop; entries parsed before it stay in the list.
                        b.id = int.Parse(splitItem[0]);
                        b.name = splitItem[1];
                        availableItems.Add(b);
                    }
                }
                catch (Exception e)
                {
                    Rollbar.Report(e, ErrorLevel.Error);
                }
            }
            
            // Must run before the submenu is built, because UpdateSelectionMenu reads
            // selectedItems to set each check mark.
            this.LoadBlocklistsSelectedSetting();

            // The three fixed items are created once here; each rebuild of the submenu appends
            // these same instances again after the blocklist entries.
            selectAllMenuItem = new System.Windows.Controls.MenuItem();
            selectAllMenuItem.Header = "Select All";
            selectAllMenuItem.Command = SelectAllCommand;

            unselectAllMenuItem = new System.Windows.Controls.MenuItem();
            unselectAllMenuItem.Header = "Unselect All";
            unselectAllMenuItem.Command = UnselectAllCommand;

            manageMenuItem = new System.Windows.Controls.MenuItem();
            manageMenuItem.Header = "Manage Blocklists";
            manageMenuItem.Command = ManageBlocklistsCommand;
            
            // The tray menu comes from application resources, and the blocklist submenu is matched
            // by its Name.
            ContextMenu traymenu = Application.Current.FindResource("FreedomTrayMenu") as ContextMenu;

            foreach (object item in traymenu.Items)
            {
                // The exact type check skips separators and any other entry that is not a
                // MenuItem.
                if (item.GetType() == typeof(MenuItem))
                {
                    MenuItem m = item as MenuItem;
                    if (m.Name == "SelectBlocklistsMenuItem")
                    {
                        selectionMenuItem = m;
                        this.UpdateSelectionMenu();
                    }
                }
            }

            menuEnabled = false;

            infoPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal);
            infoPollingTimer.Tick += UpdateBlocklistInfo;
            // Starts at the enhanced interval; a later EnhancedPollingRateEnabled change switches
            // between the two intervals.
            infoPollingTimer.Interval = Common.EnhancedUserInfoPollingInterval;

            sessionManager.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "LoggedIn":
                        if (this.sessionManager.LoggedIn)
                        {
                            //User has logged in
                            this.infoPollingTimer.Start();
                            // Reloads the saved selection before fetching, so the fetch reconciles
                            // against what was persisted rather than a set cleared at logout.
                            this.LoadBlocklistsSelectedSetting();
                            // Fetches at once instead of waiting a full timer interval.
                            this.UpdateBlocklistInfo();
                        }
                        else
                        {
                            //User has logged out
                            this.infoPollingTimer.Stop();
                            // Clears in place, so no setter runs: the saved settings remain for
                            // the next login and the submenu is not rebuilt here.
                            this.availableItems.Clear();
                            this.selectedItems.Clear();
                        }
                        break;
                    case "EnhancedPollingRateEnabled":
                        if (this.sessionManager.EnhancedPollingRateEnabled)
                        {
                            this.infoPollingTimer.Interval = Common.EnhancedUserInfoPollingInterval;
                        }
                        else
                        {
                            this.infoPollingTimer.Interval = Common.NormalUserInfoPollingInterval;
                        }
                        break;
                    default:
                        break;
                }
            };
        }

        //properties
        public bool SelectBlocklistsEnabled
        {
            get { return menuEnabled; }
            set
            {
                menuEnabled = value;
                // Raises PropertyChanged even when the value is unchanged.
                NotifyPropertyChanged();
            }
        }

        public List<Blocklist> AvailableItems
        {
            get { return availableItems; }
            set
            {
                // Compares references, so any new list, such as each freshly deserialized fetch
                // result, is saved and rebuilds the menu even when its contents are the same.
                if (value != availableItems)
                {
                    availableItems = value;
                    //have to serialize availableItems to the settings profile
                    ArrayList availableStringItems = new ArrayList();
                    foreach (Blocklist i in availableItems)
                    {
                        // Saved in the id:name form that the constructor parses back.
                        availableStringItems.Add(i.id + ":" + i.name);
                    }
                    Properties.Settings.Default.BlocklistsAvailable = availableStringItems;
                    Properties.Settings.Default.Save();
                    // The rebuild sets check marks from selectedItems, which may still hold ids
                    // missing from the new list until the caller reconciles them.
                    UpdateSelectionMenu();
                    NotifyPropertyChanged();
                }
            }
        }

        public HashSet<int> SelectedItems
        {
            get { return selectedItems; }
            set
            {
                if (value != selectedItems)
                {
                    // Runs only when a whole new set is assigned. Callers that change the set
                    // returned by the getter in place bypass this, so they must call
                    // UpdateSelectedItems and save themselves.
                    selectedItems = value;
                    UpdateSelectedItems();
                    NotifyPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Rebuilds the whole submenu inside Dispatcher.Invoke, so the menu is always changed on
        /// the UI thread whichever thread calls.
        /// </summary>
        public void UpdateSelectionMenu()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Clearing first and re-adding the fixed items leaves exactly one copy of Select
                // All, Unselect All and Manage Blocklists after each rebuild.
                selectionMenuItem.Items.Clear();
                //Add a menu item for each available blocklist
                foreach (Blocklist item in AvailableItems)
                {
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = item.name;
                    menuItem.Command = ToggleSelectionCommand;
                    // The id travels as the command parameter; ToggleSelection and
                    // UpdateSelectedItems cast it back to int.
                    menuItem.CommandParameter = item.id;
                    menuItem.IsChecked = selectedItems.Contains(item.id);
                    selectionMenuItem.Items.Add(menuItem);
                }

                // Separators are not MenuItems, and the fixed items have no CommandParameter, so
                // the loops that match ids pass over both.
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(selectAllMenuItem);
                selectionMenuItem.Items.Add(unselectAllMenuItem);
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(manageMenuItem);
            }));
        }

        public ICommand ToggleSelectionCommand => new DelegateCommand(ToggleSelection);

        /// <summary>
        /// Flips one id in selectedItems, then refreshes the check marks and saves the selection.
        /// </summary>
        private void ToggleSelection(Object state)
        {
            if (state == null)
            {
                //if no item was selected, no actions to take
                return;
            }
            // The parameter is always the boxed int set as CommandParameter in
            // UpdateSelectionMenu.
            int targetId = (int)state;

            // Update the blocklist selection set
            foreach (Object item in selectionMenuItem.Items)
            {
                if (item.GetType() == typeof(MenuItem))
                {
                    MenuItem m = item as MenuItem;
                    // The toggle happens only if an entry with this id is in the menu; when none
                    // is, nothing flips, but check marks are still refreshed and the set is still
                    // saved.
                    if (m.CommandParameter != null && (int)(m.CommandParameter) == targetId)
                    {
                        if (selectedItems.Contains(targetId))
                        {
                            selectedItems.Remove(targetId);
                        }
                        else
                        {
                            selectedItems.Add(targetId);
                        }
                        break;
                    }
                }
            }
            // The set was changed in place, so the SelectedItems setter did not run; the refresh
            // and save are done here instead.
            this.UpdateSelectedItems();
            this.SaveBlocklistsSelectedSetting();
        }

        /// <summary>
        /// Sets IsChecked on each entry that carries an id, from selectedItems, without rebuilding,
        /// so the order and the fixed items stay as they are.
        /// </summary>
        private void UpdateSelectedItems()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                foreach (Object item in selectionMenuItem.Items)
                {
                    if (item.GetType() == typeof(MenuItem))
                    {
                        MenuItem m = item as MenuItem;
                        if (m.CommandParameter != null)
                        {
                            int id = (int)(m.CommandParameter);
                            m.IsChecked = selectedItems.Contains(id);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name, for example "AvailableItems".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        

        /// <summary>
        /// Copies the set into an ArrayList of boxed ints for the BlocklistsSelected setting. An
        /// empty selection is saved as an empty list, not null, so later fetches treat it as a
        /// choice the user made.
        /// </summary>
        private void SaveBlocklistsSelectedSetting()
        {
            ArrayList selected = new ArrayList();
            foreach (int id in SelectedItems)
            {
                selected.Add(id);
            }
            Properties.Settings.Default.BlocklistsSelected = new ArrayList(selected);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Always replaces selectedItems with a new set, even when the setting is missing or
        /// unreadable, so selectedItems is never null afterwards.
        /// </summary>
        private void LoadBlocklistsSelectedSetting()
        {
            ArrayList selected = null;
            try
            {
                selected = Properties.Settings.Default.BlocklistsSelected;
            }
            catch (Exception e)
            {
                Rollbar.Report(e, ErrorLevel.Error);
            }
            
            selectedItems = new HashSet<int>();
            if (selected != null)
            {
                try
                {
                    // An element that is not an int throws InvalidCastException and ends the copy;
                    // ids added before it are kept.
                    foreach (int id in selected)
                    {
                        selectedItems.Add(id);
                    }
                }
                catch (Exception e)
                {
                    Rollbar.Report(e, ErrorLevel.Error);
                }
            }
        }

        /// <summary>
        /// Fetches the blocklists with the current bearer token. On HTTP 200 it replaces
        /// AvailableItems and reconciles the selection; any other status code changes nothing. The
        /// optional parameters let it serve as the timer's Tick handler and also be called
        /// directly.
        /// </summary>
        public async void UpdateBlocklistInfo(object sender = null, EventArgs e = null)
        {
            RestClient oauthClient = new RestClient(Common.FreedomURI);
            RestRequest request = new RestRequest(FreedomBlocklistInfoPath, Method.GET);
            // Five seconds, given in milliseconds.
            request.Timeout = 5 * 1000;
            request.AddHeader("Authorization", "Bearer " + sessionManager.authController.OAuthAccessToken);
            // Execute blocks, so it runs on the thread pool and the calling thread is not held
            // while the request waits.
            IRestResponse response = await Task.Run(() =>
            {
                return oauthClient.Execute(request);
            });
            var deserializer = new JsonDeserializer();
            switch (response.StatusCode)
            {

                case HttpStatusCode.OK:
                    try
                    {
                        // Assigning through the setter saves the list and rebuilds the menu before
                        // the selection is reconciled below.
                        this.AvailableItems = deserializer.Deserialize<BlocklistList>(response).filter_lists;
                        HashSet<int> availableIds = new HashSet<int>();
                        foreach (Blocklist item in AvailableItems)
                        {
                            availableIds.Add(item.id);
                        }
                        //If the app hasn't connected before to have any blocklists selected,
                        //select all available blocklists. Otherwise, select all blocklists that
                        //were selected previously which are still available
                        if (Properties.Settings.Default.BlocklistsSelected != null)
                        {
                            // Example: saved {3, 7} and the server now lists 3 and 9, so the
                            // selection becomes {3}. Because the set is changed in place, the
                            // refresh and save follow explicitly.
                            SelectedItems.IntersectWith(availableIds);
                            UpdateSelectedItems();
                            SaveBlocklistsSelectedSetting();
                        }
                        else
                        {
                            // A new set goes through the setter, which refreshes check marks; the
                            // save then creates the setting, so later fetches take the intersect
                            // branch.
                            SelectedItems = availableIds;
                            SaveBlocklistsSelectedSetting();
                        }
                    }
                    catch (Exception ex)
                    {
                        Rollbar.Report(ex, ErrorLevel.Error);
                    }
                    break;
                default:
                    break;
            }
        }

        public ICommand SelectAllCommand => new DelegateCommand((s) => {
            HashSet<int> resultSet = new HashSet<int>();
            // Built from the current AvailableItems; an empty list gives an empty selection.
            foreach (Blocklist item in this.AvailableItems)
            {
                resultSet.Add(item.id);
            }
            // A new set goes through the setter, which updates check marks and notifies; the save
            // writes settings.
            this.SelectedItems = resultSet;
            this.SaveBlocklistsSelectedSetting();
        });

        public ICommand UnselectAllCommand => new DelegateCommand((s) => {
            // A new empty set, rather than clearing in place, lets the setter refresh the check
            // marks.
            this.SelectedItems = new HashSet<int>();
            this.SaveBlocklistsSelectedSetting();
        });

        public ICommand ManageBlocklistsCommand => new DelegateCommand((s) => {
                Dictionary<string, object> properties = new Dictionary<string, object>();
                properties["Source"] = "Blocklists";
                // Passes an event tagged with Source "Blocklists" to sessionManager, then opens
                // the manage page with Process.Start.
                sessionManager.SendMixpanelEvent("Manage Freedom Clicked in App", properties);
                Process.Start("https://service.example/manage");
        });
        
        /// <summary>
        /// Shape of the JSON response: the blocklists sit under filter_lists, and property names
        /// match the JSON keys.
        /// </summary>
        public class BlocklistList
        {
            public BlocklistList() { }
            public List<Blocklist> filter_lists { get; set; }
        }

        /// <summary>
        /// One blocklist as the server returns it. Only id and name are saved to settings, so items
        /// rebuilt in the constructor have default values in the other fields.
        /// </summary>
        public class Blocklist
        {
            public Blocklist() { }
            public bool enabled { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public string os { get; set; }
            public string timezone { get; set; }
            public int user_id { get; set; }
            public override string ToString()
            {
                return "Blocklist: {ID: " + id + ", Name: " + name + "}";
            }
        }
    }
}
