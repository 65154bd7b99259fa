/*
 * Lets the user pick a local date-time range, finds camera devices whose host name contains
 * "People", logs into each one to get a salt, and writes their entry, exit and pass counts to an
 * Excel workbook built with ClosedXML. The date pickers, half-hour time combos and free-text boxes
 * are kept in step with each other, and the isUpdatingFromPicker flag stops their change handlers
 * from firing each other in a loop. The export handler parses the two text boxes and picks a
 * granularity from the span. It then calls one builder, and each builder calls BuildHeader for the
 * layout, QueryCountsAsync once per camera per row, and FinalizeSheet for styling. One HttpClient
 * and one CookieContainer are shared by the login and count services and live until the window
 * closes.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ClosedXML.Excel;
using WelbeTia.Models;
using WelbeTia.Services;
using BriroLix.Services;
using AllatoPeopleCounting.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;



namespace WelbeTia
{
    public partial class Export : Window
    {
        /// <summary>
        /// Source of the per-camera counts read by QueryCountsAsync; assigned once in the
        /// constructor and using the same HttpClient as _upgradeService.
        /// </summary>
        private readonly CustomerFlowService _customerFlowService;
        /// <summary>
        /// Used by ConnectAndGetSaltAsync to log into each camera and obtain the salt that
        /// QueryCountsAsync passes with every count request.
        /// </summary>
        private readonly UpgradeService _upgradeService;
        /// <summary>
        /// Device discovery used by GetPeopleIpsAsync to list the cameras before any login happens.
        /// </summary>
        private readonly IDeviceDetailServices _discovery;

        /// <summary>
        /// Re-entrancy guard. It is set to true while code writes picker, combo or text-box values,
        /// so the change handlers those writes raise return at once instead of writing back into
        /// the control that started the change.
        /// </summary>
        private bool isUpdatingFromPicker = false;

        /// <summary>
        /// Passed to DeviceDetailServices and CustomerFlowService; UpgradeService gets its own
        /// ILogger from a separate factory below.
        /// </summary>
        private readonly ILoggingService _logger;
        public Export(ILoggingService logger)
        {
            
            // Must run first, because every later step in the constructor reads or writes controls
            // that the XAML creates.
            InitializeComponent();

            _logger = logger;

            // cookie-aware client for UpgradeService
            var cookies = new CookieContainer();
            // Both services receive this client, so cookies set by responses to either service's
            // requests are held in one container and sent with later requests made through this
            // client.
            var httpClient = new HttpClient(new HttpClientHandler
            {
                CookieContainer = cookies,
                UseCookies = true
            });
            // Ties the client's lifetime to the window; any request made after the window has
            // closed would use a disposed client.
            Closed += (_, _) => httpClient.Dispose();

            _discovery = new DeviceDetailServices(_logger);

            // No logging providers are added, so messages UpgradeService writes through this
            // logger go nowhere; the factory itself is disposed when the constructor returns.
            using var loggerFactory = LoggerFactory.Create(builder => { });
            _upgradeService = new UpgradeService(httpClient, cookies, loggerFactory.CreateLogger<UpgradeService>());

            // Host and salt are not fixed here; QueryCountsAsync passes them on each call.
            _customerFlowService = new CustomerFlowService(
                _logger,
                httpClient,
                "",
                "",
                "",
                80);

            // The combos are filled before the default dates are set so the time lists exist, and
            // the TextChanged handlers are attached only after the default text is in place.
            PopulateTimeCombo();
            SetDefaultDates();

            StartDateTimeBox.TextChanged += StartDateTimeBox_TextChanged;
            EndDateTimeBox.TextChanged += EndDateTimeBox_TextChanged;
        }

        /// <summary>
        /// Fills both combos with the same 48 strings "00:00", "00:30", … "23:30". The text-box
        /// handlers later find a time in these lists with IndexOf, so the exact "HH:mm" string form
        /// matters.
        /// </summary>
        private void PopulateTimeCombo()
        {
            for (int hour = 0; hour < 24; hour++)
            {
                for (int min = 0; min < 60; min += 30)
                {
                    string time = $"{hour:D2}:{min:D2}";
                    StartTimeCombo.Items.Add(time);
                    EndTimeCombo.Items.Add(time);
                }
            }
            // Start defaults to the first slot (00:00) and end to the last (23:30), matching the
            // default text written by SetDefaultDates.
            StartTimeCombo.SelectedIndex = 0;
            EndTimeCombo.SelectedIndex = EndTimeCombo.Items.Count - 1;
        }

        /// <summary>
        /// Puts both pickers on today and writes the matching full-day text, with the guard raised
        /// so none of the picker or text handlers rewrite what is being set.
        /// </summary>
        private void SetDefaultDates()
        {
            isUpdatingFromPicker = true;
            StartDatePicker.SelectedDate = DateTime.Today;
            EndDatePicker.SelectedDate = DateTime.Today;
            StartDateTimeBox.Text = DateTime.Today.ToString("yyyy-MM-dd") + " 00:00:00";
            EndDateTimeBox.Text = DateTime.Today.ToString("yyyy-MM-dd") + " 23:30:00";
            isUpdatingFromPicker = false;
        }

        /// <summary>
        /// Runs while the user types. Only text matching "yyyy-MM-dd HH:mm:ss" exactly is used; any
        /// other text is left alone with no message until export parses it again.
        /// </summary>
        private void StartDateTimeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isUpdatingFromPicker) return;
            if (DateTime.TryParseExact(StartDateTimeBox.Text, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt))
            {
                // Raised so the picker and combo handlers fired by these assignments don't
                // overwrite the text the user is still typing.
                isUpdatingFromPicker = true;
                StartDatePicker.SelectedDate = dt.Date;
                string timeStr = dt.ToString("HH:mm");
                // Seconds are dropped, and only a time on a half-hour boundary is found. For
                // example "10:30:45" selects "10:30", while "10:15:00" finds no entry and the
                // combo keeps its previous selection.
                int index = StartTimeCombo.Items.IndexOf(timeStr);
                if (index >= 0) StartTimeCombo.SelectedIndex = index;
                isUpdatingFromPicker = false;
            }
        }
        /// <summary>
        /// Mirror of the start handler for the end text box, end picker and end time combo.
        /// </summary>
        private void EndDateTimeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (isUpdatingFromPicker) return;
            if (DateTime.TryParseExact(EndDateTimeBox.Text, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dt))
            {
                isUpdatingFromPicker = true;
                EndDatePicker.SelectedDate = dt.Date;
                string timeStr = dt.ToString("HH:mm");
                int index = EndTimeCombo.Items.IndexOf(timeStr);
                if (index >= 0) EndTimeCombo.SelectedIndex = index;
                isUpdatingFromPicker = false;
            }
        }

        /// <summary>
        /// Writes "yyyy-MM-dd HH:mm:00" into the given box. It returns without writing when the
        /// guard is already set, which is the case when the picker or combo change was itself
        /// caused by parsing that text box.
        /// </summary>
        private void UpdateTextBox(TextBox textBox, DateTime date, string time)
        {
            if (isUpdatingFromPicker) return;
            isUpdatingFromPicker = true;
            textBox.Text = $"{date:yyyy-MM-dd} {time}:00";
            isUpdatingFromPicker = false;
        }

        /// <summary>
        /// A picked start date is combined with the currently selected start time, or with "00:00"
        /// if no time is selected.
        /// </summary>
        private void StartDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StartDatePicker.SelectedDate != null && !isUpdatingFromPicker)
            {
                string time = StartTimeCombo.SelectedItem?.ToString() ?? "00:00";
                UpdateTextBox(StartDateTimeBox, StartDatePicker.SelectedDate.Value, time);
            }
        }
        /// <summary>
        /// Same as the start handler, but an unselected end time falls back to "23:30", the last
        /// combo slot.
        /// </summary>
        private void EndDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EndDatePicker.SelectedDate != null && !isUpdatingFromPicker)
            {
                string time = EndTimeCombo.SelectedItem?.ToString() ?? "23:30";
                UpdateTextBox(EndDateTimeBox, EndDatePicker.SelectedDate.Value, time);
            }
        }
        /// <summary>
        /// A time change is ignored until a start date has been picked, because the text needs both
        /// parts.
        /// </summary>
        private void StartTimeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StartDatePicker.SelectedDate != null && !isUpdatingFromPicker)
            {
                string time = StartTimeCombo.SelectedItem?.ToString() ?? "00:00";
                UpdateTextBox(StartDateTimeBox, StartDatePicker.SelectedDate.Value, time);
            }
        }
        /// <summary>
        /// End-side twin of StartTimeCombo_SelectionChanged, using the end picker and the "23:30"
        /// fallback.
        /// </summary>
        private void EndTimeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EndDatePicker.SelectedDate != null && !isUpdatingFromPicker)
            {
                string time = EndTimeCombo.SelectedItem?.ToString() ?? "23:30";
                UpdateTextBox(EndDateTimeBox, EndDatePicker.SelectedDate.Value, time);
            }
        }

      

       
        /// <summary>
        /// Maps a time to its half-hour slot, rounding down. For 14:47 the result is (14·60 + 30) /
        /// 30 = 29, which is "14:30". The result is clamped to the combo's range, and 0 is returned
        /// for a null or empty combo.
        /// </summary>
        private int GetEndSlotIndexOrDefault(ComboBox endTimeCombo, DateTime now)
        {
            if (endTimeCombo?.Items == null || endTimeCombo.Items.Count == 0)
                return 0;

            // index for current HH:mm (30-minute slots). .floor to 30 mins:
            int slot = ((now.Hour * 60) + (now.Minute / 30 * 30)) / 30;

            // clamp
            return Math.Max(0, Math.Min(slot, endTimeCombo.Items.Count - 1));
        }
        /// <summary>
        /// Preset ranges. The start is today minus N days at 00:00 and the end is the current time
        /// rounded down to the half hour. Everything runs with the guard raised, and the text boxes
        /// are written directly because UpdateTextBox would return early while the guard is set.
        /// </summary>
        private void HeaderRangeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (HeaderRangeCombo.SelectedItem is ComboBoxItem item)
            {
                // The visible text of the chosen ComboBoxItem is matched against the case labels;
                // text that matches none of them changes nothing.
                string selected = item.Content?.ToString();
                if (string.IsNullOrEmpty(selected))
                    return;

                // Read once, so the end date, the end text and the combo slot all describe the
                // same moment.
                DateTime now = DateTime.Now;

                // floor "now" to the nearest 30-min slot for "End"
                DateTime endSlotDt = new DateTime(now.Year, now.Month, now.Day, now.Hour, (now.Minute / 30) * 30, 0);

                // index of the current slot (0..47 for 12:00 AM..11:30 PM)
                int currentSlotIndex = ((now.Hour * 60) + (now.Minute / 30 * 30)) / 30;

                // ensure it's within available items
                int clampedIndex = Math.Min(currentSlotIndex, EndTimeCombo?.Items.Count - 1 ?? 0);

                // The finally block lowers the guard even if an assignment throws; otherwise every
                // later picker, combo and text change would be ignored.
                isUpdatingFromPicker = true;
                try
                {


                    switch (selected)
                    {
                        // The range runs from today 00:00 to the current half-hour slot, for
                        // example 00:00:00 to 14:30:00 when run at 14:47.
                        case "Today":
                            {
                                var today = DateTime.Today;
                                StartDatePicker.SelectedDate = today;
                                EndDatePicker.SelectedDate = now.Date;
                                StartTimeCombo.SelectedIndex = 0; // 00:00
                                EndTimeCombo.SelectedIndex = clampedIndex;
                                StartDateTimeBox.Text = $"{today:yyyy-MM-dd} 00:00:00";
                                EndDateTimeBox.Text = $"{endSlotDt:yyyy-MM-dd HH:mm:ss}";
                                break;
                            }

                        case "This Week":
                            {
                                // Seven calendar days: today plus the six before it.
                                var thisWeekStart = DateTime.Today.AddDays(-6);
                                var thisWeekEnd = now.Date;
                                StartDatePicker.SelectedDate = thisWeekStart;
                                EndDatePicker.SelectedDate = thisWeekEnd;
                                StartTimeCombo.SelectedIndex = 0;
                                EndTimeCombo.SelectedIndex = clampedIndex;
                                StartDateTimeBox.Text = $"{thisWeekStart:yyyy-MM-dd} 00:00:00";
                                EndDateTimeBox.Text = $"{endSlotDt:yyyy-MM-dd HH:mm:ss}";
                                break;
                            }

                        case "This Month":
                            {
                                // Thirty-one calendar days: today plus the thirty before it.
                                var thisMonthStart = DateTime.Today.AddDays(-30);
                                var thisMonthEnd = now.Date;
                                StartDatePicker.SelectedDate = thisMonthStart;
                                EndDatePicker.SelectedDate = thisMonthEnd;
                                StartTimeCombo.SelectedIndex = 0;
                                EndTimeCombo.SelectedIndex = clampedIndex;
                                StartDateTimeBox.Text = $"{thisMonthStart:yyyy-MM-dd} 00:00:00";
                                EndDateTimeBox.Text = $"{endSlotDt:yyyy-MM-dd HH:mm:ss}";
                                break;
                            }

                        case "This Year":
                            {
                                // 365 calendar days: today plus the 364 before it.
                                var thisYearStart = DateTime.Today.AddDays(-364);
                                var thisYearEnd = now.Date;
                                StartDatePicker.SelectedDate = thisYearStart;
                                EndDatePicker.SelectedDate = thisYearEnd;
                                StartTimeCombo.SelectedIndex = 0;
                                EndTimeCombo.SelectedIndex = clampedIndex;
                                StartDateTimeBox.Text = $"{thisYearStart:yyyy-MM-dd} 00:00:00";
                                EndDateTimeBox.Text = $"{endSlotDt:yyyy-MM-dd HH:mm:ss}";
                                break;
                            }
                    }
                }
                finally
                {
                    isUpdatingFromPicker = false;
                }
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// Export flow: parse both text boxes, check the range, discover cameras, log in, choose a
        /// granularity, ask for a file name, build the workbook and save it. Because this is an
        /// async void event handler, only exceptions thrown inside its try block are caught and
        /// reported to the user.
        /// </summary>
        private async void Excleexport_Click(object sender, RoutedEventArgs e)
        {
            // Parse First
            if (!DateTime.TryParseExact(
                    StartDateTimeBox.Text,
                    "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var userStart))
            {
                // The text box must match the format exactly, including seconds; the pickers are
                // not consulted here.
                MessageBox.Show("Start Date invalid. Use format: yyyy-MM-dd HH:mm:ss", "Invalid Date",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!DateTime.TryParseExact(
                    EndDateTimeBox.Text,
                    "yyyy-MM-dd HH:mm:ss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out var userEnd))
            {
                MessageBox.Show("End Date invalid. Use format: yyyy-MM-dd HH:mm:ss", "Invalid Date",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Validate Second
            if (userEnd <= userStart)
            {
                // Equal start and end is rejected as well as a reversed range.
                MessageBox.Show("End date/time must be after start date/time.", "Invalid Range",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Both ends get the UTC offset in force now, not the offset in force on their own
            // dates.
            var localOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);

            // Setting the Kind to Unspecified lets the DateTimeOffset constructor accept any
            // offset; with Kind set to Local or Utc it throws when the offset doesn't match.
            var rangeStart = new DateTimeOffset(DateTime.SpecifyKind(userStart, DateTimeKind.Unspecified), localOffset);
            var rangeEnd = new DateTimeOffset(DateTime.SpecifyKind(userEnd, DateTimeKind.Unspecified), localOffset);




            if (rangeEnd <= rangeStart) { MessageBox.Show("End must be after Start.", "Invalid", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // The finally block clears both the overlay and the wait cursor, including the early
            // returns inside the try block.
            LoaderOverlay.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                if (rangeEnd <= rangeStart) { MessageBox.Show("End must be after Start."); return; }

                // Get people cams
                var ips = await GetPeopleIpsAsync();
                // An empty discovery result ends the export before any login or file dialog; the
                // finally block still clears the overlay.
                if (ips.Count == 0) { MessageBox.Show("No People cameras found."); return; }

                // Ensure credentials exist for every IP (default username/blank password)
                foreach (var ip in ips)
                    if (!IpCredentialStore.TryGet(ip, out _, out _))
                        IpCredentialStore.SaveOrUpdate(ip, username: "admin", password: "");

                // Read credentials from store (no prompt)
                var creds = IpCredentialStore.GetAll(); // Dictionary<IP, CredPair(Username, Password)>

                // Login & get salts cache (using stored creds)
                var saltCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each stored credential pair is tried in turn, and a discovered IP with no stored
                // entry has just been given the user name "admin" with a blank password. Only IPs
                // whose login yields a non-empty salt enter saltCache, and saltCache.Keys, not the
                // discovered list, decides which cameras get columns.
                foreach (var kv in creds)
                {
                    var ip = kv.Key;
                    var user = kv.Value.Username;
                    var pass = kv.Value.Password;
                    // Logins are awaited one after another, so the total wait grows with the
                    // number of stored IPs.
                    var salt = await ConnectAndGetSaltAsync(ip, user, pass);
                    if (!string.IsNullOrEmpty(salt))
                        saltCache[ip] = salt;
                    else
                    {
                        // A failed login only writes to debug output; that camera is left out of
                        // the workbook with no message to the user.
                        System.Diagnostics.Debug.WriteLine($"Login failed for {ip}");
                    }
                }
                // Decide grouping (UI-friendly mapping):
                var spanDays = (rangeEnd - rangeStart).TotalDays;
                // Chosen from the exact span in days. For example: "Today" or a span of exactly 2
                // days gives Hourly, the "This Week" preset (about 6.6 days) gives Daily, a 20-day
                // span gives Monthly with one sheet per calendar month it touches, and "This Year"
                // gives Yearly. Each enum name also appears in the suggested file name.
                Granularity g =
                    (spanDays <= 2) ? Granularity.Hourly :             // 1–2 days => hourly per day
                    (spanDays <= 15) ? Granularity.Daily :              // up to 2 weeks => daily rows
                    (spanDays <= 60) ? Granularity.Monthly :            // up to ~2 months => per-day rows on per-month tabs
                                       Granularity.Yearly;              // else => one sheet, monthly rows


                // The suggested name carries the granularity and the current time, for example
                // "Flow_Daily_" followed by the yyyyMMdd_HHmmss stamp.
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"Flow_{g}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    AddExtension = true,
                    OverwritePrompt = true,

                };
                // Cancelling returns before any count is queried; the finally block still restores
                // the UI.
                if (sfd.ShowDialog() != true) return;

                using var wb = new XLWorkbook();

                // Each builder gets a fresh list of the IPs that logged in, plus the salt lookup
                // keyed by those same IPs.
                switch (g)
                {
                    case Granularity.Hourly:
                        // One sheet per day; each hour is a row; 0AM..11PM
                        await BuildHourlySheetsPerDay(wb, rangeStart, rangeEnd, saltCache.Keys.ToList(), saltCache);
                        break;

                    case Granularity.Daily:
                        // One sheet per 7-day block; each day is a row; totals to the right
                        await BuildWeeklySheets_DailyRows(wb, rangeStart, rangeEnd, saltCache.Keys.ToList(), saltCache);
                        break;

                    case Granularity.Monthly:
                        // One sheet per month; days are rows; totals to the right
                        await BuildMonthlySheets_DailyRowsPerDay(wb, rangeStart, rangeEnd, saltCache.Keys.ToList(), saltCache);
                        break;

                    case Granularity.Yearly:
                        // One sheet; months are rows; totals to the right
                        await BuildMonthlySheet(wb, rangeStart, rangeEnd, saltCache.Keys.ToList(), saltCache);
                        break;
                }

                // Saving happens only after every builder has finished, so an exception from any
                // query leaves no file on disk.
                wb.SaveAs(sfd.FileName);
                MessageBox.Show("Excel exported successfully.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception from discovery, login, a count query (including the
                // InvalidOperationException thrown in QueryCountsAsync for a bad reply) or saving
                // ends up here and aborts the whole export.
                MessageBox.Show("Excel export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                LoaderOverlay.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Accepts six patterns: dash or slash separators, month-first with slashes, each with or
        /// without seconds, and surrounding whitespace allowed. Null input becomes an empty string
        /// and fails to parse.
        /// </summary>
        static bool TryParseLocal(string text, out DateTime dt)
        {
            string[] fmts = { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd HH:mm", "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm" };
            return DateTime.TryParseExact(text?.Trim() ?? "", fmts,
                   System.Globalization.CultureInfo.InvariantCulture,
                   System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dt);
        }
        // ===================== BUILDERS =====================

        // 1) 1–2 days: one sheet per DAY, rows = hours (0AM..11PM)
        private async Task BuildHourlySheetsPerDay(
     XLWorkbook wb,
     DateTimeOffset rangeStart,
     DateTimeOffset rangeEnd,
     List<string> ips,
     Dictionary<string, string> saltCache)
        {
            // One sheet per calendar day, running from rangeStart's date through the clamped end's
            // date. Every day and hour is built at rangeStart's offset.
            var localOffset = rangeStart.Offset;
            // Clamp end to now (avoid querying the future)
            var nowInRange = DateTimeOffset.Now.ToOffset(localOffset);
            // Clamps the end to the current time so no future hour is queried. A range of today
            // 00:00–23:30 exported at 14:47 stops at 14:47.
            var effectiveEnd = nowInRange < rangeEnd ? nowInRange : rangeEnd;
            // A range lying wholly in the future adds no sheet at all.
            if (effectiveEnd <= rangeStart)
                return;

            var day = rangeStart.Date;
            while (day <= effectiveEnd.Date)
            {
                var dayStart = new DateTimeOffset(day, localOffset);
                var dayEnd = dayStart.AddDays(1);

                var winStart = Max(rangeStart, dayStart);
                var winEnd = Min(effectiveEnd, dayEnd);
                // Days with no overlap get no sheet, and the date is still advanced so the loop
                // ends.
                if (winEnd <= winStart) { day = day.AddDays(1); continue; }

                // The sheet name is the day as yyyy-MM-dd, so each day's name is unique within the
                // workbook.
                var ws = wb.Worksheets.Add($"{day:yyyy-MM-dd}");
                var layout = BuildHeader(ws, $"ALLATO CUSTOMER FLOW STATISTICS - Date: {day:dd-MM-yyyy}", "Time", ips);

                // rows: 0..23
                for (int h = 0; h < 24; h++)
                {
                    // One-hour bucket at the range's offset; the end is exclusive, so consecutive
                    // hours don't overlap.
                    var hStart = new DateTimeOffset(day.Year, day.Month, day.Day, h, 0, 0, localOffset);
                    var hEnd = hStart.AddHours(1);      // exclusive

                    ws.Row(2).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                    ws.Row(2).Style.Font.SetBold().Font.FontSize = 12;
                    // clamp within window
                    var aStart = Max(winStart, hStart);
                    var aEnd = Min(winEnd, hEnd);
                    // Hours outside the window leave their row blank. Rows are placed by hour, not
                    // by count, so hour 9 always lands in row StartDataRow + 9 = 13.
                    if (aEnd <= aStart) continue;

                    int row = layout.StartDataRow + h;
                    var labelCell = ws.Cell(row, layout.FirstLabelCol);
                    // 0 gives "0AM", 9 gives "9AM", 12 gives "12PM" and 15 gives "3PM".
                    labelCell.Value = (h == 0) ? "0AM" : (h < 12 ? $"{h}AM" :
                                     (h == 12 ? "12PM" : $"{h - 12}PM"));

                    // row sums
                    int totalEntry = 0, totalExit = 0, totalPass = 0;

                    // Each camera takes three adjacent columns: with BuildHeader's layout the
                    // first camera uses columns 2–4, the second 5–7, and so on.
                    int col = layout.FirstDataCol;
                    foreach (var ip in ips)
                    {
                        // One request per camera per hour, awaited in turn. The first and last
                        // hours may be partial, for example 14:00–14:47 when clamped to now.
                        var c = await QueryCountsAsync(aStart, aEnd, ip, saltCache[ip]);
                        int e = c.entry, x = c.exit, p = c.pass;

                        ws.Cell(row, col).Value = e;
                        ws.Cell(row, col + 1).Value = x;
                        ws.Cell(row, col + 2).Value = p;

                        totalEntry += e;
                        totalExit += x;
                        totalPass += p;

                        col += 3;
                    }

                    // Row totals are the sums across all cameras for this hour, written into the
                    // three TOTAL columns.
                    ws.Cell(row, layout.TotalColEntry).Value = totalEntry;
                    ws.Cell(row, layout.TotalColExit).Value = totalExit;
                    ws.Cell(row, layout.TotalColPass).Value = totalPass;
                }

                // The From/To shown is this day's clamped window, not the whole range.
                FinalizeSheet(ws, layout, (winStart, winEnd));
                day = day.AddDays(1);
            }
        }


        // 2) up to 15 days: one sheet per 7-day block, rows = days
        private async Task BuildWeeklySheets_DailyRows(
    XLWorkbook wb,
    DateTimeOffset rangeStart,
    DateTimeOffset rangeEnd,
    List<string> ips,
    Dictionary<string, string> saltCache)
        {
            // Blocks of seven days beginning at rangeStart's date. For example, a 10-day range
            // gives block 1 with days 1–7 and block 2 with days 8–10.
            var offset = rangeStart.Offset;

            // Clamp to "now" so we don't query the future
            var nowInRange = DateTimeOffset.Now.ToOffset(offset);
            var effectiveEnd = nowInRange < rangeEnd ? nowInRange : rangeEnd;
            if (effectiveEnd <= rangeStart) return;

            

            // Blocks are numbered 1, 2, … in order, giving sheet names "01-Week", "02-Week" rather
            // than calendar week numbers.
            int weekIndex = 1; // <= numbering instead of ISO

            var weekStart = rangeStart.Date; // 7-day blocks start at rangeStart.Date
            while (weekStart <= effectiveEnd.Date)
            {
                var weekStartDto = new DateTimeOffset(weekStart, offset);
                // Exclusive block end, clamped to the current time or rangeEnd, whichever is
                // earlier.
                var weekEnd = Min(effectiveEnd, weekStartDto.AddDays(7)); // exclusive

                if (weekEnd <= weekStartDto) { weekStart = weekStart.AddDays(7); weekIndex++; continue; }

                var ws = wb.Worksheets.Add($"{weekIndex:00}-Week");
                var layout = BuildHeader(ws, $"ALLATO CUSTOMER FLOW STATISTICS ({weekIndex} - Weekly)", "Date", ips);

                int row = layout.StartDataRow;

                // iterate each date **overlapping** [rangeStart, rangeEnd) within this week
                var lastDateInclusive = (weekEnd.AddTicks(-1)).Date; // last date that overlaps
                // The end is reduced by one tick so that a block ending exactly at midnight
                // doesn't add the following date. An end at 14:47 still includes that date.
                for (var d = weekStart; d <= lastDateInclusive; d = d.AddDays(1))
                {
                    var dayStart = new DateTimeOffset(d, offset);
                    var dayEnd = dayStart.AddDays(1);

                    // clamp to both week window and overall range
                    var aStart = Max(Max(rangeStart, weekStartDto), dayStart);
                    // Clamped by the overall range, the block and the day, so the first row can
                    // start at rangeStart's time (say 09:00) and the last can stop at the current
                    // time.
                    var aEnd = Min(Min(effectiveEnd, weekEnd), dayEnd);

                    // The date label is written even when the day has no overlap, so rows stay one
                    // per date.
                    ws.Cell(row, layout.FirstLabelCol).Value = $"{d:yyyy-MM-dd}";

                    if (aEnd > aStart)
                    {
                        int totalEntry = 0, totalExit = 0, totalPass = 0;
                        int col = layout.FirstDataCol;

                        foreach (var ip in ips)
                        {
                            var salt = saltCache[ip];
                            // The IPs come from saltCache.Keys, so the indexer always finds the
                            // key here.
                            var c = await QueryCountsAsync(aStart, aEnd, ip, salt);
                            int e = c.entry, x = c.exit, p = c.pass;

                            ws.Cell(row, col + 0).Value = e;
                            ws.Cell(row, col + 1).Value = x;
                            ws.Cell(row, col + 2).Value = p;

                            totalEntry += e;
                            totalExit += x;
                            totalPass += p;
                            col += 3;
                        }

                        ws.Cell(row, layout.TotalColEntry).Value = totalEntry;
                        ws.Cell(row, layout.TotalColExit).Value = totalExit;
                        ws.Cell(row, layout.TotalColPass).Value = totalPass;
                    }
                    // else: leave only the date label if out of window

                    row++;
                }

                // From/To shows midnight of the block's first date and the clamped block end.
                FinalizeSheet(ws, layout, (weekStartDto, weekEnd));
                weekStart = weekStart.AddDays(7);
                weekIndex++; // <= increment after each block
            }
        }

        // 3) 15–60 days: one sheet per MONTH, rows = days (1..last day)
        private async Task BuildMonthlySheets_DailyRowsPerDay(
    XLWorkbook wb,
    DateTimeOffset rangeStart,
    DateTimeOffset rangeEnd,
    List<string> ips,
    Dictionary<string, string> saltCache)
        {
            // One sheet per calendar month touched by the range, with one row per day, each
            // clamped to the range and to the current time.
            var offset = rangeStart.Offset;

            // Clamp to now
            var nowInRange = DateTimeOffset.Now.ToOffset(offset);
            var effectiveEnd = nowInRange < rangeEnd ? nowInRange : rangeEnd;
            if (effectiveEnd <= rangeStart) return;

            // Starts at the first of rangeStart's month so that a range beginning mid-month still
            // falls inside the first month window.
            var m0 = new DateTimeOffset(rangeStart.Year, rangeStart.Month, 1, 0, 0, 0, offset);

            for (var m = m0; m < effectiveEnd; )
            {
                var mStart = new DateTimeOffset(m.Year, m.Month, 1, 0, 0, 0, offset);
                var firstOfNext = mStart.AddMonths(1);

                var monthStart = Max(rangeStart, mStart);
                // Exclusive month end, clamped. For the current month it is the present moment
                // rather than the first of the next month.
                var monthEnd = Min(effectiveEnd, firstOfNext); // exclusive, clamped

                // Skip empty windows (no month sheet created)
                if (monthEnd <= monthStart)
                {
                    m = firstOfNext;
                    continue;
                }

                // Named "Month-" plus yyyy-MM, so the sheet names stay unique even though every
                // sheet gets the same title.
                var ws = wb.Worksheets.Add($"Month-{mStart:yyyy-MM}");
                var layout = BuildHeader(ws, "ALLATO CUSTOMER FLOW STATISTICS (Monthly)", "Date", ips);

                int row = layout.StartDataRow;

                // Iterate only days that have overlap with [monthStart, monthEnd)
                // End date inclusive if monthEnd isn't exactly midnight
                var endIsMidnight = monthEnd.TimeOfDay == TimeSpan.Zero;
                // When the month end falls exactly at midnight, that date is excluded; otherwise
                // the date holding the end is included. For example, an end at the first of the
                // next month stops after the last day, while an end at 14:47 includes that day.
                for (var d = monthStart.Date; endIsMidnight ? d < monthEnd.Date : d <= monthEnd.Date; d = d.AddDays(1))
                {
                    var dayStart = new DateTimeOffset(d, offset);
                    var dayEnd = dayStart.AddDays(1);

                    // Overlap window for this day
                    var aStart = Max(monthStart, dayStart);
                    var aEnd = Min(monthEnd, dayEnd);

                    ws.Cell(row, layout.FirstLabelCol).Value = $"{d:yyyy-MM-dd}";

                    if(aEnd > aStart)
                    {
                        int totalEntry = 0, totalExit = 0, totalPass = 0;
                        int col = layout.FirstDataCol;

                        foreach (var ip in ips)
                        {
                            // A missing key, or a null cache, sends a null salt instead of
                            // throwing.
                            string salt = saltCache != null && saltCache.TryGetValue(ip, out var s) ? s : null;
                            var c = await QueryCountsAsync(aStart, aEnd, ip, salt);
                            int e = c.entry, x = c.exit, p = c.pass;

                            ws.Cell(row, col + 0).Value = e;
                            ws.Cell(row, col + 1).Value = x;
                            ws.Cell(row, col + 2).Value = p;

                            totalEntry += e;
                            totalExit += x;
                            totalPass += p;
                            col += 3;
                        }

                        ws.Cell(row, layout.TotalColEntry).Value = totalEntry;
                        ws.Cell(row, layout.TotalColExit).Value = totalExit;
                        ws.Cell(row, layout.TotalColPass).Value = totalPass;
                    }
                    // Always move to the next row position for the next day processed
                    row++;
                }

                // From/To shows this month's clamped window.
                FinalizeSheet(ws, layout, (monthStart, monthEnd));
                m = firstOfNext;
            }
        }


        // 4) 60+ days: one sheet, rows = months
        private async Task BuildMonthlySheet(
    XLWorkbook wb,
    DateTimeOffset rangeStart,
    DateTimeOffset rangeEnd,
    List<string> ips,
    Dictionary<string, string> saltCache)
        {
            // Builds one sheet named "Yearly" with a row per calendar month. Unlike the other
            // builders, rangeEnd is used as given, with no clamp to the current time.
            var offset = rangeStart.Offset;
            var ws = wb.Worksheets.Add("Yearly");
            var layout = BuildHeader(ws, "ALLATO CUSTOMER FLOW STATISTICS (Yearly)", "Month", ips);

            int row = layout.StartDataRow;

            // iterate month-by-month through [rangeStart, rangeEnd)
            for (var m = new DateTimeOffset(rangeStart.Year, rangeStart.Month, 1, 0, 0, 0, offset);
                 m < rangeEnd;
                 m = m.AddMonths(1))
            {
                // The first month begins at rangeStart's exact time and the last ends at rangeEnd,
                // so the edge rows may cover partial months.
                var mStart = Max(rangeStart, new DateTimeOffset(m.Year, m.Month, 1, 0, 0, 0, offset));
                var mEnd = Min(rangeEnd, m.AddMonths(1));
                if (mEnd <= mStart) continue;

                // Labelled with the month as yyyy-MM; a row is written only for months that
                // overlap the range.
                ws.Cell(row, layout.FirstLabelCol).Value = $"{m:yyyy-MM}";
                int totalEntry = 0, totalExit = 0, totalPass = 0;

                int col = layout.FirstDataCol;
                foreach (var ip in ips)
                {
                    var c = await QueryCountsAsync(mStart, mEnd, ip, saltCache[ip]);
                    int e = c.entry, x = c.exit, p = c.pass;

                    ws.Cell(row, col + 0).Value = e;
                    ws.Cell(row, col + 1).Value = x;
                    ws.Cell(row, col + 2).Value = p;

                    totalEntry += e;
                    totalExit += x;
                    totalPass += p;
                    col += 3;
                }

                ws.Cell(row, layout.TotalColEntry).Value = totalEntry;
                ws.Cell(row, layout.TotalColExit).Value = totalExit;
                ws.Cell(row, layout.TotalColPass).Value = totalPass;

                row++;
            }

            // Show exact From–To time range
            FinalizeSheet(ws, layout, (rangeStart, rangeEnd));
        }

        // one sheet, rows = years
        private async Task BuildYearlySheet(
    XLWorkbook wb,
    DateTimeOffset rangeStart,
    DateTimeOffset rangeEnd,
    List<string> ips,
    Dictionary<string, string> saltCache)
        {
            // Builds one row per calendar year, each clamped to the range, on a sheet also named
            // "Yearly", with the year number as the label.
            var offset = rangeStart.Offset;
            var ws = wb.Worksheets.Add("Yearly");
            var layout = BuildHeader(ws, "ALLATO CUSTOMER FLOW STATISTICS (Yearly)", "Year", ips);

            int row = layout.StartDataRow;

            // iterate year-by-year through [rangeStart, rangeEnd)
            for (var y = new DateTimeOffset(rangeStart.Year, 1, 1, 0, 0, 0, offset);
                 y < rangeEnd;
                 y = new DateTimeOffset(y.Year + 1, 1, 1, 0, 0, 0, offset))
            {
                // The first year starts at rangeStart's time and the last ends at rangeEnd, so the
                // edge rows may be partial years.
                var yStart = Max(rangeStart, new DateTimeOffset(y.Year, 1, 1, 0, 0, 0, offset));
                var yEnd = Min(rangeEnd, new DateTimeOffset(y.Year + 1, 1, 1, 0, 0, 0, offset));
                if (yEnd <= yStart) continue;

                ws.Cell(row, layout.FirstLabelCol).Value = y.Year;
                int totalEntry = 0, totalExit = 0, totalPass = 0;

                int col = layout.FirstDataCol;
                foreach (var ip in ips)
                {
                    var c = await QueryCountsAsync(yStart, yEnd, ip, saltCache[ip]);
                    int e = c.entry, x = c.exit, p = c.pass;

                    ws.Cell(row, col + 0).Value = e;
                    ws.Cell(row, col + 1).Value = x;
                    ws.Cell(row, col + 2).Value = p;

                    totalEntry += e;
                    totalExit += x;
                    totalPass += p;
                    col += 3;
                }

                ws.Cell(row, layout.TotalColEntry).Value = totalEntry;
                ws.Cell(row, layout.TotalColExit).Value = totalExit;
                ws.Cell(row, layout.TotalColPass).Value = totalPass;

                row++;
            }

            // Show exact From–To time range
            FinalizeSheet(ws, layout, (rangeStart, rangeEnd));
        }

        /// <summary>
        /// Builds the fixed header and returns the cell positions. Row 1 holds the title, row 2
        /// holds the label header and each IP merged over three columns, row 3 holds
        /// Entry/Exit/Pass, and data starts at row 4. With two IPs, the label is in column 1, the
        /// IPs in 2–4 and 5–7, and TOTAL in 8–10, so LastCol is 10.
        /// </summary>
        private SheetLayout BuildHeader(IXLWorksheet ws, string title, string firstLabelHeader, List<string> ips)
        {
            // Colors
            var headerEntry = XLColor.FromHtml("#10B981"); // green
            var headerExit = XLColor.FromHtml("#EF4444"); // red
            var headerPass = XLColor.FromHtml("#2563EB"); // blue
            var dataEntry = XLColor.FromHtml("#ECFDF5"); // light green
            var dataExit = XLColor.FromHtml("#FEF2F2"); // light red
            var dataPass = XLColor.FromHtml("#EFF6FF"); // light blue

            // Rows/cols (FIXED row numbers)
            int topRow = 2;       // merged IP labels row (row 2)
            // These row numbers are fixed; the builders depend on StartDataRow being 4, for
            // example hour h goes in row 4 + h.
            int titleRow = 1;       // title (row 1)
            int startDataRow = 3; // Entry/Exit/Pass row (row 3)

            int firstLabelCol = 1;
            int firstDataCol = 2;

            // Title
            ws.Row(titleRow).Height = 24;
            ws.Cell(titleRow, 1).Value = title;
            ws.Cell(titleRow, 1).Style.Font.Bold = true;
            ws.Cell(titleRow, 1).Style.Font.FontSize = 16;
            ws.Cell(titleRow, 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // First label column header over two rows (IP row & Entry/Exit/Pass row)
            // The label header is written in row 2, the top-left cell of the merge with row 3,
            // which is the only cell whose value a merge keeps.
            ws.Cell(topRow, firstLabelCol).Value = firstLabelHeader;
            // Rows 2 and 3 of the label column are merged so the label header spans both header
            // rows.
            ws.Range(topRow, firstLabelCol, startDataRow, firstLabelCol)
              .Merge()
              .Style
              .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
              .Alignment.SetVertical(XLAlignmentVerticalValues.Center);

            int col = firstDataCol;

            // The column triplets are handed on to FinalizeSheet, which colours each camera's data
            // columns from them.
            var ipHeaderColumns = new List<(int entryCol, int exitCol, int passCol)>();

            foreach (var ip in ips)
            {
                // Row 2: IP label spanning 3 columns
                ws.Cell(topRow, col).Value = ip;
                // The IP name is written in the left cell before merging, since a merge keeps only
                // the top-left value.
                ws.Range(topRow, col, topRow, col + 2)
                  .Merge()
                  .Style
                  .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
                  .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
                  .Font.SetBold();

                // Row 3: Entry / Exit / Pass
                ws.Cell(startDataRow, col + 0).Value = "Entry";
                ws.Cell(startDataRow, col + 1).Value = "Exit";
                ws.Cell(startDataRow, col + 2).Value = "Pass";

                // Header cell colors
                ws.Cell(startDataRow, col + 0).Style.Fill.SetBackgroundColor(headerEntry).Font.SetFontColor(XLColor.White);
                ws.Cell(startDataRow, col + 1).Style.Fill.SetBackgroundColor(headerExit).Font.SetFontColor(XLColor.White);
                ws.Cell(startDataRow, col + 2).Style.Fill.SetBackgroundColor(headerPass).Font.SetFontColor(XLColor.White);

                ipHeaderColumns.Add((col + 0, col + 1, col + 2));
                col += 3;
            }

            // Totals block header (also 2 rows tall: row 2 label, row 3 subheaders)
            int totalColTotalEntry = col;
            // The TOTAL block always follows the last camera, so its columns move right by three
            // for each added IP.
            ws.Cell(topRow, totalColTotalEntry).Value = "TOTAL";
            ws.Range(topRow, totalColTotalEntry, topRow, totalColTotalEntry + 2)
              .Merge()
              .Style
              .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Center)
              .Alignment.SetVertical(XLAlignmentVerticalValues.Center)
              .Font.SetBold();

            // Row 3: Total Entry / Total Exit / Total Pass
            ws.Cell(startDataRow, totalColTotalEntry + 0).Value = "Total Entry";
            ws.Cell(startDataRow, totalColTotalEntry + 1).Value = "Total Exit";
            ws.Cell(startDataRow, totalColTotalEntry + 2).Value = "Total Pass";

            // Header cell colors for totals
            ws.Cell(startDataRow, totalColTotalEntry + 0).Style.Fill.SetBackgroundColor(headerEntry).Font.SetFontColor(XLColor.White);
            ws.Cell(startDataRow, totalColTotalEntry + 1).Style.Fill.SetBackgroundColor(headerExit).Font.SetFontColor(XLColor.White);
            ws.Cell(startDataRow, totalColTotalEntry + 2).Style.Fill.SetBackgroundColor(headerPass).Font.SetFontColor(XLColor.White);

            // For layout bookkeeping
            int totalColTotalExit = totalColTotalEntry + 1;
            // LastCol equals the Total Pass column; FinalizeSheet places From/To in the four
            // columns ending there.
            int totalColTotalPass = totalColTotalEntry + 2;
            int lastCol = totalColTotalPass;

            // Style the two header rows: row 2 (topRow) and row 3 (startDataRow)
            ws.Range(topRow, 1, topRow, lastCol).Style.Fill.BackgroundColor = XLColor.FromHtml("#D9E1F2");
            // The shared fill here is applied after the per-cell fills; it sets row 2 only, so the
            // coloured Entry/Exit/Pass cells in row 3 keep their fills.
            ws.Range(topRow, 1, topRow, lastCol).Style.Font.Bold = true;
            ws.Range(topRow, 1, topRow, lastCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            ws.Range(startDataRow, 1, startDataRow, lastCol).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            ws.Range(startDataRow, 1, startDataRow, lastCol).Style.Font.Bold = true;

            // Merge title across, up to the column before the From/To range that FinalizeSheet
            // writes into the last four columns of the title row
            ws.Range(titleRow, 1, titleRow, Math.Max(1, lastCol - 4)).Merge();

            // Freeze title and both header rows
            ws.SheetView.FreezeRows(startDataRow);

            // Widths
            ws.Column(firstLabelCol).Width = (firstLabelHeader == "Time") ? 10 : 12;
            // These widths are provisional; FinalizeSheet's AdjustToContents resizes every column
            // up to LastCol afterwards.
            for (int c = 2; c <= lastCol; c++)
                ws.Column(c).Width = 10;

            // StartDataRow is one below the Entry/Exit/Pass row, so data begins at row 4.
            return new SheetLayout(
                TitleRow: titleRow,
                HeaderTopRow: topRow,
                HeaderBottomRow: startDataRow,
                StartDataRow: startDataRow + 1,
                FirstLabelCol: firstLabelCol,
                FirstDataCol: firstDataCol,
                TotalColEntry: totalColTotalEntry,
                TotalColExit: totalColTotalExit,
                TotalColPass: totalColTotalPass,
                LastCol: totalColTotalPass,
                IpTriplets: ipHeaderColumns
            );
        }

        /// <summary>
        /// Must run after all data rows are written, because the fills and borders reach down to
        /// the last used row. It also writes the From/To window into the title row when one is
        /// given.
        /// </summary>
        private void FinalizeSheet(IXLWorksheet ws, SheetLayout lo, (DateTimeOffset From, DateTimeOffset To)? showTimeRange)
        {
            // Colors (header)
            var headerEntry = XLColor.FromHtml("#10B981"); // green
            var headerExit = XLColor.FromHtml("#EF4444"); // red
            var headerPass = XLColor.FromHtml("#2563EB"); // blue

            // Colors (data)
            var dataEntry = XLColor.FromHtml("#ECFDF5");
            var dataExit = XLColor.FromHtml("#FEF2F2");
            var dataPass = XLColor.FromHtml("#EFF6FF");

            // Totals columns fills
            var totEntry = XLColor.FromHtml("#D1FAE5");
            var totExit = XLColor.FromHtml("#FECACA");
            var totPass = XLColor.FromHtml("#DBEAFE");

            // The last row holding content; if the sheet reports no used row, it falls back to the
            // first data row.
            int lastRowUsed = ws.LastRowUsed()?.RowNumber() ?? lo.StartDataRow;

            // Fill data cols per IP
            foreach (var trip in lo.IpTriplets)
            {
                // Each camera's Entry, Exit and Pass columns get their light fill from the first
                // data row down to the last used row.
                ws.Range(lo.StartDataRow, trip.entryCol, lastRowUsed, trip.entryCol)
                  .Style.Fill.SetBackgroundColor(dataEntry);
                ws.Range(lo.StartDataRow, trip.exitCol, lastRowUsed, trip.exitCol)
                  .Style.Fill.SetBackgroundColor(dataExit);
                ws.Range(lo.StartDataRow, trip.passCol, lastRowUsed, trip.passCol)
                  .Style.Fill.SetBackgroundColor(dataPass);
            }

            // Fill Total* columns
            ws.Range(lo.StartDataRow, lo.TotalColEntry, lastRowUsed, lo.TotalColEntry)
              .Style.Fill.SetBackgroundColor(totEntry);
            // The TOTAL columns get stronger fills than the per-camera columns so they stand out.
            ws.Range(lo.StartDataRow, lo.TotalColExit, lastRowUsed, lo.TotalColExit)
              .Style.Fill.SetBackgroundColor(totExit);
            ws.Range(lo.StartDataRow, lo.TotalColPass, lastRowUsed, lo.TotalColPass)
              .Style.Fill.SetBackgroundColor(totPass);

            // Borders across the whole table
            ws.Range(lo.HeaderTopRow, 1, lastRowUsed, lo.LastCol)
              .Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            // A thin outer border and hairline inner borders cover the table from the IP-name row
            // to the last used row.
            ws.Range(lo.HeaderTopRow, 1, lastRowUsed, lo.LastCol)
              .Style.Border.InsideBorder = XLBorderStyleValues.Hair;

            if (showTimeRange.HasValue)
            {
                var (from, to) = showTimeRange.Value;

                // Right side of title row shows the exact window used to clamp/aggregate data
                ws.Cell(lo.TitleRow, lo.LastCol - 3).Value = "From:";
                // LocalDateTime converts to this machine's current local time, which can differ
                // from the offset the range was built with.
                ws.Cell(lo.TitleRow, lo.LastCol - 2).Value = from.LocalDateTime;
                ws.Cell(lo.TitleRow, lo.LastCol - 1).Value = "To:";
                ws.Cell(lo.TitleRow, lo.LastCol).Value = to.LocalDateTime;

                // In Excel number formats, "mm" after "hh" means minutes while "mm" after "yyyy-"
                // means month, so this shows date and time.
                ws.Cell(lo.TitleRow, lo.LastCol - 2).Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
                ws.Cell(lo.TitleRow, lo.LastCol).Style.DateFormat.Format = "yyyy-mm-dd hh:mm";
            }

            // Optionally bold left label column
            ws.Column(lo.FirstLabelCol).Style.Font.SetBold();

            // Auto width
            ws.Columns(1, lo.LastCol).AdjustToContents();
        }
        // ===================== DATA PROVIDER (REAL API) =====================

        private async Task<(int entry, int exit, int pass)> QueryCountsAsync(
            DateTimeOffset start, DateTimeOffset end, string ip, string salt)
        {
            // totalMinutes must span [start, end)
            int totalMinutes = (int)Math.Max(0, (end - start).TotalMinutes);
            // Whole minutes only. For example 14:00–14:47:30 becomes 47, and a window shorter than
            // a minute returns zeros without making a request.
            if (totalMinutes <= 0) return (0, 0, 0);

            if (_customerFlowService != null)
            {


                // Sends the window start, its length in minutes, cycleNum 1, and the camera's
                // address and salt; the reply is read as JSON text.
                var json = await _customerFlowService.GetInOutCountAsync(start, totalMinutes, cycleNum: 1, host: ip, salt: salt);
                // Malformed JSON makes Deserialize throw, which aborts the export through the
                // caller's catch block.
                var resp = JsonSerializer.Deserialize<CustomerFlowResponse>(json);

                int entry = 0, exit = 0, pass = 0;
                // Counts are read only when Ret is 100. Any other code, or missing data, fails the
                // export instead of writing zeros as counts.
                if (resp?.Ret == 100 && resp.CustomerFlowData is not null)
                {
                    // Take the first element of each list.
                    entry = resp.CustomerFlowData.FlowEnterCount?.FirstOrDefault() ?? 0;
                    // Only the first element of each list is used; a null or empty list gives 0
                    // for that count rather than a failure.
                    exit = resp.CustomerFlowData.FlowLeaveCount?.FirstOrDefault() ?? 0;
                    pass = resp.CustomerFlowData.FlowPassCount?.FirstOrDefault() ?? 0;
                }
                else
                    throw new InvalidOperationException($"Camera {ip} gave no counts (Ret={resp?.Ret}).");

                return (entry, exit, pass);
            }
            else
            {
                // Fallback data, seeded from the IP, the UTC date and the start's hour.
                // HashCode.Combine is randomised per process, so the numbers repeat only within
                // one run.
                await Task.Delay(2);
                var rng = new Random(HashCode.Combine(ip, start.UtcDateTime.Date, start.Hour));
                return (rng.Next(0, 12), rng.Next(0, 12), rng.Next(0, 5));
            }


        }


        // ===================== DISCOVERY / AUTH =====================

        private async Task<List<string>> GetPeopleIpsAsync()
        {

            // The result lists each device once and ignores case, keeping only those whose host
            // name contains "People" and whose address is not blank.
            if (_discovery is not null)
            {
                // Discovery runs without checking authentication; the login happens later, in the
                // export handler.
                var all = await _discovery.DiscoverAsync(1000, 0, checkAuth: false);
                var peopleIps = all
             .Where(d => !string.IsNullOrWhiteSpace(d.HostName) &&
                         d.HostName.Contains("People", StringComparison.OrdinalIgnoreCase) &&
                         !string.IsNullOrWhiteSpace(d.ip))
             .Select(d => d.ip)
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .ToList();
                return peopleIps;
            }
            else
            {
                // Mock
                return new List<string> { "Cam01", "Cam02", "Cam03" };
            }
        }

        /// <summary>
        /// Counts as a success only when the returned message equals the exact success text. Any
        /// other message gives null, which the export handler treats as a failed login and so drops
        /// that camera.
        /// </summary>
        private async Task<string?> ConnectAndGetSaltAsync(string ip, string username, string password)
        {
            if (_upgradeService != null)
            {
                var (salt, message) = await _upgradeService.ConnectAndGetSaltAsync(ip, username, password);

                if (message == "✅ OK - Login succeeded.")
                {
                    return salt;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                await Task.Delay(1);
                // Fallback salt, used when no UpgradeService is set.
                return "mock-salt";
            }

           
        }

       

       

        // ===================== SMALL HELPERS =====================

        private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;
        /// <summary>
        /// Compares by UTC instant; on a tie, the first argument is returned.
        /// </summary>
        private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a <= b ? a : b;

        /// <summary>
        /// Carries the positions computed by BuildHeader to the builders and to FinalizeSheet, so
        /// column numbers are worked out in one place.
        /// </summary>
        private record SheetLayout(
            int TitleRow,
            int HeaderTopRow,      // IP names
            int HeaderBottomRow,   // Entry/Exit/Pass
            int StartDataRow,      // first data row
            int FirstLabelCol,     // left label col
            int FirstDataCol,      // first Entry column
            int TotalColEntry,
            int TotalColExit,
            int TotalColPass,
            int LastCol,
            List<(int entryCol, int exitCol, int passCol)> IpTriplets);

        /// <summary>
        /// Chosen in Excleexport_Click from the span in days; each value selects one builder.
        /// </summary>
        private enum Granularity
        {
            Hourly,
            Daily,
            Monthly,
            Yearly
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Lets the user drag the window by its header; DragMove is only called while the left
        /// button is pressed, because it throws otherwise.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
                DragMove();
        }
    }
}
