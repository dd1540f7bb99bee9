using Microsoft.Win32;

namespace FreedomPlatform
{
    /// <summary>
    /// Keeps a current-user RunOnce entry that turns the user's proxy off at the next sign-in to
    /// Windows, in case the app ends without turning it off itself.
    /// </summary>
    class StartupItemController
    {
        private const string runOnceKeyName = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string proxyUnloaderName = "FreedomProxyUnloader";
        // The same value that WindowsProxyManager writes when it disables the proxy
        private const string proxyUnloaderCommand = "reg add \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\" /v ProxyEnable /t REG_DWORD /d 0 /f";

        public bool ProxyUnloaderStartupOnceEnabled
        {
            set
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(runOnceKeyName))
                {
                    if (value)
                    {
                        rk.SetValue(proxyUnloaderName, proxyUnloaderCommand);
                    }
                    else
                    {
                        rk.DeleteValue(proxyUnloaderName, false);
                    }
                }
            }
        }
    }
}
