/*
 * Collects a bug report, checks its fields, appends it as a row through the sheets service, and
 * then e-mails it with the picked files. The name and e-mail start from the saved user settings.
 * The picked paths stay in a list bound to FileList until Submit reads each file into memory. The
 * sheet write comes first, so if it throws, or a file cannot be read, nothing is e-mailed and the
 * form stays open. The window closes with true only when the e-mail service reports success.
 */
using BriroLix.Models;
using BriroLix.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Internal;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Win32;
using WelbeTia.Services;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace BriroLix
{
    /// <summary>
    /// The feedback form: the record goes to the sheet, and by e-mail to the address that
    /// SmtpEmailService sends from, with the picked files attached.
    /// </summary>
    public partial class BugReport : Window
    {
        /// <summary>
        /// Every report goes to this one address; the reporter's own address is used only as
        /// ReplyTo.
        /// </summary>
        private const string ReportAddress = "firmware.rnd@mail.example";

        private readonly IEmailService _emailService;
        private readonly IGoogleSheetsService _sheetsService;
        /// <summary>
        /// Holds full paths in pick order; the same file picked twice is listed twice and attached
        /// twice.
        /// </summary>
        private readonly ObservableCollection<string> _files = new ObservableCollection<string>();

        public BugReport(IEmailService emailService, IGoogleSheetsService sheetsService)
        {
            InitializeComponent();
            _emailService = emailService;
            _sheetsService = sheetsService;
            FileList.ItemsSource = _files;

            // Starts with the name and e-mail saved on the first run.
            var user = UserSettingsManager.Load();
            // With no saved user, both fields keep the values the markup gives them.
            if (user != null)
            {
                TxtName.Text = user.Username;
                TxtEmail.Text = user.Email;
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

        private void BtnAddFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog() == true)
                foreach (var file in dialog.FileNames)
                    _files.Add(file);
        }

        private async void BtnSubmit_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Visibility = Visibility.Collapsed;
            TxtError.Text = "";

            string name = TxtName.Text.Trim();
            string email = TxtEmail.Text.Trim();
            // Version is not checked, so an empty version is sent as an empty cell and an empty
            // table row.
            string version = TxtVersion.Text.Trim();
            string description = TxtDescription.Text.Trim();

            if (string.IsNullOrEmpty(name))
            {
                ShowError("Customer ID/Name is required.");
                TxtName.Focus();
                return;
            }

            if (!WelbeTia.User.IsValidEmail(email))
            {
                ShowError("Please enter a valid email address.");
                TxtEmail.Focus();
                return;
            }

            if (string.IsNullOrEmpty(description))
            {
                ShowError("Description is required.");
                TxtDescription.Focus();
                return;
            }

            // The button stays off across both awaits, so a second click cannot append a second
            // row or send a second mail; finally turns it back on for every outcome.
            BtnSubmit.IsEnabled = false;
            try
            {
                // Reads every file whole at this point; a file deleted or locked since it was
                // picked throws into the catch before the sheet or the mail is touched.
                var files = _files.Select(ToFormFile).ToList();
                var record = new FeedbackRecord
                {
                    TimeStemp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Customer_ID_Name = name,
                    Email = email,
                    Version = version,
                    Description = description,
                    // A copy, because the sheets service adds the application log to this list
                    // and the e-mail service attaches that log itself.
                    Attachments = new List<IFormFile>(files)
                };

                await _sheetsService.AppendAsync(record);

                var request = new EmailRequest
                {
                    To = new List<string> { ReportAddress },
                    ReplyTo = email,
                    Subject = $"Bug Report - {name}",
                    Body = BuildBody(record),
                    IsHtml = true
                };

                // A failed send comes back as false with a message, not as an exception; the row
                // is already in the sheet by then, so submitting again appends a second one.
                var (success, message) = await _emailService.SendWithFilesAsync(request, files);
                MessageBox.Show(message, "Bug Report", MessageBoxButton.OK,
                    success ? MessageBoxImage.Information : MessageBoxImage.Error);

                if (success)
                {
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // The sheet could not take the record; the form stays open to send again.
                MessageBox.Show(ex.Message, "Bug Report", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnSubmit.IsEnabled = true;
            }
        }

        /// <summary>
        /// Builds one table row per field; values are HTML-encoded, so a description "a&lt;b" shows
        /// as typed and becomes "a&amp;lt;b" in the body.
        /// </summary>
        private static string BuildBody(FeedbackRecord r)
        {
            var sb = new StringBuilder();
            sb.Append("<h3>Bug Report</h3><table>");
            void Row(string label, string value) =>
                sb.Append($"<tr><td><b>{label}</b></td><td>{WebUtility.HtmlEncode(value)}</td></tr>");
            Row("Time", r.TimeStemp);
            Row("Customer ID/Name", r.Customer_ID_Name);
            Row("Email", r.Email);
            Row("Version", r.Version);
            Row("Description", r.Description);
            sb.Append("</table>");
            return sb.ToString();
        }

        private static IFormFile ToFormFile(string path)
        {
            var stream = new MemoryStream(File.ReadAllBytes(path));
            var fileName = Path.GetFileName(path);
            // The content type comes from the extension, for example log.txt gives text/plain; an
            // unknown or missing extension falls back to application/octet-stream.
            if (!new FileExtensionContentTypeProvider().TryGetContentType(fileName, out var contentType))
                contentType = "application/octet-stream";

            // Headers must be set before ContentType, because FormFile stores ContentType in
            // Headers and would otherwise fail on null.
            return new FormFile(stream, 0, stream.Length, "Attachments", fileName)
            {
                Headers = new HeaderDictionary(),
                ContentType = contentType
            };
        }

        private void ShowError(string message)
        {
            TxtError.Text = message;
            TxtError.Visibility = Visibility.Visible;
        }
    }
}
