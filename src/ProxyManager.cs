/*
 * Runs a local filtering proxy process, points the Windows proxy setting at it, and pushes the
 * blocklist and user details to it over a local socket. StartProxyProgram launches the executable
 * and sets the proxy host and bypass list. CheckProxyStatus relaunches it when no process by that
 * name is running, then resends its data. Sends are JSON messages, each on a fresh TCP connection
 * from a background task. A shared lock keeps sends from overlapping, and failed connections are
 * retried before the failure is reported.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.IO;
using Hardcodet.Wpf.TaskbarNotification;
using System.Reflection;
using RollbarDotNet;

namespace FreedomPlatform
{
    internal class ProxyManager
    {
        /// <summary>
        /// Pause between connection attempts; with maxRpcRetries at 10, a command waits about 20
        /// seconds in all before it is given up.
        /// </summary>
        private static readonly TimeSpan rpcRetryWaitTime = TimeSpan.FromSeconds(2);

        /* Constants */

        WindowsProxyManager windowsProxyManager;
        /// <summary>
        /// Used both as the proxy's -port argument and in the system proxy host string, so the two
        /// always agree.
        /// </summary>
        private const string proxyPort = "7769";

        private const string proxyPath = @"FreedomProxy.exe";
        /// <summary>
        /// Hosts added to the proxy bypass list so that local traffic and these hosts skip the
        /// proxy.
        /// </summary>
        private readonly string[] proxyExceptions = new[] { "vendor.example", "localhost", "127.0.0.1" };
        private const int maxRpcRetries = 10;

        /* Class variables */
        private System.Diagnostics.Process proxyProcess; // Hold onto this for RPC over sockets
        private StartupItemController startupItemController = new StartupItemController();
        /// <summary>
        /// Held around each socket connect and send so that commands from concurrent tasks reach
        /// the proxy one at a time.
        /// </summary>
        private object rpcLock = new object();
        private List<string> blocklist;

        public ProxyManager()
        {
            this.blocklist = new List<string>();
            this.windowsProxyManager = new WindowsProxyManager();
        }

        public List<string> BlockedSites
        {
            get { return this.blocklist; }
            set
            {
                // This is a reference comparison. Changing the current list in place and assigning
                // it back sends nothing, so callers who edit the list must call
                // SendProxyProgramBlocklist themselves.
                if (value != this.blocklist)
                {
                    this.blocklist = value;
                    this.SendProxyProgramBlocklist();
                }
            }
        }

        public void ProxyEnabled(bool enable)
        {
            this.windowsProxyManager.ProxyEnabled = enable;
            // The startup-once item stays on if either the requested value or the value read back
            // from the proxy manager is true.
            startupItemController.ProxyUnloaderStartupOnceEnabled = enable || (windowsProxyManager.ProxyEnabled);
        }

        public void StartProxyProgram(string oauthToken)
        {
            this.StartProxyExecutable();

            string localhostProxyURI = string.Format("localhost:{0}", proxyPort);

            // The same local host and port serve both http and https, e.g.
            // "http=localhost:7769;https=localhost:7769".
            this.windowsProxyManager.ProxyHost = String.Format("http={0};https={1}", localhostProxyURI, localhostProxyURI);
            this.AddProxyExceptions(proxyExceptions);
        }

        public void StopProxyProgram()
        {
            this.ProxyEnabled(false);
            this.StopProcessName(proxyPath);
        }

        private void AddProxyExceptions(string[] exceptions)
        {
            // make an array of unique exceptions from the existing and the given exceptions
            string[] allUniqueExceptions = this.windowsProxyManager.ProxyOverride.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                                              .Union(exceptions).ToArray();

            this.windowsProxyManager.ProxyOverride = string.Join(";", allUniqueExceptions);
        }

        private string UserInfoArguments()
        {
            string arguments = "";

            SessionManager sessionManager = SessionManager.Instance;
            // Zero and an empty account type mean the value is unknown, so the flag is left out.
            // Each flag starts with a space so it can be appended directly after earlier
            // arguments.
            if (sessionManager.UserID != 0)
            {
                arguments = arguments + " -user-id=" + sessionManager.UserID;
            }
            if (sessionManager.DeviceID != 0)
            {
                arguments = arguments + " -device-id=" + sessionManager.DeviceID;
            }
            if (sessionManager.AccountType != "")
            {
                // Quotes are stripped so the value can't close the quoted argument early. A null
                // account type passes the check above and produces -account-type="".
                arguments = arguments + " -account-type=\"" + (sessionManager.AccountType ?? "").Replace("\"", "") + "\"";
            }

            return arguments;
        }

        private void StartProxyExecutable()
        {

            ProcessStartInfo startInfo = new ProcessStartInfo(proxyPath);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;

            // The arguments come out as the token flag, then any user flags, then the port, e.g.
            // `-mixpanel-token=T -user-id=5 -port=7769`.
            startInfo.Arguments = "-mixpanel-token=" + Common.MixpanelToken;

            startInfo.Arguments += UserInfoArguments();

            startInfo.Arguments += " -port=" + proxyPort;

            // Start the process with the info we specified.
            try
            {
                // If the launch fails, proxyProcess keeps its previous value, the user is alerted
                // and the error is reported. Nothing is rethrown.
                this.proxyProcess = Process.Start(startInfo);
            }
            catch (Win32Exception ex)
            {
                ShowLaunchErrorAlert(proxyPath, ex.Message);
                Rollbar.Report(ex, ErrorLevel.Error, null);
            }
        }

        private void StopProcessName(string exePath)
        {
            // Matching is by process name without extension, so "FreedomProxy.exe" matches every
            // "FreedomProxy" process, including ones this instance did not start.
            Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath));
            foreach (Process process in processes)
            {
                // Errors are swallowed for each process so that one process that can't be killed
                // doesn't stop the rest of the loop.
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // The process has already exited, or no process has been associated with it.
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // We are not associated with the process anymore?
                }
            }
        }

        public void CheckProxyStatus(string oauthToken)
        {
            // The check is by name only, so any running process with that name counts as the proxy
            // and no relaunch happens.
            if (System.Diagnostics.Process.GetProcessesByName(Path.GetFileNameWithoutExtension(proxyPath)).Length == 0)
            {
                StartProxyExecutable();
                // A relaunched process is sent the blocklist and user properties again through the
                // same path the BlockedSites setter uses.
                SendProxyProgramBlocklist();
            }
        }

        /// <summary>
        /// This method is async void and is started on Task.Run, so callers can't await it and get
        /// no result. The payload has the shape {"method":m,"params":p,"id":1}.
        /// </summary>
        private async void SendRpcCommand(string method, object parameters = null)
        {
            var request = new Dictionary<string, object>
            {
                {"method", method},
                {"params", parameters},
                {"id", 1}
            };

            var serialized = JsonConvert.SerializeObject(request);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(serialized);

            int tries = 0;
            while (tries < maxRpcRetries)
            {
                try
                {
                    // The lock covers only the connect and send. The retry delay runs outside it,
                    // so a waiting command doesn't block other senders.
                    lock (this.rpcLock)
                    {
                        using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                        {
                            // Commands go to port 9090 on IPv4 loopback, which is separate from
                            // proxyPort, the port that carries web traffic.
                            IPEndPoint ipEndPoint = new IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 9090);
                            client.Connect(ipEndPoint);
                            client.Send(payloadBytes);
                            client.Disconnect(false);
                            return;
                        }

                    }
                }
                catch (SocketException)
                {
                    // Only socket errors are retried. After the tenth failure the loop ends and
                    // the failure is reported.
                    tries++; // try connecting again
                    await Task.Delay(rpcRetryWaitTime);
                }
            }

            // If we still didn't connect after max retries, we're screwed
            Rollbar.Report(string.Format("Failed to send {0} command to proxy", method), ErrorLevel.Error);
        }

        public void SendProxyProgramBlocklist()
        {
            // Empty entries become "*", so ["", "a.com"] is sent as ["*", "a.com"]. The query is
            // lazy and runs when the task serializes it, so it reflects the list as it is at that
            // moment.
            IEnumerable<string> newBlocklist = BlockedSites.Select(
                                                   delegate (string site) { return site == "" ? "*" : site; }
                                               );
            // Params is a one-element array that holds the list, so the JSON is
            // "params":[["*","a.com"]]. The two sends run as separate tasks, and either may reach
            // the proxy first.
            Task.Run(() => SendRpcCommand("FreedomProxy.BlockSites", new[] { newBlocklist }));

            // Send user information as well, if we have it
            Dictionary<String, object> userInfo = new Dictionary<String, object>();
            SessionManager sessionManager = SessionManager.Instance;
            if (sessionManager.UserID != 0)
            {
                userInfo["userID"] = sessionManager.UserID.ToString();
            }
            if (sessionManager.DeviceID != 0)
            {
                userInfo["deviceID"] = sessionManager.DeviceID.ToString();
            }
            if (sessionManager.AccountType != "")
            {
                userInfo["accountType"] = sessionManager.AccountType;
            }
            Task.Run(() => SendRpcCommand("FreedomProxy.UpdateProperties", new[] { userInfo }));
        }

        private void ShowLaunchErrorAlert(string path, string exceptionMessage)
        {
            // Invoke runs the dialog on the UI thread and blocks until the user dismisses it, so
            // the event below is sent only after the dialog closes.
            Application.Current.Dispatcher.Invoke(() =>
            {//Here to maintain taskbar icon visible when main window closed.
                Window handle = new Window()
                {
                    AllowsTransparency = true,
                    Background = Brushes.Transparent,
                    WindowStyle = WindowStyle.None,
                    Top = 0,
                    Left = 0,
                    Width = 1,
                    Height = 1,
                    ShowInTaskbar = false
                };
                handle.Show();
                string title = "Freedom Error";
                string message = String.Format("There was a problem launching {0}: {1}. Please contact support@vendor.example.", path, exceptionMessage);
                MessageBox.Show(handle, message, title, MessageBoxButton.OK);
            }
            );
            Dictionary<string, object> properties = new Dictionary<string, object>();
            properties["Message"] = exceptionMessage;
            properties["File"] = path;
            properties["App Path"] = Assembly.GetExecutingAssembly().Location;
            properties["App Base Directory"] = AppDomain.CurrentDomain.BaseDirectory;
            // The event records the error message, the failing path and where the app is running
            // from.
            SessionManager.Instance.SendMixpanelEvent("Proxy Launch Failed", properties);
        }

    }
}
