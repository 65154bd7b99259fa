using WelbeTia.Models;
using WelbeTia.Storage;
using System.Windows;
using System.Windows.Input;

namespace WelbeTia
{
    /// <summary>
    /// Edits the auto-refresh settings that MainWindow reads at start. The other AppSettings values
    /// read from the file are written back unchanged.
    /// </summary>
    public partial class Refresh : Window
    {
        private readonly ISettingsRepository _settingsRepo = new JsonSettingsRepository();

        /// <summary>
        /// The settings as read, then as saved; MainWindow applies them when the dialog closes
        /// with true.
        /// </summary>
        public AppSettings Settings { get; private set; } = new AppSettings();

        public Refresh()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Settings = await _settingsRepo.ReadAsync() ?? new AppSettings();
            ChkAutoRefresh.IsChecked = Settings.AutoRefreshEnabled;
            TxtMinutes.Text = Settings.RefreshMinutes.ToString();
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

        /// <summary>
        /// The minutes are checked only when auto-refresh is on; when it is off the stored minutes
        /// are kept as they were.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Visibility = Visibility.Collapsed;
            TxtError.Text = "";

            bool enabled = ChkAutoRefresh.IsChecked == true;
            if (enabled)
            {
                if (!int.TryParse(TxtMinutes.Text.Trim(), out int minutes) || minutes <= 0)
                {
                    TxtError.Text = "Please enter a whole number of minutes above zero.";
                    TxtError.Visibility = Visibility.Visible;
                    TxtMinutes.Focus();
                    return;
                }
                Settings.RefreshMinutes = minutes;
            }
            Settings.AutoRefreshEnabled = enabled;

            await _settingsRepo.UpsertAsync(Settings);

            DialogResult = true;
            Close();
        }
    }
}
