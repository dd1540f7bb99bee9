/*
 * A draggable window for choosing a custom session length in hours and minutes from two combo
 * boxes. It is preselected from a length given in minutes and placed near the mouse pointer. Each
 * selection change recomputes the total in minutes and stores it as the start button's command
 * parameter, so whatever the button runs receives the chosen length; a zero length is raised to
 * one minute. Left-dragging anywhere moves the window, and the close handler only closes it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FreedomPlatform
{
    /// <summary>
    /// Interaction logic for CustomSessionLengthWindow.xaml
    /// </summary>
    public partial class CustomSessionLengthWindow : Window
    {
        public CustomSessionLengthWindow(int sessionTime = 30)
        {
            InitializeComponent();

            this.MouseDown += new System.Windows.Input.MouseButtonEventHandler(Window_MouseDown);

            hoursComboBox.Items.Clear();
            for (int i = 0; i < 24; i++)
            {
                hoursComboBox.Items.Add(i);
            }

            minutesComboBox.Items.Clear();
            // Minutes run 0 to 5 one by one, then 10 to 55 in steps of 5, which makes 16 entries;
            // index 1 holds the value 1.
            for (int i = 0; i <= 5; i++)
            {
                minutesComboBox.Items.Add(i);
            }
            for (int i = 10; i < 60; i += 5)
            {
                minutesComboBox.Items.Add(i);
            }
            // The default 30 splits into 0 hours and 30 minutes. A length of 37 has no matching
            // minute entry, and 1440 or more has no matching hour entry, so the selection stays
            // empty and the checks below fall back to index 0.
            int hours = sessionTime / 60;
            int minutes = sessionTime % 60;
            hoursComboBox.SelectedValue = hours;
            minutesComboBox.SelectedValue = minutes;

            if (hoursComboBox.SelectedIndex < 0)
                hoursComboBox.SelectedIndex = 0;

            if (minutesComboBox.SelectedIndex < 0)
                minutesComboBox.SelectedIndex = 0;

            System.Drawing.Point mousePosition = System.Windows.Forms.Control.MousePosition;
            int screenEdgeOffset = 100;
            var left = screenEdgeOffset;
            var top = screenEdgeOffset;
            var bottom = SystemParameters.PrimaryScreenHeight - this.Height - screenEdgeOffset;
            var right = SystemParameters.PrimaryScreenWidth - this.Width - screenEdgeOffset;

            // The window's bottom-right corner is put at the pointer, then clamped to keep 100
            // units from each edge of the primary screen. For example, pointer Y=50 with Height
            // 300 gives -250, which is raised to 100.
            Top = Math.Min(Math.Max(mousePosition.Y - this.Height, top), bottom);
            Left = Math.Min(Math.Max(mousePosition.X - this.Width, left), right);
        }

        private void SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int hours = Convert.ToInt32(hoursComboBox.SelectedValue);
            int minutes = Convert.ToInt32(minutesComboBox.SelectedValue);
            // Index 1 of the minutes list is the value 1, so both the box and the local value
            // become one minute.
            if (hours == 0 && minutes == 0)
            {
                minutesComboBox.SelectedIndex = 1;
                minutes = 1;
            }
            // For example, 1 hour and 15 minutes gives 75.
            this.startSessionButton.CommandParameter = (hours * 60) + minutes;

            if (hours == 1)
                this.hoursLabel.Content = "hour";
            else
                this.hoursLabel.Content = "hours";

            if (minutes == 1)
                this.minutesLabel.Content = "minute";
            else
                this.minutesLabel.Content = "minutes";
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
