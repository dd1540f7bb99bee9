using System;
using System.Collections;
using System.Configuration;

namespace FreedomPlatform.Properties
{
    /// <summary>
    /// The user's saved settings. A setting with no default value reads as null until it is saved.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        public DateTime? LastAuthenticatedTime
        {
            get { return (DateTime?)this["LastAuthenticatedTime"]; }
            set { this["LastAuthenticatedTime"] = value; }
        }

        [UserScopedSetting]
        public DateTime? LastActiveSessionTime
        {
            get { return (DateTime?)this["LastActiveSessionTime"]; }
            set { this["LastActiveSessionTime"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string OAuthToken
        {
            get { return (string)this["OAuthToken"]; }
            set { this["OAuthToken"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Username
        {
            get { return (string)this["Username"]; }
            set { this["Username"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MixpanelID
        {
            get { return (string)this["MixpanelID"]; }
            set { this["MixpanelID"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string DeviceID
        {
            get { return (string)this["DeviceID"]; }
            set { this["DeviceID"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string AccountType
        {
            get { return (string)this["AccountType"]; }
            set { this["AccountType"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int TrialSessionsLeft
        {
            get { return (int)this["TrialSessionsLeft"]; }
            set { this["TrialSessionsLeft"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SystemUUID
        {
            get { return (string)this["SystemUUID"]; }
            set { this["SystemUUID"] = value; }
        }

        [UserScopedSetting]
        public ArrayList DevicesAvailable
        {
            get { return (ArrayList)this["DevicesAvailable"]; }
            set { this["DevicesAvailable"] = value; }
        }

        [UserScopedSetting]
        public ArrayList DevicesSelected
        {
            get { return (ArrayList)this["DevicesSelected"]; }
            set { this["DevicesSelected"] = value; }
        }

        [UserScopedSetting]
        public ArrayList BlocklistsAvailable
        {
            get { return (ArrayList)this["BlocklistsAvailable"]; }
            set { this["BlocklistsAvailable"] = value; }
        }

        [UserScopedSetting]
        public ArrayList BlocklistsSelected
        {
            get { return (ArrayList)this["BlocklistsSelected"]; }
            set { this["BlocklistsSelected"] = value; }
        }

        [UserScopedSetting]
        public ArrayList RecentSessionTimesUsed
        {
            get { return (ArrayList)this["RecentSessionTimesUsed"]; }
            set { this["RecentSessionTimesUsed"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RunOnStartup
        {
            get { return (bool)this["RunOnStartup"]; }
            set { this["RunOnStartup"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool StrongModeEnabled
        {
            get { return (bool)this["StrongModeEnabled"]; }
            set { this["StrongModeEnabled"] = value; }
        }
    }
}
