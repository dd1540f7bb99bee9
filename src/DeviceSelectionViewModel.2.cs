/*
 * Keeps a tray submenu of the user's devices in step with a device list fetched over REST and a
 * persisted set of checked device IDs. The constructor restores both lists from application
 * settings, finds the submenu named "SelectDevicesMenuItem" in the tray ContextMenu resource, and
 * builds its entries. A handler on the shared session manager starts or stops a polling timer
 * whose ticks call UpdateDeviceInfo; a successful fetch assigns AvailableItems, which saves the
 * list and rebuilds the menu, and then prunes or seeds the selection. Menu clicks flip IDs in the
 * selection set, refresh the check marks and save the set, all through the UI dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RestSharp;
using RestSharp.Deserializers;
using FreedomPlatform.Utilities;


namespace FreedomPlatform
{
    class DeviceSelectionViewModel : INotifyPropertyChanged
    {
        #region Types

        /// <summary>
        /// Target type for deserializing the response body; the property name matches the "devices"
        /// key of the JSON.
        /// </summary>
        public class DeviceList
        {
            public List<Device> devices { get; set; }
        }

        /// <summary>
        /// One device record; the lower-case property names match the JSON field names the
        /// deserializer maps onto, and only id and name are kept in settings.
        /// </summary>
        public class Device
        {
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

        #endregion

        #region Class Variables

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Shared singleton whose LoggedIn, DeviceID and EnhancedPollingRateEnabled changes drive
        /// this class.
        /// </summary>
        private SessionManager sessionManager = SessionManager.Instance;
        /// <summary>
        /// Relative path, appended to the REST client's base address in UpdateDeviceInfo.
        /// </summary>
        private const string FreedomDeviceInfoPath = "api/v1/devices/";

        private bool menuEnabled;
        /// <summary>
        /// Submenu whose Items this class rebuilds; it stays null unless the constructor finds the
        /// named entry in the tray menu.
        /// </summary>
        private MenuItem selectionMenuItem;
        /// <summary>
        /// Created once in the constructor and re-appended after the device entries on every
        /// rebuild, like manageMenuItem.
        /// </summary>
        private MenuItem selectAllMenuItem;
        private MenuItem manageMenuItem;

        /// <summary>
        /// Mirrored into settings as "id:name" strings by the AvailableItems setter.
        /// </summary>
        private List<Device> availableItems;
        /// <summary>
        /// Checked device IDs; it can hold IDs that are not in availableItems until a successful
        /// fetch intersects the two.
        /// </summary>
        private HashSet<int> selectedItems;

        /// <summary>
        /// Created here but started only on login; its interval switches between the enhanced and
        /// normal polling values.
        /// </summary>
        private SmartDispatcherTimer infoPollingTimer;

        #endregion

        #region Initialization

        public DeviceSelectionViewModel()
        {
            // Initialize available items
            var availableSetting = Properties.Settings.Default.DevicesAvailable;
            availableItems = new List<Device>();

            // If the setting is null, the list starts empty and the menu shows only the fixed
            // entries.
            if (availableSetting != null)
            {
                try
                {
                    foreach (string item in availableSetting)
                    {
                        var device = new Device();
                        // The split yields at most two parts, so a name with colons stays whole:
                        // "12:Office:Main" gives id 12 and name "Office:Main".
                        var fields = item.Split(new Char[] { ':' }, 2);
                        // An entry without a colon or with a non-numeric prefix throws and ends
                        // the loop, keeping the devices added before it.
                        device.id = System.Int32.Parse(fields[0]);
                        device.name = fields[1];
                        availableItems.Add(device);
                    }
                }
                catch (Exception)
                {
                    // If there was an exception, just ignore and keep going
                }
            }

            // Initialize selected items
            LoadDevicesSelectedSetting();

            // Initialize submenu items
            selectAllMenuItem = new MenuItem();
            selectAllMenuItem.Header = "Select All";
            selectAllMenuItem.Command = SelectAllCommand;

            manageMenuItem = new MenuItem();
            manageMenuItem.Header = "Manage Devices";
            manageMenuItem.Command = ManageDevicesCommand;

            // Get menu items from context menu resource
            var freedomMenu = Application.Current.FindResource("FreedomTrayMenu") as ContextMenu;
            // Only top-level entries whose type is exactly MenuItem are checked, which skips
            // separators.
            foreach (Object menuItemObject in freedomMenu.Items)
            {
                if (menuItemObject.GetType() == typeof(MenuItem))
                {
                    // Find parent menu item
                    var parentMenuItem = menuItemObject as MenuItem;
                    if (parentMenuItem.Name == "SelectDevicesMenuItem")
                    {
                        selectionMenuItem = parentMenuItem;
                        // The submenu is filled as soon as it is found, from the devices and
                        // selection just loaded from settings.
                        UpdateSelectionMenu();
                    }
                }
            }
            menuEnabled = false;

            // UpdateDeviceInfo's optional parameters let it be attached directly as the Tick
            // handler below.
            infoPollingTimer = new SmartDispatcherTimer(System.Windows.Threading.DispatcherPriority.Normal);
            infoPollingTimer.Tick += this.UpdateDeviceInfo;
            infoPollingTimer.Interval = Common.EnhancedUserInfoPollingInterval;

            // Register for property changed notification on session manager
            sessionManager.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case "LoggedIn":
                        if (sessionManager.LoggedIn)
                        {
                            infoPollingTimer.Start();
                            // The selection is reloaded from settings before fetching because
                            // logging out clears the in-memory set, and UpdateDeviceInfo prunes or
                            // seeds whatever is loaded here.
                            LoadDevicesSelectedSetting();
                            this.UpdateDeviceInfo();
                        }
                        else
                        {
                            infoPollingTimer.Stop();
                            // Only the in-memory lists are cleared; the saved settings keep the
                            // last lists for the next start.
                            availableItems.Clear();
                            selectedItems.Clear();
                        }
                        break;

                    case "DeviceID":
                        // The " (This Computer)" label depends on DeviceID, so the menu is rebuilt
                        // once a nonzero ID arrives.
                        if (sessionManager.DeviceID != 0)
                        {
                            UpdateSelectionMenu();
                        }
                        break;

                    case "EnhancedPollingRateEnabled":
                        if (sessionManager.EnhancedPollingRateEnabled)
                        {
                            // Changing Interval affects the timer whether it is running or
                            // stopped.
                            infoPollingTimer.Interval = Common.EnhancedUserInfoPollingInterval;
                        }
                        else
                        {
                            infoPollingTimer.Interval = Common.NormalUserInfoPollingInterval;
                        }
                        break;
                }
            };
        }

        /// <summary>
        /// Raises a change notification on every set, even when the value does not change.
        /// </summary>
        public bool SelectDevicesEnabled
        {
            get
            {
                return menuEnabled;
            }

            set
            {
                menuEnabled = value;
                NotifyPropertyChanged("SelectDevicesEnabled");
            }
        }

        #endregion

        #region Model Actions

        public List<Device> AvailableItems
        {
            get
            {
                return availableItems;
            }

            set
            {
                // This is a reference comparison, so assigning a new list saves and rebuilds even
                // with identical contents.
                if (value != availableItems)
                {
                    availableItems = value;

                    // Saved as "id:name" strings, the format the constructor parses back.
                    var availableSetting = new ArrayList();
                    foreach (var device in availableItems)
                    {
                        availableSetting.Add(device.id + ":" + device.name);
                    }

                    Properties.Settings.Default.DevicesAvailable = availableSetting;
                    Properties.Settings.Default.Save();

                    UpdateSelectionMenu();

                    NotifyPropertyChanged("AvailableItems");
                }
            }
        }

        public HashSet<int> SelectedItems
        {
            get
            {
                return selectedItems;
            }

            set
            {
                // The setter refreshes check marks but does not save; callers call
                // SaveDevicesSelectedSetting themselves.
                if (value != selectedItems)
                {
                    selectedItems = value;

                    UpdateSelectedItems();

                    NotifyPropertyChanged("SelectedItems");
                }
            }
        }

        /// <summary>
        /// Rebuilds the submenu from scratch: one entry per device with a check mark for selected
        /// IDs, then separator, Select All, separator, Manage Devices. Dispatcher.Invoke runs the
        /// work synchronously on the UI thread, since callers include the REST continuation and
        /// property-change handlers.
        /// </summary>
        public void UpdateSelectionMenu()
        {
            App app = Application.Current as App;
            app.Dispatcher.Invoke((Action)(() =>
            {
                selectionMenuItem.Items.Clear();

                foreach (var availableItem in AvailableItems)
                {
                    var menuItem = new MenuItem();
                    menuItem.Header = availableItem.name;

                    if (availableItem.id == (int)sessionManager.DeviceID)
                    {
                        menuItem.Header = menuItem.Header + " (This Computer)";
                    }

                    menuItem.Command = ToggleSelectionCommand;
                    // The boxed id is how ToggleSelection and UpdateSelectedItems map entries back
                    // to devices; the fixed trailing entries have no parameter and are skipped.
                    menuItem.CommandParameter = availableItem.id;
                    menuItem.IsChecked = selectedItems.Contains(availableItem.id);
                    selectionMenuItem.Items.Add(menuItem);
                }

                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(selectAllMenuItem);
                selectionMenuItem.Items.Add(new Separator());
                selectionMenuItem.Items.Add(manageMenuItem);
            }));
        }

        public ICommand ToggleSelectionCommand
        {
            get
            {
                // A new command object is returned on each get; every device entry shares the same
                // handler.
                return new DelegateCommand(this.ToggleSelection);
            }
        }

        /// <summary>
        /// Flips the clicked ID only when a submenu entry carries that ID, then refreshes check
        /// marks and saves; a null parameter does nothing.
        /// </summary>
        void ToggleSelection(object state)
        {
            if (state == null)
            {
                return;
            }

            // The parameter must be a boxed int, as set on the entries by UpdateSelectionMenu.
            int id = (int)state;
            foreach (var menuItemObject in selectionMenuItem.Items)
            {
                if (menuItemObject.GetType() == typeof(MenuItem))
                {
                    var menuItem = menuItemObject as MenuItem;
                    if (menuItem.CommandParameter != null && (int)menuItem.CommandParameter == id)
                    {
                        if (SelectedItems.Contains(id))
                        {
                            SelectedItems.Remove(id);
                        }
                        else
                        {
                            SelectedItems.Add(id);
                        }
                        // Stops at the first matching entry, so an ID listed twice is flipped only
                        // once.
                        break;
                    }
                }
            }

            // The refresh and save run even when no entry matched.
            UpdateSelectedItems();

            SaveDevicesSelectedSetting();
        }

        /// <summary>
        /// Only the IsChecked state of existing entries changes; no entries are added or removed.
        /// </summary>
        private void UpdateSelectedItems()
        {
            App app = Application.Current as App;
            app.Dispatcher.Invoke((Action)(() =>
            {
                foreach (var menuItemObject in selectionMenuItem.Items)
                {
                    if (menuItemObject.GetType() == typeof(MenuItem))
                    {
                        var menuItem = menuItemObject as MenuItem;
                        if (menuItem.CommandParameter != null)
                        {
                            int id = (int)menuItem.CommandParameter;
                            menuItem.IsChecked = SelectedItems.Contains(id);
                        }
                    }
                }
            }));

        }

        private void SaveDevicesSelectedSetting()
        {
            // The settings property is an ArrayList, so the set is copied element by element; the
            // saved order follows the set's iteration order.
            var selectedArray = new ArrayList();
            foreach (var type in SelectedItems)
            {
                selectedArray.Add(type);
            }
            Properties.Settings.Default.DevicesSelected = new ArrayList(selectedArray);
            Properties.Settings.Default.Save();
        }

        private void LoadDevicesSelectedSetting()
        {
            var setting = Properties.Settings.Default.DevicesSelected;
            // A new set replaces the old one, so references to the previous set are no longer
            // updated.
            selectedItems = new HashSet<int>();

            if (setting != null)
            {
                try
                {
                    // Each stored entry is unboxed as int; a non-int entry throws and ends the
                    // loop, keeping IDs added before it.
                    foreach (int id in setting)
                    {
                        selectedItems.Add(id);
                    }
                }
                catch (Exception)
                {
                    // If there was an exception, just ignore and keep going
                }
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Fetches the device list with the session's bearer token, running the blocking Execute on
        /// a thread-pool task and resuming after the await. Only HTTP 200 is handled; any other
        /// status, including a timeout after 5000 ms, leaves the lists unchanged.
        /// </summary>
        public async void UpdateDeviceInfo(object sender=null, EventArgs e=null)
        {
            // Use RestAPI to request device data
            var oauthClient = new RestClient("https://service.example/");
            var request = new RestRequest(FreedomDeviceInfoPath, Method.GET);
            request.Timeout = 5000;
            request.AddHeader("Authorization", "Bearer " + sessionManager.authController.OAuthAccessToken);
            IRestResponse response = await Task.Run(() => oauthClient.Execute(request));

            var deserial = new JsonDeserializer();

            // Handle result
            HttpStatusCode statusCode = response.StatusCode;
            switch (statusCode)
            {
                case HttpStatusCode.OK:
                    // Deserialize response and update available and selected devices
                    try
                    {
                        var deviceList = deserial.Deserialize<DeviceList>(response);
                        // Goes through the setter, which saves the list and rebuilds the menu
                        // before the selection is adjusted.
                        AvailableItems = deviceList.devices;

                        HashSet<int> availableIDs = new HashSet<int>();
                        foreach (Device device in AvailableItems)
                        {
                            availableIDs.Add(device.id);
                        }

                        // A saved selection is pruned to listed devices, so selected {3, 7} with
                        // devices {3, 5} leaves {3}. With no saved selection, only this computer's
                        // ID is added, and only if the fetched list contains it.
                        if (Properties.Settings.Default.DevicesSelected != null)
                        {
                            // IntersectWith changes the existing set in place, so the set object
                            // stays the same.
                            SelectedItems.IntersectWith(availableIDs);
                            UpdateSelectedItems();
                            SaveDevicesSelectedSetting();
                        }
                        else
                        {
                            // Only select current DeviceID by default if we don't have an existing selection
                            if (sessionManager.DeviceID != 0 && availableIDs.Contains((int)sessionManager.DeviceID))
                            {
                                SelectedItems.Add((int)sessionManager.DeviceID);
                                UpdateSelectedItems();
                                SaveDevicesSelectedSetting();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // If there was an exception, just ignore and keep going
                    }
                    break;
            }
        }

        #endregion

        #region Command Definitions

        /// <summary>
        /// Replaces the selection with every listed ID through the setter, which refreshes check
        /// marks, then saves.
        /// </summary>
        public ICommand SelectAllCommand
        {
            get
            {
                return new DelegateCommand((s) =>
                {
                    // Build a list of all availale IDs
                    var newItems = new HashSet<int>();
                    foreach (var availableItem in AvailableItems)
                    {
                        newItems.Add(availableItem.id);
                    }

                    SelectedItems = newItems;
                    SaveDevicesSelectedSetting();
                });
            }
        }

        /// <summary>
        /// Sends an analytics event with Source "Devices" through the session manager, then opens
        /// the management page with Process.Start.
        /// </summary>
        public ICommand ManageDevicesCommand
        {
            get
            {
                return new DelegateCommand((s) =>
                {
                    var metadata = new Dictionary<string, object>();
                    metadata["Source"] = "Devices";

                    sessionManager.SendMixpanelEvent("Manage Freedom Clicked in App", metadata);

                    Process.Start("https://service.example/manage");
                });
            }
        }


        #endregion
    }
}
