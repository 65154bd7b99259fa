/*
 * Adds one camera. The IP must parse and a username must be given; then the login is saved and the
 * dialog closes with true. A failed check shows its message, focuses that field and keeps the
 * dialog open.
 */
using WelbeTia.Services;
using System.Net;
using System.Windows;
using System.Windows.Input;

namespace WelbeTia
{
    /// <summary>
    /// Adds one camera by hand: its IP and login go into the credential store, and MainWindow
    /// reloads the cards when the dialog closes with true.
    /// </summary>
    public partial class ManualAdd : Window
    {
        public ManualAdd()
        {
            InitializeComponent();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Visibility = Visibility.Collapsed;
            TxtError.Text = "";

            string ip = TxtIp.Text.Trim();
            string username = TxtUsername.Text.Trim();

            if (!IPAddress.TryParse(ip, out _))
            {
                ShowError("Please enter a valid IP address.");
                TxtIp.Focus();
                return;
            }

            if (string.IsNullOrEmpty(username))
            {
                ShowError("Username is required.");
                TxtUsername.Focus();
                return;
            }

            // The password goes in untrimmed and may be empty.
            IpCredentialStore.SaveOrUpdate(ip, username, TxtPassword.Password);

            DialogResult = true;
            Close();
        }

        private void ShowError(string message)
        {
            TxtError.Text = message;
            TxtError.Visibility = Visibility.Visible;
        }
    }
}
