using System;
using System.Linq;
using System.Windows;
using Encryption;
using Hardcodet.Wpf.TaskbarNotification;

namespace FreedomPlatform
{
    /// <summary>
    /// The tray application. SingleInstanceManager runs it, so a second launch only activates it.
    /// </summary>
    public partial class App : Application
    {
        public TaskbarIcon notifyIcon;

        [STAThread]
        public static void Main(string[] args)
        {
            Costura.AssemblyLoader.Attach();
            new SingleInstanceManager().Run(args);
        }

        public App()
        {
            InitializeComponent();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The view models are made before any sign-in so they see LoggedIn change; this is also
            // the first touch of SessionManager.Instance, on the UI thread.
            notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");
            notifyIcon.DataContext = new StatusViewModel();

            var settings = FreedomPlatform.Properties.Settings.Default;
            string oauthToken = AESThenHMAC.SimpleDecryptWithPassword(settings.OAuthToken, SessionManager.OAuthTokenPassword);
            if (oauthToken != null)
            {
                SessionManager.Instance.LoginWithOAuthToken(oauthToken, settings.Username);
            }
            else
            {
                OpenLoginWindow();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SessionManager.Instance.UnloadProxy();
            SessionManager.Instance.FlushMixpanelEvents();
            base.OnExit(e);
        }

        public void OpenLoginWindow()
        {
            LoginWindow loginWindow = Windows.OfType<LoginWindow>().FirstOrDefault();
            if (loginWindow == null)
            {
                new LoginWindow().Show();
            }
            else
            {
                loginWindow.Activate();
            }
        }

        /// <summary>
        /// Called on a second launch: brings the open window forward, or opens the login window
        /// when signed out.
        /// </summary>
        public void Activate()
        {
            if (!SessionManager.Instance.LoggedIn)
            {
                OpenLoginWindow();
            }
            else
            {
                Windows.OfType<Window>().LastOrDefault()?.Activate();
            }
        }
    }
}
