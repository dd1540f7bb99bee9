/*
 * Sign-in window whose two button handlers both go through Login, which asks
 * SessionManager.Instance to sign in or register and closes the window only when that call reports
 * success.
 */
using System.Windows;

namespace FreedomPlatform
{
    /// <summary>
    /// Sign in or create an account; the window closes once signed in.
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            // The window's data bindings resolve against the shared session object.
            DataContext = SessionManager.Instance;
        }

        private void SignIn(object sender, RoutedEventArgs e)
        {
            Login(false);
        }

        private void CreateAccount(object sender, RoutedEventArgs e)
        {
            Login(true);
        }

        private void Login(bool register)
        {
            // On a false result the window stays open, and the typed email and password are left
            // in place for another try.
            if (SessionManager.Instance.Login(emailTextBox.Text, passwordBox.Password, register))
            {
                Close();
            }
        }
    }
}
