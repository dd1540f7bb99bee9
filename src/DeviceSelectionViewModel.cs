/*
 * Keeps the tray menu's device submenu in step with the account's devices on the server and with
 * the user's checked subset, and stores both in application settings. The constructor restores the
 * cached device list from id:name setting entries, loads the saved selection, finds
 * SelectDevicesMenuItem in the FreedomTrayMenu resource and fills it. While the user is logged in,
 * a dispatcher timer calls UpdateDeviceInfo, which replaces AvailableItems (saving it and
 * rebuilding the menu) and then trims the selection to devices still present. The entry whose id
 * equals sessionManager.DeviceID is labelled as this computer, and on the very first fetch only
 * that device is preselected.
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
    /// View model behind the device submenu; it raises PropertyChanged for SelectDevicesEnabled,
    /// AvailableItems and SelectedItems.
    /// </summary>
    class DeviceSelectionViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Shared session object: its PropertyChanged events drive polling and relabelling, it
        /// supplies DeviceID for the "(This Computer)" label, and its authController supplies the
        /// bearer token.
        /// </summary>
        private SessionManager sessionManager = SessionManager.Instance;

        /// <summary>
        /// Backing value for SelectDevicesEnabled; the constructor sets it to false and afterwards
        /// it changes only through the property.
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
        /// Devices shown in the menu, in server order; replacing them through AvailableItems also
        /// writes them to the DevicesAvailable setting.
        /// </summary>
        private List<Device> availableItems;
        /// <summary>
        /// Ids of the checked devices. It can hold ids no longer in availableItems until the next
        /// successful fetch intersects it with the server list.
        /// </summary>
        private HashSet<int> selectedItems;
        /// <summary>
        /// Fires UpdateDeviceInfo on each tick; it is started on login and stopped on logout.
        /// </summary>
        private SmartDispatcherTimer infoPollingTimer;

        /// <summary>
        /// Relative path that RestSharp appends to Common.FreedomURI for the GET request.
        /// </summary>
        private const string FreedomDeviceInfoPath = "api/v1/devices/";

        public DeviceSelectionViewModel()
        {
            ArrayList availableStringItems = null;
            try
            {
                // If reading the setting fails, the error is reported and the cached list starts
                // out empty.
                availableStringItems = Properties.Settings.Default.DevicesAvailable;
            }
            catch (Exception e)
            {
                Rollbar.Report(e, ErrorLevel.Error);
            }

            //set up the availableItems list
            availableItems = new List<Device>();
            if (availableStringItems != null)
            {
                try
                {
                    foreach (string availableItem in availableStringItems)
                    {
                        Device d = new Device();
                        // Splits at the first colon only, so a name that contains colons stays
                        // whole: "5:Lab: PC 2" gives id 5 and name "Lab: PC 2".
                        string[] splitItem = availableItem.Split(new char[] { ':' }, 2);
                        // A malformed entry (a non-numeric id, or no colon) throws and ends the
                        // loop; devices parsed before it stay in the list.
                        d.id = int.Parse(splitItem[0]);
                        d.name = splitItem[1];
                        availableItems.Add(d);
                    }
                }
                catch (Exception e)
                {
                    Rollbar.Report(e, ErrorLevel.Error);
                }
            }

            // Must run before the submenu is built, because UpdateSelectionMenu reads
            // selectedItems to set each check mark.
            this.LoadDevicesSelectedSetting();

            // The three fixed items are created once here; each rebuild appends these same
            // instances again after the device entries.
            selectAllMenuItem = new System.Windows.Controls.MenuItem();
            selectAllMenuItem.Header = "Select All";
            selectAllMenuItem.Command = SelectAllCommand;

            unselectAllMenuItem = new System.Windows.Controls.MenuItem();
            unselectAllMenuItem.Header = "Unselect All";
            unselectAllMenuItem.Command = UnselectAllCommand;

            manageMenuItem = new System.Windows.Controls.MenuItem();
            manageMenuItem.Header = "Manage Devices";
            manageMenuItem.Command = ManageDevicesCommand;
            
            // The tray menu comes from application resources, and the device submenu is matched by
            // its Name.
            ContextMenu traymenu = Application.Current.FindResource("FreedomTrayMenu") as ContextMenu;

            foreach (object item in traymenu.Items)
            {
                // The exact type check skips separators and any other entry that is not a
                // MenuItem.
                if (item.GetType() == typeof(MenuItem))
                {
                    MenuItem m = item as MenuItem;
                    if (m.Name == "SelectDevicesMenuItem")
                    {
                        selectionMenuItem = m;
                        this.UpdateSelectionMenu();
                    }
                }
            }

            menuEnabled = false;

            infoPollingTimer = new SmartDispatcherTimer(DispatcherPriority.Normal);
            infoPollingTimer.Tick += UpdateDeviceInfo;
            // Starts at the enhanced interval; a later EnhancedPollingRateEnabled change switches
            // between the two intervals.
            infoPollingTimer.Interval = Common.EnhancedUserInfoPollingInterval;

            sessionManager.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "LoggedIn":
                        if (sessionManager.LoggedIn)
                        {
                            //User has logged in
                            infoPollingTimer.Start();
                            // Reloads the saved selection before fetching, so the fetch reconciles
                            // against what was persisted rather than a set cleared at logout.
                            LoadDevicesSelectedSetting();
                            // Fetches at once instead of waiting a full timer interval.
                            UpdateDeviceInfo();
                        }
                        else
                        {
                            //User has logged out
                            infoPollingTimer.Stop();
                            // Clears in place, so no setter runs: the saved settings remain for
                            // the next login and the submenu is not rebuilt here.
                            availableItems.Clear();
                            selectedItems.Clear();
                        }
                        break;
                    case "DeviceID":
                        // A DeviceID of 0 leaves the menu alone. Any other value rebuilds it so
                        // the "(This Computer)" suffix moves to the matching entry.
                        if (sessionManager.DeviceID == 0)
                        {
                            break;
                        }
                        else
                        {
                            UpdateSelectionMenu();
                        }
                        break;
                    case "EnhancedPollingRateEnabled":
                        if (sessionManager.EnhancedPollingRateEnabled)
                        {
                            infoPollingTimer.Interval = Common.EnhancedUserInfoPollingInterval;
                        }
                        else
                        {
                            infoPollingTimer.Interval = Common.NormalUserInfoPollingInterval;
                        }
                        break;
                    default:
                        break;
                }
            };
        }

        //properties
        public bool SelectDevicesEnabled
        {
            get { return menuEnabled; }
            set
            {
                menuEnabled = value;
                // Raises PropertyChanged even when the value is unchanged.
                NotifyPropertyChanged();
            }
        }

        public List<Device> AvailableItems
        {
            get { return availableItems; }
            set {
                // Compares references, so any new list, such as each freshly deserialized fetch
                // result, is saved and rebuilds the menu even when its contents are the same.
                if (value != availableItems)
                {
                    availableItems = value;
                    //have to serialize availableItems to the settings profile
                    ArrayList availableStringItems = new ArrayList();
                    foreach (Device i in availableItems)
                    {
                        // Saved in the id:name form that the constructor parses back; the "(This
                        // Computer)" suffix lives only on the menu header and is never saved.
                        availableStringItems.Add(i.id + ":" + i.name);
                    }
                    Properties.Settings.Default.DevicesAvailable = availableStringItems;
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
                    // Runs only when a whole new set is assigned. Code that changes the set
                    // returned by the getter in place bypasses this, so it must refresh and save
                    // itself.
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
                // All, Unselect All and Manage Devices after each rebuild.
                selectionMenuItem.Items.Clear();
                //Add a menu item for each available device
                foreach (Device item in AvailableItems)
                {
                    MenuItem menuItem = new MenuItem();
                    menuItem.Header = item.name;
                    // The label follows whatever DeviceID holds at rebuild time, which is why a
                    // DeviceID change triggers a rebuild. Example: DeviceID 42 turns the header
                    // "Office" into "Office (This Computer)".
                    if (item.id == sessionManager.DeviceID)
                    {
                        menuItem.Header += " (This Computer)";
                    }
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
        /// Flips one device id in the selection, then refreshes the check marks and saves the
        /// selection.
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

            // Update the device selection set
            foreach (Object item in selectionMenuItem.Items)
            {
                if (item.GetType() == typeof(MenuItem))
                {
                    MenuItem m = item as MenuItem;
                    // The toggle happens only if an entry with this id is in the menu; when none
                    // is, nothing flips, but the refresh and the save still run.
                    if (m.CommandParameter != null && (int)(m.CommandParameter) == targetId)
                    {
                        if (SelectedItems.Contains(targetId))
                        {
                            SelectedItems.Remove(targetId);
                        }
                        else
                        {
                            SelectedItems.Add(targetId);
                        }
                        break;
                    }
                }
            }
            // The set was changed in place through the getter, so the setter did not run; the
            // refresh and save are done here instead.
            this.UpdateSelectedItems();
            this.SaveDevicesSelectedSetting();
        }

        /// <summary>
        /// Sets IsChecked on each entry that carries an id, from the current selection, without
        /// rebuilding, so the order, labels and fixed items stay as they are.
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
                            m.IsChecked = SelectedItems.Contains(id);
                        }
                    }
                }
            }));
        }
        
        /// <summary>
        /// Copies the set into an ArrayList of boxed ints for the DevicesSelected setting. An empty
        /// selection is saved as an empty list, not null, which tells UpdateDeviceInfo that
        /// first-run handling is over.
        /// </summary>
        private void SaveDevicesSelectedSetting()
        {
            ArrayList selected = new ArrayList();
            foreach (int id in SelectedItems)
            {
                selected.Add(id);
            }
            Properties.Settings.Default.DevicesSelected = new ArrayList(selected);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Always replaces selectedItems with a new set, even when the setting is missing or
        /// unreadable, so selectedItems is never null afterwards.
        /// </summary>
        private void LoadDevicesSelectedSetting()
        {
            ArrayList selected = null;
            try
            {
                selected = Properties.Settings.Default.DevicesSelected;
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
        /// CallerMemberName supplies the calling property's name, for example "SelectedItems".
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Fetches the account's devices with the current bearer token. On HTTP 200 it replaces
        /// AvailableItems and reconciles the selection; any other status code changes nothing. The
        /// optional parameters let it serve as the timer's Tick handler and also be called
        /// directly.
        /// </summary>
        public async void UpdateDeviceInfo(object sender = null, EventArgs e = null)
        {
            RestClient oauthClient = new RestClient(Common.FreedomURI);
            RestRequest request = new RestRequest(FreedomDeviceInfoPath, Method.GET);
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
                        this.AvailableItems = deserializer.Deserialize<DeviceList>(response).devices;
                        HashSet<int> availableIds = new HashSet<int>();
                        foreach (Device item in AvailableItems)
                        {
                            availableIds.Add(item.id);
                        }
                        //If the app hasn't connected before to have any devices selected,
                        //select this device if it is available. Otherwise, select all devices that
                        //were selected previously which are still available
                        if (Properties.Settings.Default.DevicesSelected != null)
                        {
                            // Example: saved {4, 8} and the server now lists 4 and 11, so the
                            // selection becomes {4}. Because the set is changed in place, the
                            // refresh and save follow explicitly.
                            SelectedItems.IntersectWith(availableIds);
                            UpdateSelectedItems();
                            SaveDevicesSelectedSetting();
                        }
                        else
                        {
                            //Only select this device for the primary device for an account on
                            //the first run of the app. Future switchers don't get it auto
                            //selected, user must make that decision for themselves.
                            if (sessionManager.DeviceID != 0 && availableIds.Contains(sessionManager.DeviceID))
                            {
                                SelectedItems.Add(sessionManager.DeviceID);
                                UpdateSelectedItems();
                                // Saving makes DevicesSelected non-null, so every later fetch
                                // takes the intersect branch instead.
                                SaveDevicesSelectedSetting();
                            }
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
            // Built from the current AvailableItems, including this computer; an empty list gives
            // an empty selection.
            foreach (Device item in this.AvailableItems)
            {
                resultSet.Add(item.id);
            }
            // Through the setter: check marks and notification update; the save writes settings.
            this.SelectedItems = resultSet;
            this.SaveDevicesSelectedSetting();
        });

        public ICommand UnselectAllCommand => new DelegateCommand((s) => {
            // A new empty set, rather than clearing in place, lets the setter refresh the check
            // marks. The saved empty list is not null, so the first-run preselection will not
            // happen again.
            this.SelectedItems = new HashSet<int>();
            this.SaveDevicesSelectedSetting();
        });

        public ICommand ManageDevicesCommand => new DelegateCommand((s) => {
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties["Source"] = "Devices";
            // Passes an event tagged with Source "Devices" to sessionManager, then opens the
            // manage page with Process.Start.
            sessionManager.SendMixpanelEvent("Manage Freedom Clicked in App", properties);
            Process.Start("https://service.example/manage");
        });
        
        /// <summary>
        /// Shape of the JSON response: the devices sit under the devices key, and property names
        /// match the JSON keys.
        /// </summary>
        public class DeviceList
        {
            public DeviceList() { }
            public List<Device> devices { get; set; }
        }

        /// <summary>
        /// One device as the server returns it. Only id and name are saved to settings, so items
        /// rebuilt in the constructor have default values in the other fields.
        /// </summary>
        public class Device
        {
            public Device() { }
            public bool enabled { get; set; }
            public int id { get; set; }
            public string name { get; set; }
            public string os { get; set; }
            public string timezone { get; set; }
            public int user_id { get; set; }
            public override string ToString()
            {
                return "Device: {ID: " + id + ", Name: " + name + "}";
            }
        }
    }
}
