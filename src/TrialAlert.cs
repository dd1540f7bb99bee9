/*
 * Upgrade prompts for trial accounts, shown after a session ends or at launch, worded from the
 * number of free sessions left. Both entry points run the prompt on the application's UI thread
 * with a synchronous dispatcher Invoke. They can therefore be called from another thread, and the
 * caller waits until the box is answered. The shared helper shows Upgrade Now / Upgrade Later
 * buttons and then sends one of two analytics events tagged with the source and the session count;
 * Yes also opens the upgrade page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace FreedomPlatform
{
    class TrialAlert
    {
        const string upgradeNowLabel = "Upgrade Now";
        const string upgradeLaterLabel = "Upgrade Later";
        const string upgradeURL = "https://vendor.example/plans";

        public static void ShowSessionCompleteAlert(int sessionsLeft)
        {
            // Only exactly 1 is singular, so 0 reads "0 free sessions left".
            string sessionLabel = (sessionsLeft == 1) ? "session" : "sessions";
            string message = string.Format("Freedom session complete. {0} free {1} left.", sessionsLeft, sessionLabel);

            Application.Current.Dispatcher.Invoke(() =>
            {
                ShowUpgradeAlert(message, "Session Complete", sessionsLeft);
            });
        }

        public static void ShowLaunchAlert(int sessionsLeft)
        {
            string message;
            // There are three cases: exactly 1, more than 1, and zero or negative, which is worded
            // as an expired trial.
            if (sessionsLeft == 1)
            {
                message = "There is 1 free session left in your Freedom trial.";
            }
            else if (sessionsLeft > 0)
            {
                message = String.Format("There are {0} free sessions left in your Freedom trial.", sessionsLeft);
            }
            else
            {
                message = "Your Freedom trial has expired - stay productive by upgrading now.";
            }


            Application.Current.Dispatcher.Invoke(() =>
            {
                ShowUpgradeAlert(message, "App Launch", sessionsLeft);
            });
        }
        
        public static void ShowUpgradeAlert(String message, String eventName, int sessionsLeft)
        {
            var caption = "Freedom";

            Style customStyle = new Style();
            customStyle.Setters.Add(new Setter(MessageBox.YesButtonContentProperty, upgradeNowLabel));
            customStyle.Setters.Add(new Setter(MessageBox.NoButtonContentProperty, upgradeLaterLabel));
            MessageBoxResult response = MessageBox.Show(message, caption, MessageBoxButton.YesNo, customStyle);

            var eventProperties = new Dictionary<string, object>()
            {
                { "Source", eventName },
                { "Sessions Left", sessionsLeft }
            };

            SessionManager sessionManager = SessionManager.Instance;
            // Yes counts as an upgrade click, and any other result counts as Upgrade Later; both
            // events carry the same properties.
            if (response == MessageBoxResult.Yes)
            {
                sessionManager.SendMixpanelEvent("Upgrade Link Click", eventProperties);
                
                var currentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                // The content parameter is the event name, either "Session Complete" or "App
                // Launch", escaped, and the campaign is the assembly's file version.
                string queryString = string.Format("?utm_source=desktop&utm_medium=win&utm_content={0}&utm_campaign={1}", Uri.EscapeUriString(eventName), currentVersion);
                Process.Start("https://vendor.example/upgrade" + queryString);
            }
            else
            {
                sessionManager.SendMixpanelEvent("Upgrade Later Clicked", eventProperties);
            }
        }
    }
}
