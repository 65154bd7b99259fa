/*
 * Draws a LiveCharts column chart of a device's entry, exit and pass counts for today, the last
 * week, the last month or the current year. ChangeView starts one of four loaders without awaiting
 * it. Each loader signs in through UpgradeService to get a salt, asks CustomerFlowService for
 * binned counts as JSON, and deserializes the JSON. It then pads or trims the three count lists to
 * the view's bin count, builds matching X labels, and replaces Series and XAxes, whose setters
 * raise PropertyChanged for the bound view. The shared _loadId counter orders the loads: each
 * loader captures it at the start and draws only if no later ChangeView or ClearChart has raised
 * it.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using WelbeTia;
using WelbeTia.Services;
using BriroLix.Services;
using AllatoPeopleCounting.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

public class MainChartViewModel : System.ComponentModel.INotifyPropertyChanged
{

    /// <summary>
    /// Last list of three series built by CreateSeries; Series is given an array copy of it.
    /// </summary>
    private List<ISeries> _allSeries;
    private ISeries[] _series;
    private Axis[] _xAxes;
    private MainWindow.ChartViewMode _currentMode = MainWindow.ChartViewMode.Today;
    // Counts the loads started, so a load that a later one has overtaken draws nothing.
    private int _loadId;
    private readonly UpgradeService _upgradeService;
    private readonly ILoggingService _logger;
    private readonly CustomerFlowService _customerFlowService;
    private readonly SaltService _salt;

    public ISeries[] Series
    {
        get => _series;
        set
        {
            _series = value;
            OnPropertyChanged(nameof(Series));
        }
    }

    public Axis[] XAxes
    {
        get => _xAxes;
        set
        {
            _xAxes = value;
            OnPropertyChanged(nameof(XAxes));
        }
    }

    /// <summary>
    /// Plain auto-property with no PropertyChanged call; it is set once through InitializeYAxis in
    /// the constructor, so a later replacement would not reach a bound view.
    /// </summary>
    public Axis[] YAxes { get; set; }

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the caller's name when no argument is given; the setters above
    /// pass nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    public MainChartViewModel(ILoggingService logger)
    {
        // All three services send through this one handler and cookie container, so cookies any of
        // them receive go out with the others' requests.
        var cookieContainer = new System.Net.CookieContainer();
        var handler = new HttpClientHandler
        {
            CookieContainer = cookieContainer,
            UseCookies = true
        };
        var httpClient = new HttpClient(handler);
        // A factory built with no providers gives loggers that write nowhere, so UpgradeService
        // and SaltService log nothing visible; the factory is disposed when the constructor ends.
        using var factory = LoggerFactory.Create(builder => { });
        _upgradeService = new UpgradeService(httpClient, cookieContainer, factory.CreateLogger<UpgradeService>());
        _salt = new SaltService(httpClient, factory.CreateLogger<SaltService>(), cookieContainer);
        _customerFlowService = new CustomerFlowService(logger, httpClient, "", "", "", 80);
        _currentMode = MainWindow.ChartViewMode.Today;
        InitializeYAxis();
        _logger = logger;

        // Starting axis has no labels; it stays until the first load finishes or ClearChart runs.
        XAxes = new[]
        {
            new Axis
            {
                LabelsPaint = new SolidColorPaint(SKColors.White),
                TextSize = 14
            }
        };

    }
    private void InitializeYAxis()
    {
        YAxes = new[]
        {
        new Axis
        {
            // Pinning the minimum at 0 keeps the baseline at zero even when every count in view is
            // zero.
            MinLimit = 0,
            TextSize = 12,
            LabelsPaint = new SolidColorPaint(SKColors.White),
            SeparatorsPaint = new SolidColorPaint(SKColors.Gray) { StrokeThickness = 0 }
        }
    };
    }

    /// <summary>
    /// Starts the load for the chosen view without awaiting it, so this returns before data arrives
    /// and Series and XAxes are replaced later, by the latest load only. Each load catches its own
    /// exceptions. A blank IP or a failed sign-in (no salt) leaves the previous chart in place.
    /// </summary>
    public void ChangeView(MainWindow.ChartViewMode mode, string selectedIp, string username, string password)
    {
        _currentMode = mode;
        // Raised before the loader is called, because an async method runs synchronously up to its
        // first await, so the loader's capture of _loadId reads this new value. Two quick calls
        // capture 3 and then 4; if the first finishes last it sees 4, not 3, and returns without
        // drawing.
        _loadId++;
        // No default case: an unlisted mode starts no load but has still invalidated any running
        // one.
        switch (mode)
        {
            case MainWindow.ChartViewMode.Today:
                // The returned Task is dropped; the loader catches and logs its own exceptions.
                LoadTodayDataAsync(selectedIp, username, password);
                break;
            case MainWindow.ChartViewMode.Weekly:
                LoadWeeklyDataAsync(selectedIp, username, password);
                break;
            case MainWindow.ChartViewMode.Monthly:
                LoadMonthlyDataAsync(selectedIp, username, password);
                break;
            case MainWindow.ChartViewMode.Yearly:
                LoadYearlyDataAsync(selectedIp, username, password);
                break;
        }
    }

    private async Task LoadTodayDataAsync(string selectedIp, string username, string password)
    {
        int load = _loadId;
        try
        {

            if (string.IsNullOrWhiteSpace(selectedIp))
            {
                return;
            }
            // Only the salt from the returned tuple is used; the second element is discarded.
            var (salt, _) = await _upgradeService.ConnectAndGetSaltAsync(selectedIp, username, password);
            if (string.IsNullOrWhiteSpace(salt))
            {
                return;
            }

            // 1) Current time and start of day
            DateTimeOffset now = DateTimeOffset.Now;
            // Midnight at the start of the current day, the first bin's start time.
            DateTimeOffset startOfDay = now.Date;

            // 2) Hourly per-device: Entry and Exit
            // Use 60-minute bins from startOfDay, for (24) bins to cover full day
            string json = await _customerFlowService.GetInOutCountAsync(startOfDay, 60, 24, selectedIp, salt);

            // Deserialize CustomerFlowResponse
            CustomerFlowResponse root = null;
            // A failed parse leaves root null; the ?? fallbacks below then give empty lists, so
            // the chart shows zero bars rather than aborting.
            try
            {
                root = JsonSerializer.Deserialize<CustomerFlowResponse>(json);
            }
            catch (Exception ex)
            {
                _logger.LogError("LoadTodayDataAsync: JSON deserialization error for IP {Ip}", ex);
            }

            // Cap entries to current hour +1 (show up to now)
            int lastHourToShow = now.Hour + 1;
            List<int> entryHourly = root?.CustomerFlowData?.FlowEnterCount ?? new List<int>();
            List<int> exitHourly = root?.CustomerFlowData?.FlowLeaveCount ?? new List<int>();
            List<int> passHourly = root?.CustomerFlowData?.FlowPassCount ?? new List<int>();

            // Each series is cut or zero-padded to exactly lastHourToShow values, so bar count
            // always matches the label count.
            double[] entryData = PadOrTakeList(entryHourly, lastHourToShow);
            double[] exitData = PadOrTakeList(exitHourly, lastHourToShow);
            double[] passData = PadOrTakeList(passHourly, lastHourToShow);
            string[] hours = new[]
            {
                "12AM","1AM","2AM","3AM","4AM","5AM","6AM","7AM","8AM","9AM","10AM","11AM",
                "12PM","1PM","2PM","3PM","4PM","5PM","6PM","7PM","8PM","9PM","10PM","11PM"
            }.Take(lastHourToShow).ToArray();

            // Checked after every await and before touching Series or XAxes, so a load overtaken
            // by ChangeView or ClearChart changes nothing on screen.
            if (load != _loadId) return;
            CreateSeries(entryData, exitData, passData);

            XAxes = new[]
            {
                new Axis { Labels = hours, LabelsRotation = 0, TextSize = 11, LabelsPaint = new SolidColorPaint(SKColors.White) },
            };
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in LoadTodayDataAsync for IP {Ip}", ex);
        }
    }

    /// <summary>
    /// Copies the first count values of src into a zero-filled array of that length. A null src
    /// counts as empty, and a count of 0 or below gives an empty array. For example, 10 values with
    /// count 15 gives those 10 followed by 5 zeros; 30 values with count 7 keeps the first 7.
    /// </summary>
    private static double[] PadOrTakeList(List<int> src, int count)
    {
        if (count <= 0) return Array.Empty<double>();
        var arr = new double[count];
        int n = Math.Min(src?.Count ?? 0, count);
        for (int i = 0; i < n; i++) arr[i] = src[i];
        return arr;
    }

    private async Task LoadWeeklyDataAsync(string selectedIp, string username, string password)
    {
        int load = _loadId;
        try
        {
            if (string.IsNullOrWhiteSpace(selectedIp))
            {
                return;
            }
            var (salt, _) = await _upgradeService.ConnectAndGetSaltAsync(selectedIp, username, password);
            if (string.IsNullOrWhiteSpace(salt))
            {
                return;
            }
            DateTimeOffset today = DateTimeOffset.Now.Date;
            // Six days back plus today gives the 7 daily bins of 1440 minutes requested below.
            DateTimeOffset weekStart = today.AddDays(-6);

            // 7 bins of 1440 minutes each (per day)
            string json = await _customerFlowService.GetInOutCountAsync(weekStart, 1440, 7, selectedIp, salt);

            CustomerFlowResponse root = null;
            try
            {
                root = JsonSerializer.Deserialize<CustomerFlowResponse>(json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Deserialization error: " + ex.Message);
            }

            var entryList = root?.CustomerFlowData?.FlowEnterCount ?? new List<int>();
            var exitList = root?.CustomerFlowData?.FlowLeaveCount ?? new List<int>();
            var passList = root?.CustomerFlowData?.FlowPassCount ?? new List<int>();

            double[] entryData = PadOrTakeList(entryList, 7);
            double[] exitData = PadOrTakeList(exitList, 7);
            double[] passData = PadOrTakeList(passList, 7);

            // Weekday names in invariant-culture English, one per bin, starting at weekStart, so
            // index i labels bin i.
            string[] labels = Enumerable.Range(0, 7)
                .Select(i => weekStart.AddDays(i).ToString("dddd", CultureInfo.InvariantCulture))
                .ToArray();

            if (load != _loadId) return;
            CreateSeries(entryData, exitData, passData);
            XAxes = new[]
            {
            new Axis
            {
                Labels = labels, LabelsRotation = 0, TextSize = 12,
                LabelsPaint = new SolidColorPaint(SKColors.White),
            }
        };
        }
        catch (Exception ex)
        {
            // Any failure in sign-in, the request or drawing ends here and leaves the previous
            // chart on screen.
            _logger.LogError("Error in LoadWeeklyDataAsync()", ex);
        }
    }
    private async Task LoadMonthlyDataAsync(string selectedIp, string username, string password)
    {
        int load = _loadId;
        try
        {
            if (string.IsNullOrWhiteSpace(selectedIp))
            {
                return;
            }
            var (salt, _) = await _upgradeService.ConnectAndGetSaltAsync(selectedIp, username, password);
            if (string.IsNullOrWhiteSpace(salt))
            {
                return;
            }
            DateTimeOffset today = DateTimeOffset.Now.Date;
            // Thirty days back plus today gives the 31 daily bins requested below.
            DateTimeOffset monthStart = today.AddDays(-30);

            string json = await _customerFlowService.GetInOutCountAsync(monthStart, 1440, 31, selectedIp, salt);

            CustomerFlowResponse root = null;
            try
            {
                root = JsonSerializer.Deserialize<CustomerFlowResponse>(json);
            }
            catch (Exception ex)
            {
                _logger.LogError("LoadMonthlyDataAsync: JSON deserialization error", ex);
            }

            var entryList = root?.CustomerFlowData?.FlowEnterCount ?? new List<int>();
            var exitList = root?.CustomerFlowData?.FlowLeaveCount ?? new List<int>();
            var passList = root?.CustomerFlowData?.FlowPassCount ?? new List<int>();

            double[] entryData = PadOrTakeList(entryList, 31);
            double[] exitData = PadOrTakeList(exitList, 31);
            double[] passData = PadOrTakeList(passList, 31);

            // Day-and-short-month labels starting at monthStart; they are rotated -45 degrees at
            // size 10 below so all 31 fit.
            string[] labels = Enumerable.Range(0, 31)
                .Select(i => monthStart.AddDays(i).ToString("dd MMM", CultureInfo.InvariantCulture))
                .ToArray();

            if (load != _loadId) return;
            CreateSeries(entryData, exitData, passData);
            XAxes = new[]
            {
            new Axis
            {
                Labels = labels, LabelsRotation = -45, TextSize = 10,
                LabelsPaint = new SolidColorPaint(SKColors.White),
            }
        };
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in LoadMonthlyDataAsync()", ex);
        }
    }

    private async Task LoadYearlyDataAsync(string selectedIp, string username, string password)
    {
        int load = _loadId;
        try
        {
            if (string.IsNullOrWhiteSpace(selectedIp))
            {
                return;
            }

            var (salt, _) = await _upgradeService.ConnectAndGetSaltAsync(selectedIp, username, password);
            if (string.IsNullOrWhiteSpace(salt))
            {
                return;
            }

            // This request takes no start time or bin size; the shape of the result is set by the
            // service.
            string json = await _customerFlowService.GetInOutCountYearlyAsync(selectedIp, salt);

            CustomerFlowResponse root = null;
            try
            {
                root = JsonSerializer.Deserialize<CustomerFlowResponse>(json);
            }
            catch (Exception ex)
            {
                _logger.LogError("LoadYearlyDataAsync: JSON deserialization error", ex);
            }

            // expecting up to 12 monthly entries
            List<int> entryList = root?.CustomerFlowData?.FlowEnterCount ?? new List<int>();
            List<int> exitList = root?.CustomerFlowData?.FlowLeaveCount ?? new List<int>();
            List<int> passList = root?.CustomerFlowData?.FlowPassCount ?? new List<int>();

            // The yearly counts go through ToTwelveMonths rather than PadOrTakeList, with the same
            // effect of cutting or zero-padding to 12.
            double[] entryData = ToTwelveMonths(entryList);
            double[] exitData = ToTwelveMonths(exitList);
            double[] passData = ToTwelveMonths(passList);

            // Labels always run January to December of the current year, and value i is drawn
            // under label i, whatever period the service's values cover.
            int year = DateTime.Now.Year;
            string[] labels = Enumerable.Range(1, 12)
                .Select(m => new DateTime(year, m, 1).ToString("MMM yy", CultureInfo.InvariantCulture))
                .ToArray();

            if (load != _loadId) return;
            CreateSeries(entryData, exitData, passData);
            XAxes = new[]
            {
            new Axis
            {
                Labels = labels, LabelsRotation = -45, TextSize = 10,
                LabelsPaint = new SolidColorPaint(SKColors.White),
            }
        };
        }
        catch (Exception ex)
        {
            _logger.LogError("Error in LoadYearlyDataAsync()", ex);
        }
    }
    /// <summary>
    /// Builds the three column series in a fixed order (Entry, Exit, Pass), each with its own fill,
    /// no outline, and a bar width of at most 25. Every loader passes arrays of equal length, so
    /// the columns line up with the X labels.
    /// </summary>
    private void CreateSeries(double[] entryData, double[] exitData, double[] passData)
    {
        _allSeries = new List<ISeries>
    {
        new ColumnSeries<double>
        {
            Name = "Entry",
            Values = entryData,
            Fill = new SolidColorPaint(SKColor.Parse("#16A085")),
            Stroke = null,
            MaxBarWidth = 25, 
            Padding = 3
        },
        new ColumnSeries<double>
        {
            Name = "Exit",
            Values = exitData,
            Fill = new SolidColorPaint(SKColor.Parse("#E74C3C")),
            Stroke = null,
            MaxBarWidth = 25,
            Padding = 3
        },
        new ColumnSeries<double>
        {
            Name = "Pass",
            Values = passData,
            Fill = new SolidColorPaint(SKColor.Parse("#3498DB")),
            Stroke = null,
            MaxBarWidth = 25,
            Padding = 3
        }
    };

        // A new array is assigned, so the setter raises PropertyChanged with a fresh reference for
        // the chart to redraw.
        Series = _allSeries.ToArray();
    }
    /// <summary>
    /// Empties both bars and labels so no stale data from the last device or view stays visible,
    /// and keeps a load still running from drawing.
    /// </summary>
    public void ClearChart()
    {
        // Invalidates any loader still awaiting, so it cannot redraw old data over the cleared
        // chart.
        _loadId++;
        Series = Array.Empty<ISeries>();
        XAxes = new[]
        {
        new Axis
        {
            Labels = Array.Empty<string>(),
            TextSize = 12,
            LabelsPaint = new SolidColorPaint(SKColors.White)
        }
    };
    }
    /// <summary>
    /// Returns exactly 12 values: the first 12 of src, with zeros after a shorter list. The yearly
    /// loader passes lists that the ?? fallback keeps non-null; for example, 5 values give those 5
    /// followed by 7 zeros.
    /// </summary>
    internal static double[] ToTwelveMonths(IList<int> src)
    {
        var data = new double[12];
        int n = Math.Min(src.Count, 12);
        for (int i = 0; i < n; i++)
            data[i] = src[i];
        return data;
    }
}
