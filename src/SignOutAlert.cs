/*
 * Confirmation prompts for signing out and for quitting. Both go through one helper that shows an
 * Xceed toolkit Yes/No box, with the Yes button relabelled to the action's name and No relabelled
 * Cancel. The supplied action runs only if the user picks Yes.
 */
using System;
using System.Windows;
using Xceed.Wpf.Toolkit;
using MessageBox = Xceed.Wpf.Toolkit.MessageBox;

namespace FreedomPlatform
{
    class SignOutAlert
    {
        public static void ShowSignOutAlert(Action action)
        {
            var actionName = "Sign Out";
            var messageBody = "Are you sure you want to sign out of Freedom?";
            ShowConfirmationAlert(actionName, messageBody, action);
        }

        public static void ShowQuitAlert(Action action)
        {
            var actionName = "Quit";
            var messageBody = "Are you sure you want to exit Freedom?";
            ShowConfirmationAlert(actionName, messageBody, action);
        }


        public static void ShowConfirmationAlert(String actionName, string message, Action action)
        {
            var caption = "Freedom";

            // The button labels are applied through a style passed to Show, not set on a box
            // instance.
            var customStyle = new Style();
            customStyle.Setters.Add(new Setter(MessageBox.YesButtonContentProperty, actionName));
            customStyle.Setters.Add(new Setter(MessageBox.NoButtonContentProperty, "Cancel"));

            if (MessageBox.Show(message, caption, MessageBoxButton.YesNo, customStyle) == MessageBoxResult.Yes)
            {
                action();
            }
        }
    }
}
