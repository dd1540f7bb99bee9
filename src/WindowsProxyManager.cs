/*
 * Reads and writes the current user's WinINet proxy settings in the Internet Settings registry
 * key, exposing the proxy server, the bypass list and the on/off switch as properties. Each setter
 * writes its registry value and then calls InternetSetOption to signal that settings changed and
 * to refresh them, so programs using WinINet pick up the change. The getters only read.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace FreedomPlatform
{
    class WindowsProxyManager
    {
        // These constants are for Windows' InternetSetOption API
        public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        public const int INTERNET_OPTION_REFRESH = 37;

        [DllImportAttribute("wininet.dll")]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        // This is the registry key string for the user's internet settings
        const string internetSettingsKeyName = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        // User's proxy host string
        public string ProxyHost
        {
            get
            {
                // A missing value returns the empty default, but a missing key, or a value that is
                // not a string, gives null.
                return Registry.GetValue(internetSettingsKeyName, "ProxyServer", "") as string;
            }
            set
            {
                Registry.SetValue(internetSettingsKeyName, "ProxyServer", value);
                NotifySystemProxyChanged();
            }
        }

        // User's proxy override string
        public string ProxyOverride
        {
            get
            {
                return Registry.GetValue(internetSettingsKeyName, "ProxyOverride", "") as string;
            }
            set
            {
                Registry.SetValue(internetSettingsKeyName, "ProxyOverride", value);
                NotifySystemProxyChanged();
            }
        }

        // Whether the proxy is enabled for the user
        public bool ProxyEnabled
        {
            get
            {
                var proxyEnable = Registry.GetValue(internetSettingsKeyName, "ProxyEnable", 0);
                // ProxyEnable is a DWORD and reads back as an int; a missing value, another type,
                // or any number other than 1 counts as disabled.
                return proxyEnable is int && (int)proxyEnable == 1;
            }
            set
            {
                // Passing an int makes Registry.SetValue store a DWORD, which matches what the
                // getter expects.
                Registry.SetValue(internetSettingsKeyName, "ProxyEnable", value ? 1 : 0);
                NotifySystemProxyChanged();
            }
        }

        private void NotifySystemProxyChanged()
        {
            // Settings-changed is sent first and refresh second, so the new registry values are
            // reloaded; the null handle and empty buffer make both calls global notifications with
            // no payload.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
