using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;

namespace FreedomPlatform
{
    // Manages the FreedomProxy program, which performs all of the actual
    // proxying of web traffic.  It is restarted as necessary
    internal class ProxyManager
    {
        /// <summary>
        /// Must agree with the "localhost:7769" host set in StartProxyProgram, which is written out
        /// separately.
        /// </summary>
        const string proxyPort = "7769";
        const string proxyPath = "FreedomProxy.exe";
        const string proxyManagerPath = "FreedomProxyManager.exe";
        /// <summary>
        /// Same host as Common.FreedomURI; set as the Windows proxy bypass so requests to the
        /// service skip the local filter.
        /// </summary>
        const string proxyOverride = "service.example";
        WindowsProxyManager windowsProxyManager;

        Process proxyProcess;
        Process proxyManagerProcess;

        //Should the ProxyManager request and set the pac file?
        bool proxyManagerPollingEnabled;

        List<string> blocklist;

        public ProxyManager()
        {
            // With polling off, the list is pushed from this class through
            // SendProxyProgramBlocklist instead of fetched by the manager.
            proxyManagerPollingEnabled = false;
            blocklist = new List<string>();
            windowsProxyManager = new WindowsProxyManager();
        }

        public List<string> BlockedSites
        {
            get { return blocklist; }

            set
            {
                // Reference comparison: editing the current list in place and assigning it back
                // does not resend it.
                if (value != blocklist)
                {
                    this.blocklist = value;
                    this.SendProxyProgramBlocklist();
                }
            }
        }

        // Enables or disables the Windows proxy setting.  This is what actually starts or stops
        // traffic filtering
        public void ProxyEnabled(bool enable)
        {
            windowsProxyManager.ProxyEnabled = enable;
        }

        //Starts the framework for the proxy to run through, with an OAuth Token to connect to proxy-manager
        public void StartProxyProgram(string oauthToken)
        {
            // The proxy is started before Windows is pointed at it; enabling traffic filtering is
            // a separate ProxyEnabled call.
            this.StartProxyExecutable();
            if (proxyManagerPollingEnabled)
            {
                StartProxyManagerExecutable(oauthToken);
            }

            windowsProxyManager.ProxyHost = "localhost:7769";
            windowsProxyManager.ProxyOverride = proxyOverride;
        }

        // kills all instances of proxy and proxyman
        public void StopProxyProgram()
        {
            // Windows is pointed away from the proxy before its processes are killed.
            windowsProxyManager.ProxyEnabled = false;

            StopProcessName(proxyPath);
            StopProcessName(proxyManagerPath);
        }

        //Create string of user info to be included in start command of FreedomProxy
        private string UserInfoArguments()
        {
            string userInfoOptions = "";
            SessionManager ui = SessionManager.Instance;
            // Zero IDs and an empty account type count as unset and are left out. UserID 42,
            // DeviceID 0, AccountType "free" gives " -user-id=42 -account-type=free"; the leading
            // space lets callers append it directly.
            if (ui.UserID != 0)
            {
                userInfoOptions += " -user-id=" + ui.UserID.ToString();
            }
            if (ui.DeviceID != 0)
            {
                userInfoOptions += " -device-id=" + ui.DeviceID.ToString();
            }
            if (ui.AccountType != "")
            {
                userInfoOptions += " -account-type=" + ui.AccountType;
            }
            return userInfoOptions;
        }

        // Quotes a value so it is passed to a program as a single command line argument
        private static string QuoteArgument(string value)
        {
            // An empty value still yields one argument, "".
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            // Backslashes before a quote are doubled and the quote escaped: a"b becomes "a\"b".
            var escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so they do not escape the closing quote: a\ becomes
            // "a\\".
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        // Start the FreedomProxy executable, which performs actual filtering
        private void StartProxyExecutable()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(proxyPath);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            startInfo.Arguments = "-mixpanel-token=" + Common.MixpanelToken + UserInfoArguments();


            startInfo.Arguments += " -port=" + proxyPort;

            proxyProcess = Process.Start(startInfo);
        }

        //Start the FreedomProxyManager executable, which pulls the blocklist from the server
        //and sends it to the program to be handled
        private void StartProxyManagerExecutable(string oauthToken)
        {
            var startInfo = new ProcessStartInfo(proxyManagerPath);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.Arguments = "-prod=true -oauth=" + QuoteArgument(oauthToken);
            proxyManagerProcess = Process.Start(startInfo);
        }

        // Kills all processes with the process name supplied (For killing all instances of the proxy manager and proxy)
        private void StopProcessName(string exePath)
        {
            // GetProcessesByName wants the name without ".exe". Every process with that name is
            // killed, not only ones started here.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)))
            {
                try
                {
                    process.Kill();
                }
                catch (System.InvalidOperationException)
                {
                    continue;
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    continue;
                }
            }
        }

        // Ensure that the FreedomProxy and FreedomProxyManager executables are still running
        public void CheckProxyStatus(string oauthToken)
        {
            var proxyProcs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(proxyPath));
            bool proxyRunning = proxyProcs.Length > 0;
            var proxyManagerProcs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(proxyManagerPath));
            bool proxyManagerRunning = proxyManagerProcs.Length > 0;

            // Functions as a health check as well as the method of starting the proxy the first time
            if (!proxyRunning)
            {
                // The manager is stopped with the proxy gone, so the block below starts a fresh
                // one after the new proxy.
                if (proxyManagerPollingEnabled)
                {
                    if (proxyManagerRunning)
                    {
                        StopProcessName(proxyManagerPath);
                        proxyManagerRunning = false;
                    }
                }
                StartProxyExecutable();
                // With polling off nothing else supplies the list, so it is resent after every
                // proxy restart.
                if (!proxyManagerPollingEnabled){
                    SendProxyProgramBlocklist();
                }

            }
            if (proxyManagerPollingEnabled)
            {
                if (!proxyManagerRunning)
                {
                    StartProxyManagerExecutable(oauthToken);
                }
            }
        }

        // Sends the current BlockedSites list to the executable
        public void SendProxyProgramBlocklist()
        {
            // An empty entry is sent as "*": ["a.com", ""] becomes "a.com,*".
            var sitesToBlock = BlockedSites.Select(site => site == "" ? "*" : site);
            var sendable = string.Join(",", sitesToBlock);
            // Delivered by a new instance of the manager executable with -blacklist; the returned
            // Process is not kept.
            Process.Start(new ProcessStartInfo(proxyManagerPath)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                Arguments = "-blacklist " + QuoteArgument(sendable) + UserInfoArguments()
            });
        }
    }
}
