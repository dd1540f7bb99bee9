/*
 * Asks the user whether to upgrade when they reach a feature their account lacks. The prompt is a
 * modal Yes/No box owned by a throwaway invisible window. On Yes it sends an analytics event and
 * opens the upgrade web page with tracking parameters; on No nothing else happens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Xceed.Wpf.Toolkit;
using System.Windows.Media;

namespace FreedomPlatform
{
    class BlockedFeatureAlert
    {
        public static void ShowUpgradeAlert(String featureName, String featureDescription)
        {
            // The 1x1 transparent, borderless window at the top-left, with no taskbar entry, only
            // serves as the box's owner; it is shown before the box and closed once the box
            // returns.
            var messageWindow = new Window()
            {
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStyle = WindowStyle.None,
                Top = 0,
                Left = 0,
                Width = 1,
                Height = 1,
                ShowInTaskbar = false,
            };
            messageWindow.Show();

            string caption = "Upgrade to use this feature";
            string message = $"To {featureDescription} and get access to other features, please upgrade your account. Would you like to upgrade now?";

            var result = System.Windows.MessageBox.Show(messageWindow, message, caption, System.Windows.MessageBoxButton.YesNo);
            messageWindow.Close();
            if (result == MessageBoxResult.Yes)
            {
                string eventSource = featureName + " Feature";
                var eventProperties = new Dictionary<string, object>()
                {
                    { "Source", eventSource }
                };

                SessionManager.Instance.SendMixpanelEvent("Upgrade Link Click", eventProperties);

                var currentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                // The content parameter is the escaped event source, e.g. "Export Feature", and
                // the campaign is the running assembly's file version.
                string queryString = string.Format("?utm_source=desktop&utm_medium=win&utm_content={0}&utm_campaign={1}", Uri.EscapeUriString(eventSource), currentVersion);
                Process.Start("https://vendor.example/upgrade" + queryString);
            }
        }
    }
}
