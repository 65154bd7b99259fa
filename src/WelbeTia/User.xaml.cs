/*
 * Shows a dialog that collects a username and an email, checks them, saves them through
 * UserSettingsManager and closes with DialogResult true. The close button closes the dialog with
 * false instead.
 */
using WelbeTia.Services;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace WelbeTia
{
    public partial class User : Window
    {
        public User()
        {
            InitializeComponent();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The left-button check guards DragMove, which throws if it is called while the left
            // button is not pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            // The previous error is cleared first, so at most one validation message is shown.
            TxtError.Visibility = Visibility.Collapsed;
            TxtError.Text = "";

            string username = TxtUsername.Text.Trim();
            string email = TxtEmail.Text.Trim();

            // The checks run in a fixed order: username, then an empty email, then the email
            // format. The first failure shows its message, focuses its field and stops.
            if (string.IsNullOrEmpty(username))
            {
                TxtError.Text = "Username is required.";
                TxtError.Visibility = Visibility.Visible;
                TxtUsername.Focus();
                return;
            }

            if (string.IsNullOrEmpty(email))
            {
                TxtError.Text = "Email is required.";
                TxtError.Visibility = Visibility.Visible;
                TxtEmail.Focus();
                return;
            }

            if (!IsValidEmail(email))
            {
                TxtError.Text = "Please enter a valid email address.";
                TxtError.Visibility = Visibility.Visible;
                TxtEmail.Focus();
                return;
            }

            var settings = new UserSettings
            {
                Username = username,
                Email = email
            };

            // The dialog closes only after the save finishes.
            await UserSettingsManager.SaveAsync(settings);

            DialogResult = true;
            Close();
        }

        internal static bool IsValidEmail(string email)
        {
            // very simple email check
            string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            return Regex.IsMatch(email, pattern);
        }
    }
}
