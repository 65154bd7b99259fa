using WelbeTia.Services;
using System.Collections.ObjectModel;
using System.Net;
using System.Windows;
using System.Windows.Input;

namespace WelbeTia
{
    /// <summary>
    /// Asks for the logins of the cameras that Auto IP Search could not log in to. Each saved
    /// login takes its IP off the list, and the dialog closes with true once the list is empty.
    /// </summary>
    public partial class Auth : Window
    {
        private readonly ObservableCollection<string> _failedIps = new ObservableCollection<string>();

        public Auth()
        {
            InitializeComponent();
            IpList.ItemsSource = _failedIps;
        }

        /// <summary>
        /// Set after construction; replaces the IPs shown and selects the first.
        /// </summary>
        public List<string> FailedIpList
        {
            get => _failedIps.ToList();
            set
            {
                _failedIps.Clear();
                foreach (var ip in value ?? new List<string>())
                    _failedIps.Add(ip);
                IpList.SelectedIndex = _failedIps.Count > 0 ? 0 : -1;
            }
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

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Visibility = Visibility.Collapsed;
            TxtError.Text = "";

            string ip = IpList.SelectedItem as string;
            string username = TxtUsername.Text.Trim();

            if (ip == null || !IPAddress.TryParse(ip, out _))
            {
                ShowError("Please select a valid IP address.");
                IpList.Focus();
                return;
            }

            if (string.IsNullOrEmpty(username))
            {
                ShowError("Username is required.");
                TxtUsername.Focus();
                return;
            }

            IpCredentialStore.SaveOrUpdate(ip, username, TxtPassword.Password);

            _failedIps.Remove(ip);
            TxtPassword.Clear();

            if (_failedIps.Count == 0)
            {
                DialogResult = true;
                Close();
                return;
            }

            IpList.SelectedIndex = 0;
        }

        private void ShowError(string message)
        {
            TxtError.Text = message;
            TxtError.Visibility = Visibility.Visible;
        }
    }
}
