/*
 * Builds a dependency-injection host at construction and, on startup, decides whether the user
 * must enter details before the main window opens. OnStartup reads a JSON settings file under the
 * local application data folder; a missing file, a read or parse failure, or an empty username or
 * email all lead to the User dialog. A false dialog result ends the application; otherwise
 * MainWindow is resolved and shown. Shutdown mode stays explicit until a window is open, so
 * closing the dialog cannot end the app before MainWindow appears.
 */
using Microsoft.Extensions.DependencyInjection;
using WelbeTia.Services;
using BriroLix.Services;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace WelbeTia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static Microsoft.Extensions.Hosting.IHost HostApp { get; private set; }

        public App()
        {
            // Both windows are registered as singletons, so each resolve returns the same instance
            // for the life of the host.
            HostApp = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton<ILoggingService, FileLoggingService>();
                    services.AddSingleton<IGoogleSheetsService, GoogleSheetsService>();
                    services.AddSingleton<IEmailService, SmtpEmailService>();

                    services.AddSingleton<MainWindow>(); // Register MainWindow
                    services.AddSingleton<User>();
                })
                .Build();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Set shutdown mode to prevent premature closing
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // Load user settings from LocalAppData
            string settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AllatoPeopledata", "user_settings.json");

            // Any exception while reading or deserializing leaves settings null, which is handled
            // exactly like a missing file.
            UserSettings settings = null;
            if (File.Exists(settingsPath))
            {
                try
                {
                    string json = await File.ReadAllTextAsync(settingsPath);
                    settings = JsonSerializer.Deserialize<UserSettings>(json);
                }
                catch { settings = null; }
            }

            // Check if username and email exist
            bool settingsExist = settings != null &&
                                 !string.IsNullOrEmpty(settings.Username) &&
                                 !string.IsNullOrEmpty(settings.Email);

            if (!settingsExist)
            {
                var userDialog = HostApp.Services.GetRequiredService<User>();
                var dialogResult = userDialog.ShowDialog();

                // With explicit shutdown mode in effect, closing the dialog does not stop the app,
                // so Shutdown must be called here.
                if (dialogResult == false)
                {
                    Shutdown();
                }
                else
                {
                    // Launch MainWindow
                    var mainWindow = HostApp.Services.GetRequiredService<MainWindow>();
                    mainWindow.Show();
                }

            }
            else
            {
                // Launch MainWindow
                var mainWindow = HostApp.Services.GetRequiredService<MainWindow>();
                mainWindow.Show();
            }

            // Reset shutdown mode
            Application.Current.ShutdownMode = ShutdownMode.OnLastWindowClose;
        }


    }
}
