/*
 * Shows per-device entry, exit and pass counts for every IP in IpCredentialStore as cards, running
 * totals and three charts, and lets the user discover, add, delete, reset and clear devices.
 * Counts are fetched by logging in with ConnectAndGetSaltAsync and passing the returned salt to
 * CustomerFlowService; a reply is used only when its Ret is 100. SelectedPeriod is the state
 * behind every count query: changing it zeroes the totals, switches the main chart and refreshes
 * the cards. A DispatcherTimer, guarded against overlapping ticks, repeats that refresh and
 * rebuilds the hourly today-versus-yesterday chart, and card IsSelected changes drive the
 * tri-state select-all checkbox.
 */
using ClosedXML.Excel;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Logging;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using WelbeTia.Models;
using WelbeTia.Services;
using WelbeTia.Storage;
using BriroLix;
using BriroLix.Models;
using AllatoPeopleCounting.ConsoleUI;
using AllatoPeopleCounting.UI;
using BriroLix.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace WelbeTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Backs the peak chart, which is bound to it only in the Loaded handler; it receives the
        /// hourly today-versus-yesterday arrays and the entry/exit visibility taken from the radio
        /// buttons.
        /// </summary>
        private ChartViewModel _viewModel;
        private readonly UpgradeService _upgradeService;
        private readonly IDeviceDetailServices _discovery;
        private readonly SaltService _salt;
        private readonly CustomerFlowService _customerFlowService;
        /// <summary>
        /// Backing fields for the three bound totals; each holds a sum over the cards' counts for
        /// the current period and is set through its property so the view is notified.
        /// </summary>
        private int _totalEnter;
        private int _totalExit;
        private int _totalPass;
        /// <summary>
        /// Main-chart modes; the SelectedPeriod setter maps "Today", "Week", "Monthly" and "Yearly"
        /// onto them, and any other string falls back to Today.
        /// </summary>
        public enum ChartViewMode { Today, Weekly, Monthly, Yearly }
        private enum Granularity { Hourly, Daily, Monthly, Yearly }

        private record SheetLayout(
            int TitleRow,
            int HeaderTopRow,
            int HeaderBottomRow,
            int StartDataRow,
            int FirstLabelCol,
            int FirstDataCol,
            int TotalColEntry,
            int TotalColExit,
            int TotalColPass,
            int LastCol);

        /// <summary>
        /// IP of the card last clicked; UpdateMainChartView looks up its credentials on every
        /// period change, so the main chart keeps following the chosen camera. It stays null until
        /// a card is clicked.
        /// </summary>
        private string _selectedIp;
        private MainChartViewModel _mainChartViewModel;
        /// <summary>
        /// Remembered so CameraCard_Click can reload the main chart for another camera in the mode
        /// already on screen, without touching the period.
        /// </summary>
        private ChartViewMode _currentChartMode = ChartViewMode.Today;

        private AllCamsBarViewModel _allCamerasChartViewModel;
        /// <summary>
        /// True for the duration of a timer tick; a tick that arrives while the previous one is
        /// still awaiting device calls returns at once instead of running a second refresh beside
        /// it.
        /// </summary>
        private bool _isAutoRefreshRunning = false;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the tick handler can touch controls
        /// and FlowCards directly.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer = new();

        private readonly ILoggingService _logger;
        public ICommand ChangePeriodCommand { get; }
        private bool _isUpdatingSelectAllCb;
        /// <summary>
        /// Re-entrancy flag for LoadCameraDataAsync; a second call while a load is awaiting device
        /// responses returns immediately instead of clearing and rebuilding FlowCards at the same
        /// time.
        /// </summary>
        private bool _isLoading;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Bound total; the equality check means assigning the value it already holds raises no
        /// PropertyChanged.
        /// </summary>
        public int TotalEnter
        {
            get => _totalEnter;
            set
            {
                if (_totalEnter != value)
                {
                    _totalEnter = value;
                    OnPropertyChanged(nameof(TotalEnter));
                }
            }
        }
        public int TotalExit
        {
            get => _totalExit;
            set
            {
                if (_totalExit != value)
                {
                    _totalExit = value;
                    OnPropertyChanged(nameof(TotalExit));
                }
            }
        }
        public int TotalPass
        {
            get => _totalPass;
            set
            {
                if (_totalPass != value)
                {
                    _totalPass = value;
                    OnPropertyChanged(nameof(TotalPass));
                }
            }
        }
        /// <summary>
        /// Raises PropertyChanged for the given name; CallerMemberName fills it in when called
        /// without an argument, though the properties here pass nameof explicitly.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Cards bound to the view; every card added is hooked by FlowCards_CollectionChanged, so a
        /// change to its IsSelected updates the select-all checkbox.
        /// </summary>
        public ObservableCollection<CameraFlowCard> FlowCards { get; } = new ObservableCollection<CameraFlowCard>();
        public ObservableCollection<string> IpsWithCreds { get; } = new ObservableCollection<string>();

        #region Options / Settings
        /// <summary>
        /// Source of the saved auto-refresh settings that ApplySavedRefreshAsync reads once the
        /// window has loaded.
        /// </summary>
        private  readonly ISettingsRepository _settingsRepo =
       new JsonSettingsRepository();
        #endregion

        /// <summary>
        /// Builds the chart view-models and the device services, then defers the first data load to
        /// Loaded, when the controls are ready.
        /// </summary>
        public MainWindow(ILoggingService logger)
        {
            // Must run first, because the lines below use named controls such as MainPeopleChart,
            // AllCamerasChart and TodayChartButton.
            InitializeComponent();

            _logger = logger;
            _mainChartViewModel = new MainChartViewModel(_logger);
            MainPeopleChart.DataContext = _mainChartViewModel;

            _allCamerasChartViewModel=new AllCamsBarViewModel();
            AllCamerasChart.DataContext = _allCamerasChartViewModel;

            // Starts the main chart in Today mode with no IP selected, matching the initial
            // SelectedPeriod; the Today button is highlighted here because the SelectedPeriod
            // setter only runs on a change.
            UpdateMainChartView(ChartViewMode.Today);
            UpdateChartButtonStyles(TodayChartButton);

            UpdateCameraStatusAsync();

            // One CookieContainer and one HttpClient are shared by UpgradeService, SaltService and
            // CustomerFlowService, so cookies received through one of them are sent by the others
            // on later requests to the same host.
            var cookies = new CookieContainer();
            var http = new HttpClient(new HttpClientHandler
            {
                CookieContainer = cookies,
                UseCookies = true
            });

            _discovery = new DeviceDetailServices(_logger);

            // The factory is created with no logging providers, so the loggers made from it write
            // nowhere; `using var` disposes it when the constructor returns, after both loggers
            // have been created.
            using var loggerFactory = LoggerFactory.Create(builder => { });

            _upgradeService = new UpgradeService(
                http,
                cookies,
                loggerFactory.CreateLogger<UpgradeService>()
            );

            _salt = new SaltService(http, loggerFactory.CreateLogger<SaltService>(), cookies);
            _customerFlowService = new CustomerFlowService(_logger, http, "", "", "", 80);
            // Makes the window's own public properties, such as the totals, FlowCards and
            // ChangePeriodCommand, the binding source for elements that have no nearer
            // DataContext.
            DataContext = this;


            ChangePeriodCommand = new RelayCommand(
      param => SelectedPeriod = param?.ToString() ?? "Today");

            _viewModel = new ChartViewModel();
            _refreshTimer.Tick += RefreshTimer_Tick;
            // Runs once the controls exist: the peak chart is bound, the cards are loaded, the bar
            // chart is fed from them, and only then is the saved auto-refresh applied, so the
            // timer starts after the first load has finished.
            Loaded += async (_, __) =>
            {
                PeakChart.DataContext = _viewModel;
                await LoadCameraDataAsync();
                _allCamerasChartViewModel.UpdateData(FlowCards);
                await ApplySavedRefreshAsync();

            };
            // Setting SelectedPeriod already starts a refresh of the existing cards; the
            // LoadCameraDataAsync after it then clears and rebuilds every card, or returns at once
            // if a load is already in progress.
            ChangePeriodCommand = new RelayCommand(async param =>
            {
                SelectedPeriod = param?.ToString() ?? "Today";
                await LoadCameraDataAsync();
            });
            // Subscribed before Loaded fires, so the cards created by the first load get their
            // PropertyChanged handlers.
            FlowCards.CollectionChanged += FlowCards_CollectionChanged;
        }
        #region UI
        /// <summary>
        /// Rebuilds FlowCards from scratch for every stored IP: it logs into each device in turn,
        /// fetches one count set for the window from the period start to now, and republishes the
        /// list and totals after every device so the cards appear one by one. A device whose login
        /// gives no salt still gets a card, with zero counts and the login message as its Errmsg.
        /// </summary>
        private async Task LoadCameraDataAsync()
        {
            if (_isLoading)
                return;

            _isLoading = true;

            // The refresh toggle is held pressed and disabled for the whole load; the finally
            // block releases it even when the load throws.
            if (RefreshBtn != null)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    RefreshBtn.IsChecked = true;
                    RefreshBtn.IsEnabled = false;
                });
            }

            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    FlowCards.Clear();
                });

                // Keeps one entry per IP key, taking the first if the store returns the same key
                // more than once.
                var creds = IpCredentialStore.GetAll()
                .GroupBy(c => c.Key)
                .Select(g => g.First())
                .ToList();

                // Local totals
                int totalEnter = 0;
                int totalExit = 0;
                int totalPass = 0;

                var now = DateTimeOffset.Now;
                // "Today", "Week" and "Yearly" have their own start here. Every other period,
                // "Monthly" included, falls back to one month back from midnight.
                DateTime startTime = SelectedPeriod switch
                {
                    "Today" => now.Date,                // Midnight today
                    "Week" => now.Date.AddDays(-7),     // Last 7 days
                    "Yearly" => new DateTime(now.Year, 1, 1),
                    _ => now.Date.AddMonths(-1)         // Last month
                };

                // Worked example: at 14:30 with "Today" the start is midnight and the window is
                // 870 minutes; with "Week" it is 7 × 1440 + 870 = 10950. Math.Max keeps the value
                // at zero rather than negative.
                int windowMinutes = Math.Max(0, (int)(now - startTime).TotalMinutes);
                var tempFlowCards = new List<CameraFlowCard>();

                foreach (var kv in creds)
                {
                    var ip = kv.Key;
                    var (username, password) = kv.Value;

                    // Login happens per device on every load; a null or empty salt means no counts
                    // are requested for that IP.
                    var (salt, resultMsg) = await _upgradeService
                        .ConnectAndGetSaltAsync(ip, username, password);

                    int enter = 0, exit = 0, pass = 0;

                    if (!string.IsNullOrEmpty(salt))
                    {
                        try
                        {
                            // The whole period is asked for as one window, and only the first
                            // element of each returned count array is read below.
                            string json = await _customerFlowService.GetInOutCountAsync(
                                startTime, windowMinutes, 1, ip, salt
                            );

                            var resp = JsonSerializer.Deserialize<CustomerFlowResponse>(json);
                            // A reply counts only when Ret is 100 and CustomerFlowData is present;
                            // an empty array yields 0 from FirstOrDefault and a null array yields
                            // 0 from the ?? fallback.
                            if (resp?.Ret == 100 && resp.CustomerFlowData != null)
                            {
                                enter = resp.CustomerFlowData.FlowEnterCount?.FirstOrDefault() ?? 0;
                                exit = resp.CustomerFlowData.FlowLeaveCount?.FirstOrDefault() ?? 0;
                                pass = resp.CustomerFlowData.FlowPassCount?.FirstOrDefault() ?? 0;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed query or unparsable JSON is logged and leaves this device
                            // at zero; the loop goes on with the next IP.
                            _logger.LogError($"Error fetching count for {ip}: {ex.Message}", ex);
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"Salt is null or empty for IP: {ip}. Setting counts to 0.");
                    }

                    // Totals are summed locally and pushed to the bound properties only inside the
                    // dispatcher call below, so the view gets the three new values together with
                    // the card list.
                    totalEnter += enter;
                    totalExit += exit;
                    totalPass += pass;

                    // Errmsg carries the login message only when no salt was obtained; a device
                    // that logged in but whose count query failed shows zeros with an empty
                    // message.
                    tempFlowCards.Add(new CameraFlowCard
                    {
                        Ip = ip,
                        Errmsg = string.IsNullOrEmpty(salt) ? resultMsg ?? string.Empty : string.Empty,
                        Enter = enter,
                        Exit = exit,
                        Pass = pass
                    });

                    // Show the cards collected so far on UI thread
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The list is replaced from tempFlowCards after each device instead of
                        // appended to, so FlowCards mirrors the devices processed so far: with
                        // three IPs the view shows one card, then two, then three.
                        FlowCards.Clear();
                        foreach (var card in tempFlowCards)
                            FlowCards.Add(card);

                        TotalEnter = totalEnter;
                        TotalExit = totalExit;
                        TotalPass = totalPass;

                        // UpdateData rebuilds the bar chart from the current cards; the visibility
                        // call after it reapplies the checkbox state, with an unresolved checkbox
                        // counting as shown.
                        _allCamerasChartViewModel?.UpdateData(FlowCards);
                    });

                    // Ensure chart obeys CheckBox selections even after async updates
                    _allCamerasChartViewModel?.UpdateSeriesVisibility(
                        EntryCheckBox?.IsChecked ?? true,
                        ExitCheckBox?.IsChecked ?? true,
                        PassCheckBox?.IsChecked ?? true
                    );
                }
            }
            catch (Exception ex)
            {
                // Anything thrown outside the per-device try, for example by the credential store,
                // ends the load with a message box; the cards already published stay in the list.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Error loading camera data: " + ex.Message);
                });
                _logger.LogError("Error in LoadCameraDataAsync()", ex);
            }
            finally
            {
                // Only uncheck & enable again when finished
                if (RefreshBtn != null)
                {
                    // Runs after an exception as well, so the toggle is released; the guard is
                    // cleared after it, allowing the next load to start.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        RefreshBtn.IsChecked = false;
                        RefreshBtn.IsEnabled = true;
                    });
                }

                // Reset the guard so future refreshes allowed
                _isLoading = false;
            }
        }

        /// <summary>
        /// Finds devices on the network, checks or asks for their credentials, then rebuilds
        /// FlowCards for every IP in the store. Discovered IPs whose host name contains "People"
        /// are the candidates: with an empty store each is tried with the default user name and
        /// saved when login succeeds, otherwise the stored entries of discovered IPs are tested.
        /// IPs that failed, plus discovered IPs with no stored entry, are handed to the Auth window
        /// before the rebuild.
        /// </summary>
        private async Task DiscoverAndLoadCameraDataAsync()
        {
            try
            {
                // All at once: status, fetch IP lists, auth, rebuild, chart
                await UpdateCameraStatusAsync();

                // Local totals
                int totalEnter = 0, totalExit = 0, totalPass = 0;
                // The host name match is case-insensitive and duplicate IPs are dropped ignoring
                // case, so a device reported twice is tried once.
                var peopleIps = (await _discovery.DiscoverAsync(1000, 0))
                    .Where(d => !string.IsNullOrWhiteSpace(d.HostName) &&
                                d.HostName.Contains("People", StringComparison.OrdinalIgnoreCase) &&
                                !string.IsNullOrWhiteSpace(d.ip))
                    .Select(d => d.ip)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var storedCreds = IpCredentialStore.GetAll();
                var failedIps = new List<string>();

                // The default user name is tried only while the store holds nothing at all; once
                // any credential exists, discovered IPs without an entry go straight to the failed
                // list instead.
                if (storedCreds.Count == 0)
                {
                    // try default username only
                    foreach (var ip in peopleIps)
                    {
                        string username = "admin";
                        string password = "";

                        try
                        {
                            // A login that returns no salt and a login that throws both count as
                            // failures; only a login that yields a salt is saved to the store.
                            var (salt, msg) = await _upgradeService.ConnectAndGetSaltAsync(ip, username, password);
                            if (string.IsNullOrEmpty(salt))
                                failedIps.Add(ip);
                            else
                                IpCredentialStore.SaveOrUpdate(ip, username, password);
                        }
                        catch
                        {
                            failedIps.Add(ip);
                        }
                    }
                }
                else
                {
                    // use store entries
                    var store = storedCreds
                        .Where(kv => peopleIps.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                        .ToList();
                    // Only stored entries whose IP was discovered this time are tested; stored IPs
                    // that were not discovered are not checked here but still get cards in the
                    // rebuild below.
                    foreach (var kv in store)
                    {
                        string ip = kv.Key;
                        (string username, string password) = kv.Value;
                        try
                        {
                            var (salt, msg) = await _upgradeService.ConnectAndGetSaltAsync(ip, username, password);
                            if (string.IsNullOrEmpty(salt))
                                failedIps.Add(ip);
                        }
                        catch
                        {
                            failedIps.Add(ip);
                        }
                    }

                    // find any IPs still missing password
                    var missing = peopleIps
                        .Where(ip => !IpCredentialStore.TryGet(ip, out _, out _))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // Adds every discovered IP that has no stored credentials, so the Auth window
                    // is offered them as well as the IPs whose login failed.
                    failedIps.AddRange(missing);
                }

                if (failedIps.Count > 0)
                {
                    var authWindow = new Auth
                    {
                        Owner = Application.Current.MainWindow,
                        FailedIpList = failedIps.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
                    };
                    // ShowDialog blocks until the Auth window closes, so the store is read again
                    // for the rebuild only after that window is gone.
                    authWindow.ShowDialog();
                }

                // Rebuild table
                var creds = IpCredentialStore.GetAll();
                // Unlike LoadCameraDataAsync, this rebuild adds to FlowCards directly and sets the
                // totals once at the end, so the cards appear one at a time while the totals keep
                // their previous values until every device is done.
                FlowCards.Clear();

                foreach (var kv in creds)
                {
                    string ip = kv.Key;
                    string username = kv.Value.Item1;
                    string password = kv.Value.Item2;

                    var now = DateTimeOffset.Now;
                    // Same period-to-start mapping as LoadCameraDataAsync, recomputed per device,
                    // so each window ends at the moment that device is queried.
                    DateTime startTime = SelectedPeriod switch
                    {
                        "Today" => now.Date,                // Midnight today
                        "Week" => now.Date.AddDays(-7),     // Last 7 days
                        "Yearly" => new DateTime(now.Year, 1, 1),
                        _ => now.Date.AddMonths(-1)         // Last month
                    };

                    int windowMinutes = Math.Max(0, (int)(now - startTime).TotalMinutes);

                    int enter = 0, exit = 0, pass = 0;

                    // This is a second login for IPs already tested above; the salt from the
                    // earlier check is not kept, so each device is logged into again here.
                    var (salt, resultMsg) = await _upgradeService.ConnectAndGetSaltAsync(ip, username, password);

                    if (!string.IsNullOrEmpty(salt))
                    {
                        try
                        {
                            string json = await _customerFlowService.GetInOutCountAsync(
                                startTime, windowMinutes, 1, ip, salt
                            );

                            var resp = JsonSerializer.Deserialize<CustomerFlowResponse>(json);
                            if (resp?.Ret == 100 && resp.CustomerFlowData != null)
                            {
                                enter = resp.CustomerFlowData.FlowEnterCount?.FirstOrDefault() ?? 0;
                                exit = resp.CustomerFlowData.FlowLeaveCount?.FirstOrDefault() ?? 0;
                                pass = resp.CustomerFlowData.FlowPassCount?.FirstOrDefault() ?? 0;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Error fetching count for {ip}: {ex.Message}", ex);
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"Salt is null or empty for IP: {ip}. Setting counts to 0.");
                    }

                    totalEnter += enter;
                    totalExit += exit;
                    totalPass += pass;

                    // Errmsg follows the same rule as in LoadCameraDataAsync: the login message
                    // only when no salt was obtained.
                    FlowCards.Add(new CameraFlowCard
                    {
                        Ip = ip,
                        Errmsg = string.IsNullOrEmpty(salt) ? resultMsg ?? string.Empty : string.Empty,
                        Enter = enter,
                        Exit = exit,
                        Pass = pass
                    });
                }

                // Update totals
                TotalEnter = totalEnter;
                TotalExit = totalExit;
                TotalPass = totalPass;

                // Update chart
                _allCamerasChartViewModel.UpdateData(FlowCards);
                // Reapplies the bar chart's checkbox state after UpdateData, with an unresolved
                // checkbox counting as shown.
                _allCamerasChartViewModel?.UpdateSeriesVisibility(
                EntryCheckBox?.IsChecked ?? true,
                ExitCheckBox?.IsChecked ?? true,
                PassCheckBox?.IsChecked ?? true
                    );
            }
            catch (Exception ex)
            {
                // Errors from discovery, the status check or the credential store land here;
                // FlowCards keeps whatever was added before the failure.
                MessageBox.Show("Error loading camera data: " + ex.Message);
                _logger.LogError("Error in DiscoverAndLoadCameraDataAsync()", ex);
            }
        }
        /// <summary>
        /// Shows the loader overlay for the whole discovery and hides it in finally even when
        /// discovery throws. The status check runs again afterwards because the one inside
        /// discovery ran before any new credentials were saved, so only this second call counts
        /// newly added IPs.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
              
                LoaderOverlay.Visibility = Visibility.Visible;
                await DiscoverAndLoadCameraDataAsync();
                await UpdateCameraStatusAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }finally
            {
                LoaderOverlay.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Refreshes the status counters and the counts of the cards already shown without
        /// rebuilding the list; clicks are ignored through IsHitTestVisible until the finally block
        /// restores hit testing and releases the button.
        /// </summary>
        private async void ToggleButton_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as System.Windows.Controls.Primitives.ToggleButton;
            btn.IsChecked = true;   // stays pressed while processing

            try
            {
                btn.IsHitTestVisible = false; // disables clicking while refreshing

                await UpdateCameraStatusAsync();
                await RefreshExistingCardsDataAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message,
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            }
            finally
            {
                btn.IsHitTestVisible = true; // re-enable button clicks
                btn.IsChecked = false;    // release when done
            }
        }
        
        /// <summary>
        /// Updates the counts of the existing cards in place instead of replacing them, so
        /// selection and other card state survive the refresh. Each card's IP is looked up in the
        /// store, logged into and queried for the current period; any failure zeroes that card
        /// without stopping the others. Totals and both charts are then updated in one dispatcher
        /// call.
        /// </summary>
        private async Task RefreshExistingCardsDataAsync()
        {
            try
            {
                // The snapshot lets the loop await device calls while FlowCards itself changes,
                // for example through a delete, without enumerating the live collection.
                var existingCards = FlowCards.ToList();

                // An empty list triggers one full load; if that yields no cards, or returns at
                // once because a load is already running, the refresh ends here.
                if (existingCards.Count == 0)
                {
                    _logger.LogWarning("No cards to refresh — triggering initial load.");
                    await LoadCameraDataAsync(); // run once if no cards
                    existingCards = FlowCards.ToList();
                    if (existingCards.Count == 0)
                        return;
                }

                int totalEnter = 0, totalExit = 0, totalPass = 0;

                var now = DateTimeOffset.Now;
                // Here "Monthly" is matched explicitly and an unrecognised period falls back to
                // midnight today, while Yearly starts at 1 January in the current local offset;
                // for Yearly the computed window is not used, because the yearly call takes only
                // the IP and salt.
                DateTimeOffset startTime = SelectedPeriod switch
                {
                    "Today" => now.Date,
                    "Week" => now.Date.AddDays(-7),
                    "Monthly" => now.Date.AddMonths(-1),
                    "Yearly" => new DateTimeOffset(now.Year, 1, 1, 0, 0, 0, now.Offset),
                    _ => now.Date
                };

                int windowMinutes = (int)(now - startTime).TotalMinutes;
                windowMinutes = Math.Max(windowMinutes, 0);

                foreach (var card in existingCards)
                {
                    try
                    {
                        // A null entry means no stored credentials: the card is zeroed with an
                        // empty Errmsg and the loop moves on.
                        var creds = IpCredentialStore.Get(card.Ip);
                        if (creds == null)
                        {
                            _logger.LogWarning($"No credentials found for IP: {card.Ip}");
                            await SetCountsAsync(card, 0, 0, 0, "");
                            continue;
                        }

                        var (username, password) = creds;

                        // Connect and fetch salt
                        var (salt, resultMsg) =
                            await _upgradeService.ConnectAndGetSaltAsync(card.Ip, username, password);

                        if (string.IsNullOrEmpty(salt))
                        {
                            _logger.LogWarning($"Failed to get salt for IP: {card.Ip}");
                            // The login message becomes the card's Errmsg; no other path in this
                            // method sets a non-empty one.
                            await SetCountsAsync(card, 0, 0, 0, resultMsg);
                            continue;
                        }

                        // Fetch counts
                        string json;
                        // Only this method switches Yearly to GetInOutCountYearlyAsync and sums
                        // every element of each array; other periods read the first element, as
                        // elsewhere. Example: a yearly enter array of [120, 95, 0] gives enter
                        // 215.
                        if (SelectedPeriod == "Yearly")
                        {
                            json = await _customerFlowService.GetInOutCountYearlyAsync(card.Ip, salt);
                        }
                        else
                        {
                            json = await _customerFlowService.GetInOutCountAsync(
                                startTime, windowMinutes, 1, card.Ip, salt);
                        }

                        var resp = JsonSerializer.Deserialize<CustomerFlowResponse>(json);

                        int enter = 0;
                        int exit = 0;
                        int pass = 0;

                        if (SelectedPeriod == "Yearly")
                        {
                            // For Yearly → Sum ALL months
                            if (resp?.Ret == 100 && resp.CustomerFlowData != null)
                            {
                                enter = resp.CustomerFlowData.FlowEnterCount?.Sum() ?? 0;
                                exit = resp.CustomerFlowData.FlowLeaveCount?.Sum() ?? 0;
                                pass = resp.CustomerFlowData.FlowPassCount?.Sum() ?? 0;
                            }
                        }
                        else
                        {
                            // For Today/Weekly/Monthly → just one value
                            if (resp?.Ret == 100 && resp.CustomerFlowData != null)
                            {
                                enter = resp.CustomerFlowData.FlowEnterCount?.FirstOrDefault() ?? 0;
                                exit = resp.CustomerFlowData.FlowLeaveCount?.FirstOrDefault() ?? 0;
                                pass = resp.CustomerFlowData.FlowPassCount?.FirstOrDefault() ?? 0;
                            }
                        }
                        // Add to overall totals
                        totalEnter += enter;
                        // Only cards whose query got this far add to the totals; zeroed cards on
                        // the failure paths contribute nothing.
                        totalExit += exit;
                        totalPass += pass;

                        // Update UI thread-safely for this card only
                        await SetCountsAsync(card, enter, exit, pass, "");
                    }
                    catch (Exception ex)
                    {
                        // Any exception for one card, including JSON errors, zeroes that card with
                        // an empty Errmsg, and the loop continues with the next card.
                        _logger.LogError($"Error refreshing data for IP {card.Ip}: {ex.Message}", ex);
                        await SetCountsAsync(card, 0, 0, 0, "");
                    }
                }

                // Finally, update total chart & totals
                Application.Current.Dispatcher.Invoke(() =>
                 {
                     // Totals are written only after the loop; after a period change the setter
                     // has already set them to zero, so the view shows zeros until every card has
                     // been queried.
                     TotalEnter = totalEnter;
                     TotalExit = totalExit;
                     TotalPass = totalPass;

                     _allCamerasChartViewModel?.UpdateData(FlowCards);
                     _allCamerasChartViewModel?.UpdateSeriesVisibility(
                     EntryCheckBox?.IsChecked ?? true,
                     ExitCheckBox?.IsChecked ?? true,
                     PassCheckBox?.IsChecked ?? true
                     );

                     // The peak chart's visibility is reapplied too, with entry shown and exit
                     // hidden when a radio button is unresolved.
                     _viewModel?.UpdateSeriesVisibility(
                  EntryRadioButton1?.IsChecked ?? true,
                  ExitRadioButton1?.IsChecked ?? false
                      );
                 });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Error refreshing camera data: " + ex.Message);
                });
                _logger.LogError($"Error in RefreshExistingCardsDataAsync()", ex);
            }
        }
        /// <summary>
        /// Writes one card's counts and Errmsg on the UI thread; returning the
        /// DispatcherOperation's Task lets the caller wait until the values are applied. Passing an
        /// empty errmsg clears any earlier error shown on the card.
        /// </summary>
        private Task SetCountsAsync(CameraFlowCard card, int enter, int exit, int pass, string errmsg)
        {
            return Application.Current.Dispatcher.InvokeAsync(() =>
            {
                card.Enter = enter;
                card.Exit = exit;
                card.Pass = pass;
                card.Errmsg = errmsg;
            }).Task; // task waits till UI thread applied
        }
        /// <summary>
        /// Each tick refreshes card counts and totals, then rebuilds the peak chart: for "Today" it
        /// follows the selected camera, falling back to all cameras when none is selected, and for
        /// any other period it shows all cameras. Both branches plot hourly today-versus-yesterday
        /// data whatever the period is. Exceptions are logged and the next tick tries again.
        /// </summary>
        private async void RefreshTimer_Tick(object sender, EventArgs e)
        {
            if (_isAutoRefreshRunning)
                return;

            _isAutoRefreshRunning = true;
            try
            {
                _logger?.LogDebug("Auto-refresh tick");
                await RefreshExistingCardsDataAsync();   // Update cards + totals
                _allCamerasChartViewModel.UpdateData(FlowCards); // Refresh chart
                // If Today → per-hour Today vs Yesterday for the selection
                if (SelectedPeriod == "Today")
                {
                    await RebuildChartForSelectionAsync();
                }
                else
                {
                    // Today vs Yesterday for all cameras
                    await RebuildTodayVsYesterdayChartAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Auto refresh failed:", ex);
            }
            finally
            {
                _isAutoRefreshRunning = false;
            }
        }
        private void StopAutoRefresh()
        {
            _refreshTimer.Stop();
            _logger?.LogInfo("Auto-refresh stopped.");
        }
        #endregion
        /// <summary>
        /// Zero or negative seconds stop the timer instead of starting it; otherwise the interval
        /// is set and the timer started, and the first tick comes one interval later rather than
        /// immediately.
        /// </summary>
        private void StartAutoRefresh(int seconds)
        {
            if (seconds <= 0) { StopAutoRefresh(); return; }
            _refreshTimer.Interval = TimeSpan.FromSeconds(seconds);
            _refreshTimer.Start();
            _logger?.LogInfo($"Auto-refresh started @ {seconds}s.");
        }
        /// <summary>
        /// Missing settings, or auto-refresh switched off, stop the timer; any error while reading
        /// also ends with the timer stopped.
        /// </summary>
        private async Task ApplySavedRefreshAsync()
        {
            try
            {

                var s = await _settingsRepo.ReadAsync();
                if (s == null || !s.AutoRefreshEnabled)
                {
                    StopAutoRefresh();
                    return;
                }
                // stored minutes -> convert to seconds
                int seconds = checked((s.RefreshMinutes <= 0 ? 1 : s.RefreshMinutes) * 60);
                // The stored minutes were turned into seconds with a floor of one minute: 5 gives
                // 300 seconds, and 0 or −3 gives 60. `checked` makes a product too large for int
                // throw OverflowException, which the catch turns into a stopped timer.
                StartAutoRefresh(seconds);

            }
            catch (Exception ex)
            {
                _logger.LogError($"ApplySavedRefreshAsync failed", ex);
                // safest: stop to avoid unexpected recursion at app start
                StopAutoRefresh();
            }

        }
        /// <summary>
        /// A null value stops the timer; any other value goes to StartAutoRefresh, which also stops
        /// it for zero or less. No one-minute floor is applied on this path, so Refresh_Click with
        /// auto-refresh on and RefreshMinutes 0 passes 0 and the timer stops.
        /// </summary>
        private async Task ApplyAutoRefreshAsync(int? seconds)
        {
            try
            {
                if (seconds == null)
                {
                    StopAutoRefresh();
                    return;
                }

                StartAutoRefresh(seconds.Value);
            }
            catch (Exception ex)
            {
                _logger.LogError("ApplyAutoRefreshAsync failed", ex);
                StopAutoRefresh();
            }
        }

        private CameraFlowCard _selectedCamera;
        /// <summary>
        /// Setting a different card rebuilds the peak chart for it; setting null makes that rebuild
        /// fall back to all cameras.
        /// </summary>
        public CameraFlowCard SelectedCamera
        {
            get => _selectedCamera;
            set
            {
                if (_selectedCamera != value)
                {
                    _selectedCamera = value;
                   
                    OnPropertyChanged(nameof(SelectedCamera));
                    RebuildChartForSelectionAsync();
                }

            }
        }

        private string _selectedPeriod = "Today";
        /// <summary>
        /// A change zeroes the totals before anything is queried, so the view shows 0 until the
        /// refresh started below writes new sums. Assigning the value already held does nothing at
        /// all, including no refresh.
        /// </summary>
        public string SelectedPeriod
        {
            get => _selectedPeriod;
            set
            {
                if (_selectedPeriod != value)
                {
                    _selectedPeriod = value;
                    OnPropertyChanged(nameof(SelectedPeriod));

                    // Reset totals
                    TotalEnter = 0;
                    TotalExit = 0;
                    TotalPass = 0;

                    // Map to chart mode and update top chart
                    ChartViewMode mode = value switch
                    {
                        "Today" => ChartViewMode.Today,
                        "Week" => ChartViewMode.Weekly,
                        "Monthly" => ChartViewMode.Monthly,
                        "Yearly" => ChartViewMode.Yearly,
                        _ => ChartViewMode.Today
                    };
                    // Reloads the main chart for the new mode and the last clicked IP, and
                    // highlights the matching period button.
                    UpdateMainChartView(mode);

                    // Refresh counts
                    RefreshExistingCardsDataAsync();
                }
            }
        }
        /// <summary>
        /// The button styles are set here too, because clicking the period already selected leaves
        /// SelectedPeriod unchanged, and then the setter does nothing.
        /// </summary>
        private void OnTodayChartClick(object sender, RoutedEventArgs e)
        {
            SelectedPeriod = "Today";
            UpdateChartButtonStyles(TodayChartButton);
        }

        private void OnWeeklyChartClick(object sender, RoutedEventArgs e)
        {
            SelectedPeriod = "Week";
            UpdateChartButtonStyles(WeeklyChartButton);
        }

        private void OnMonthlyChartClick(object sender, RoutedEventArgs e)
        {
            SelectedPeriod = "Monthly";
            UpdateChartButtonStyles(MonthlyChartButton);
        }
        private void OnYearlyChartClick(object sender, RoutedEventArgs e)
        {
            SelectedPeriod = "Yearly";
            UpdateChartButtonStyles(YearlyChartButton);
        }
        /// <summary>
        /// Logs into each device once and keys the salt by IP ignoring case, so the hourly loops
        /// can reuse it for up to 48 queries per device instead of logging in for each. A login
        /// that returns no salt is stored as it is, while one that throws leaves the IP out of the
        /// map.
        /// </summary>
        private async Task<Dictionary<string, string>> BuildSaltCacheAsync(IEnumerable<KeyValuePair<string, (string user, string pass)>> creds)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var kv in creds)
            {
                var ip = kv.Key;
                var (username, password) = kv.Value;

                try
                {
                    var (salt, _) = await _upgradeService.ConnectAndGetSaltAsync(ip, username, password);
                    dict[ip] = salt; // may be null if failed
                }
                catch
                {
                    // silently ignore
                }
            }
            return dict;
        }
        /// <summary>
        /// Sums every stored device's entries and exits into 24 hourly buckets for today and for
        /// yesterday, and hands the four arrays to the peak chart with no IP label. Queries run one
        /// after another: with 3 devices at 14:30 that is 15 × 3 today plus 24 × 3 yesterday, 117
        /// calls. On any exception all four series are replaced by zeros and both are hidden.
        /// </summary>
        private async Task RebuildTodayVsYesterdayChartAsync()
        {
            try
            {
                // Read before any await; an unresolved radio button means entry shown and exit
                // hidden.
                bool showEntry = EntryRadioButton1?.IsChecked ?? true;
                bool showExit = ExitRadioButton1?.IsChecked ?? false;

                var allCreds = IpCredentialStore.GetAll();
                if (allCreds.Count == 0) return;

                // cache salts so we don't hammer login for channels
                var saltCache = await BuildSaltCacheAsync(allCreds);

                var now = DateTimeOffset.Now;
                var offset = now.Offset;

                // Midnight in the current local offset; AddDays(-1) on a DateTimeOffset moves back
                // exactly 24 hours, giving yesterday's midnight.
                var todayStart = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, offset);
                var yesterdayStart = todayStart.AddDays(-1);

                // 24 hourly buckets
                var tEntry = new double[24];
                var yEntry = new double[24];
                var tExit = new double[24];
                var yExit = new double[24];

                for (int h = 0; h < 24; h++)
                {
                    // ----- TODAY bucket -----
                    var tS = todayStart.AddHours(h);
                    // Today's bucket is cut off at now and later hours end up empty: at 14:30 the
                    // hour-14 bucket covers 14:00–14:30, while hours 15–23 would end before they
                    // start, so they stay zero without a query.
                    var tE = tS.AddHours(1);
                    if (tE > now) tE = now;

                    int tsumE = 0;
                    int tsumX = 0;
                    if (tE > tS)
                    {
                        foreach (var ip in allCreds.Keys)
                        {
                            // An IP is skipped only when its login threw; a null salt stored for a
                            // failed login is still passed to QueryCountsAsync.
                            if (!saltCache.TryGetValue(ip, out var salt)) continue;

                            var (enter, exit, _) = await QueryCountsAsync(tS, tE, ip, salt);

                            tsumE += enter;
                            tsumX += exit;
                        }
                    }
                    tEntry[h] = tsumE;
                    tExit[h] = tsumX;

                    // ----- YESTERDAY same hour -----
                    var yS = yesterdayStart.AddHours(h);
                    // Yesterday's buckets are always a full hour, so the current hour compares a
                    // partial hour today with a whole one yesterday.
                    var yE = yS.AddHours(1);

                    int ysumE = 0;
                    int ysumX = 0;

                    foreach (var ip in allCreds.Keys)
                    {
                        if (!saltCache.TryGetValue(ip, out var salt)) continue;
                        var (enter, exit, _) = await QueryCountsAsync(yS, yE, ip, salt);

                        ysumE += enter;
                        ysumX += exit;
                    }
                    yEntry[h] = ysumE;
                    yExit[h] = ysumX;
                }
                // hand off to UI model
                _viewModel.SetTodayYesterdayEntryExit(tEntry, yEntry, tExit, yExit, null, showEntry, showExit);
            }
            catch (Exception ex)
            {
                _viewModel.SetTodayYesterdayEntryExit(new double[24], new double[24], new double[24], new double[24], null, false, false);
                _logger.LogError($"Error in RebuildTodayVsYesterdayChartAsync()", ex);
            }
        }
        /// <summary>
        /// Same hourly comparison for the selected camera only, labelled with its IP; with no
        /// selection it delegates to the all-camera version. An IP missing from the store gives
        /// four zero series, and a login that throws returns leaving the chart as it was.
        /// </summary>
        private async Task RebuildChartForSelectionAsync()
        {
            try
            {
                bool showEntry = EntryRadioButton1?.IsChecked ?? true;
                bool showExit = ExitRadioButton1?.IsChecked ?? false;

                // If nothing selected, fall back to Today vs Yesterday for ALL cameras
                if (SelectedCamera == null)
                {
                    await RebuildTodayVsYesterdayChartAsync();
                    return;
                }

                var ip = SelectedCamera.Ip;
                var allCreds = IpCredentialStore.GetAll();
                if (!allCreds.TryGetValue(ip, out var creds))
                {
                    _viewModel.SetTodayYesterdayEntryExit(new double[24], new double[24], new double[24], new double[24], ip, showEntry, showExit);
                    return;
                }

                string salt;
                try
                {
                    (salt, _) = await _upgradeService.ConnectAndGetSaltAsync(ip, creds.Item1, creds.Item2);
                }
                catch { return; }

                var now = DateTimeOffset.Now;
                var offset = now.Offset;

                var todayStart = new DateTimeOffset(now.Year, now.Month, now.Day, 0, 0, 0, offset);
                var yesterdayStart = todayStart.AddDays(-1);

                var tEntry = new double[24];
                var yEntry = new double[24];
                var tExit = new double[24];
                var yExit = new double[24];

                for (int h = 0; h < 24; h++)
                {
                    // Today bucket
                    var tS = todayStart.AddHours(h);
                    var tE = tS.AddHours(1);
                    // As in the all-camera version, hours after now get no query and keep their
                    // zero.
                    if (tE > now) tE = now;

                    if (tE > tS)
                    {
                        var (enter, exit, _) = await QueryCountsAsync(tS, tE, ip, salt);
                        tEntry[h] = enter;
                        tExit[h] = exit;
                    }

                    // Yesterday same hour
                    var yS = yesterdayStart.AddHours(h);
                    var yE = yS.AddHours(1);
                    var (enterY, exitY, _) = await QueryCountsAsync(yS, yE, ip, salt);
                    yEntry[h] = enterY;
                    yExit[h] = exitY;
                }

                _viewModel.SetTodayYesterdayEntryExit(tEntry, yEntry, tExit, yExit, $"• {ip}", showEntry, showExit);
            }
            catch (Exception ex)
            {
                _viewModel.SetTodayYesterdayEntryExit(new double[24], new double[24], new double[24], new double[24], null, false, false);
                _logger.LogError($"Error in RebuildChartForSelectionAsync()", ex);
            }
        }
        /// <summary>
        /// Each card's IsSelected change raises Card_PropertyChanged, so the master checkbox is
        /// recomputed as the loop runs.
        /// </summary>
        private void SelectAllCb_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var card in FlowCards)
                {
                    card.IsSelected = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in SelectAllCb_Checked()", ex);
            }
        }

        private void SelectAllCb_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var card in FlowCards)
                {
                    card.IsSelected = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in SelectAllCb_Unchecked()", ex);
            }

        }
        #region Hourly chart
        /// <summary>
        /// Switches the main chart to a mode for _selectedIp, looking its credentials up from the
        /// store on every switch so the chart queries the last clicked camera, then highlights the
        /// period button for that mode.
        /// </summary>
        private void UpdateMainChartView(ChartViewMode mode)
        {
            _currentChartMode = mode;
            IpCredentialStore.TryGet(_selectedIp, out var username, out var password);
            _mainChartViewModel.ChangeView(mode, _selectedIp, username, password);

            // Update button styles
            var activeButton = mode switch
            {
                ChartViewMode.Today => TodayChartButton,
                ChartViewMode.Weekly => WeeklyChartButton,
                ChartViewMode.Monthly => MonthlyChartButton,
                ChartViewMode.Yearly => YearlyChartButton,
                _ => TodayChartButton
            };
            UpdateChartButtonStyles(activeButton);
        }

        /// <summary>
        /// All four period buttons are first reset to the inactive brush, so after each call only
        /// the given button is highlighted.
        /// </summary>
        private void UpdateChartButtonStyles(Button activeButton)
        {
            var activeBrush = new SolidColorBrush(Color.FromRgb(52, 73, 94)); // #34495E
            TodayChartButton.Background = activeBrush;
            WeeklyChartButton.Background = activeBrush;
            MonthlyChartButton.Background = activeBrush;
            YearlyChartButton.Background = activeBrush;

            activeButton.Background = new SolidColorBrush(Color.FromRgb(39, 174, 96)); // #27AE60
        }

        #endregion

        /// <summary>
        /// Opens the export dialog modally over the main window, passing the logging service.
        /// </summary>
        private void Excleexport_Click(object sender, RoutedEventArgs e)
        {
            Export export = new Export(_logger)
            {
                Owner = Application.Current.MainWindow
            };
            export.ShowDialog();
        }

        /// <summary>
        /// Add supplies NewItems and Remove supplies OldItems, so handlers are attached and
        /// detached as single cards enter and leave the list; the master checkbox is recomputed
        /// after every change, so after a delete or rebuild it reflects the remaining cards.
        /// </summary>
        private void FlowCards_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                // subscribe to each new card's PropertyChanged
                if (e.NewItems != null)
                {
                    foreach (CameraFlowCard c in e.NewItems)
                    {
                        if (c != null)
                            c.PropertyChanged += Card_PropertyChanged;
                    }
                }

                // unsubscribe from removed items to avoid leaks
                if (e.OldItems != null)
                {
                    foreach (CameraFlowCard c in e.OldItems)
                    {
                        if (c != null)
                            c.PropertyChanged -= Card_PropertyChanged;
                    }
                }

                // update master checkbox state after collection changes
                UpdateSelectAllCheckBox();
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in FlowCards_CollectionChanged()", ex);
            }
        }

        // Called whenever an individual card's IsSelected changes
        private void Card_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Count and Errmsg changes are ignored; only selection affects the master checkbox.
            if (e.PropertyName == nameof(CameraFlowCard.IsSelected))
            {
                UpdateSelectAllCheckBox();
            }
        }

        // Main logic: compute desired master checkbox state (null / false / true)
        private void UpdateSelectAllCheckBox()
        {
            // The master checkbox is three-state: true when every card is selected, false when
            // none is or the list is empty, and null when mixed. A null value raises the
            // checkbox's Indeterminate event rather than Checked or Unchecked, so the select-all
            // handlers do not run and a mixed selection is kept. Example: three cards with one
            // selected give null; selecting the other two gives true.
            if (SelectAllCb == null) return;

            _isUpdatingSelectAllCb = true;
            try
            {
                if (FlowCards.Count == 0)
                {
                    SelectAllCb.IsChecked = false;
                    return;
                }

                var allSelected = FlowCards.All(c => c.IsSelected);
                var noneSelected = FlowCards.All(c => !c.IsSelected);

                if (noneSelected) SelectAllCb.IsChecked = false;
                else if (allSelected) SelectAllCb.IsChecked = true;
                else SelectAllCb.IsChecked = null; // indeterminate (mixed)
            }
            finally
            {
                _isUpdatingSelectAllCb = false;
            }
        }
        /// <summary>
        /// Queries one device for a single time window and returns the first entry, exit and pass
        /// values of the reply, under the same Ret 100 rule as the card loads. Any exception is
        /// logged and gives zeros, so one bad hour does not abort the 24-hour loops that call it.
        /// </summary>
        private async Task<(int enter, int exit, int pass)> QueryCountsAsync(DateTimeOffset start, DateTimeOffset end, string ip, string salt)
        {
            try
            {
                // Minutes are truncated, so a window under one minute returns zeros without a
                // request; 14:00–14:30 gives 30.
                int minutes = (int)Math.Max(0, (end - start).TotalMinutes);
                if (minutes <= 0) return (0, 0, 0);

                if (_customerFlowService != null)
                {
                    // REAL DEVICE FETCH — use exactly same as Auto-Refresh
                    string json = await _customerFlowService.GetInOutCountAsync(start, minutes, 1, ip, salt);
                    var resp = JsonSerializer.Deserialize<CustomerFlowResponse>(json);

                    int enter = 0, exit = 0, pass = 0;
                    if (resp?.Ret == 100 && resp.CustomerFlowData != null)
                    {
                        enter = resp.CustomerFlowData.FlowEnterCount?.FirstOrDefault() ?? 0;
                        exit = resp.CustomerFlowData.FlowLeaveCount?.FirstOrDefault() ?? 0;
                        pass = resp.CustomerFlowData.FlowPassCount?.FirstOrDefault() ?? 0;
                    }
                    return (enter, exit, pass);
                }

                // Fallback: stable pseudo random values (prevents “all zero” look)
                await Task.Delay(2);
                var rnd = new Random(HashCode.Combine(ip, start.UtcDateTime.Date, start.Hour));
                return (rnd.Next(0, 12), rnd.Next(0, 12), rnd.Next(0, 5));
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in QueryCountsAsync()", ex);
                return (0, 0, 0);
            }

        }
        private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b)
        {
            return a <= b ? a : b;
        }
        private async Task<List<string>> GetPeopleIpsAsync()
        {
            if (_discovery != null)
            {
                var discovered = await _discovery.DiscoverAsync(1000, 0); // Discover only People devices
                return discovered
                             .Where(d => !string.IsNullOrWhiteSpace(d.HostName) &&
                                         d.HostName.Contains("People", StringComparison.OrdinalIgnoreCase)&&
                                   !string.IsNullOrWhiteSpace(d.ip))   // ensure IP is not empty
                             .Select(d => d.ip)
                             .Distinct(StringComparer.OrdinalIgnoreCase)
                             .ToList();

            }

            // dev fallback
            return new List<string> { "Cam01", "Cam02", "Cam03" };

        }

        /// <summary>
        /// Selects one card the way a radio button would and points both charts at its IP. A card
        /// whose three counts are all zero cannot be selected, and the previous selection and
        /// charts stay as they were.
        /// </summary>
        private void CameraCard_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var element = sender as FrameworkElement;
                if (element == null) return;

                var selectedCard = element.DataContext as CameraFlowCard;
                if (selectedCard == null) return;

                // Check if card has meaningful data — prevent removing previous
                if (selectedCard.Enter == 0 && selectedCard.Exit == 0 && selectedCard.Pass == 0)
                {
                    _logger.LogInfo($"No data available for IP {selectedCard.Ip}, skipping selection.");
                    return; // Do not change chart data if card has no data
                }

                // Unselect others (standard RadioButton behavior)
                foreach (var card in FlowCards)
                    card.IsSelected = false;

                // Select clicked one
                selectedCard.IsSelected = true;
                // SelectedCamera is set before the credential check below, so the peak chart
                // switches to this camera even when the main chart cannot because the IP has no
                // stored credentials.
                SelectedCamera = selectedCard;
                _selectedIp = selectedCard.Ip;
                if (!IpCredentialStore.TryGet(_selectedIp, out var username, out var password))
                {
                    _logger.LogWarning($"No credentials found for IP {_selectedIp}");
                    return;
                }

                _mainChartViewModel.ChangeView(_currentChartMode, _selectedIp, username, password);

                // Update chart
                bool enterVisible = EntryRadioButton1?.IsChecked ?? true;
                bool exitVisible = ExitRadioButton1?.IsChecked ?? false;

                _viewModel?.UpdateSeriesVisibility(enterVisible, exitVisible);
                Ipaddforpeople.Text = selectedCard.Ip;
                Ipaddforpeak.Text = selectedCard.Ip;
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error in CameraCard_Click()", ex);
            }
        }

        /// <summary>
        /// Checks every stored IP and writes the online and offline counts through
        /// Dispatcher.Invoke. There is no catch here, so a failing check reaches the caller, while
        /// the finally block still disposes the checker.
        /// </summary>
        private async Task UpdateCameraStatusAsync()
        {
            var ips = IpCredentialStore.GetAll().Select(c => c.Key).ToList();
      
            var checker = new DeviceChecker(_logger);
            List<DeviceStatus> results;
            try
            {
                results = await checker.CheckDevicesAsync(ips, 25, TimeSpan.FromSeconds(2));
                

                int onlineCount = results.Count(s => s.IsOnline);
                int offlineCount = results.Count(s => !s.IsOnline);

                // Update UI
                Dispatcher.Invoke(() =>
                {
                    OnlineCountText.Text = onlineCount.ToString();
                    OfflineCountText.Text = offlineCount.ToString();
                });
            }
            finally
            {
                checker.Dispose();
            }
        }

        /// <summary>
        /// Deletes the selected IPs from the credential store after confirmation; a card leaves the
        /// list only when the store reports it removed, so a card whose removal fails stays and is
        /// not counted.
        /// </summary>
        private void IPdelete_Click(object sender, RoutedEventArgs e)
        {
            // Get all selected cameras
            var selectedCards = FlowCards.Where(c => c.IsSelected).ToList();

            if (selectedCards.Count == 0)
            {
                // No card selected

                MessageBox.Show("Please select at least one IP to delete using checkboxes.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to delete {selectedCards.Count} selected IP(s)?\n\n" + string.Join("\n", selectedCards.Select(c => c.Ip)),
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                int deletedCount = 0;

                foreach (var card in selectedCards)
                {
                    bool removed = IpCredentialStore.Remove(card.Ip);
                                        if (removed)
                    {
                        deletedCount++;

                        // Remove from current UI list
                        FlowCards.Remove(card);
                        // Ipaddforpeople and Ipaddforpeak are emptied whenever any card is
                        // removed, whether or not it was the one shown there.
                        Ipaddforpeople.Text = "";
                        Ipaddforpeak.Text = "";
                    }
                }

                // Update totals if needed
                TotalEnter = FlowCards.Sum(c => c.Enter);
                TotalExit = FlowCards.Sum(c => c.Exit);
                TotalPass = FlowCards.Sum(c => c.Pass);

                // Totals were recomputed from the remaining cards' current counts rather than
                // re-queried; with no cards left all three charts are cleared instead of redrawn.
                if (FlowCards.Count == 0)
                {
                    _allCamerasChartViewModel?.ClearChart();
                    _mainChartViewModel.ClearChart();
                    _viewModel.ClearChart();
                }
                else
                {
                    _allCamerasChartViewModel?.UpdateData(FlowCards);
                    _allCamerasChartViewModel?.UpdateSeriesVisibility(
                        EntryCheckBox?.IsChecked ?? true,
                        ExitCheckBox?.IsChecked ?? true,
                        PassCheckBox?.IsChecked ?? true
                    );
                }

                MessageBox.Show($"{deletedCount} IP(s) deleted successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Settings are applied only when the dialog returns true; the minutes are multiplied by 60
        /// with no floor, unlike the saved-settings path at start-up.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            Refresh refreshWindow = new Refresh();
            refreshWindow.Owner = Application.Current.MainWindow;
            if (refreshWindow.ShowDialog() == true)
            {
                var s = refreshWindow.Settings;
                await ApplyAutoRefreshAsync(s.AutoRefreshEnabled ? s.RefreshMinutes * 60 : null);
            }
        }


        /// <summary>
        /// After the dialog returns true the whole card list is reloaded from the store, so a newly
        /// added IP gets its card.
        /// </summary>
        private void Add_Device_Click(object sender, RoutedEventArgs e)
        {
            ManualAdd manualAdd = new ManualAdd();
            manualAdd.Owner = Application.Current.MainWindow;
          if (manualAdd.ShowDialog() == true)
            {

                LoadCameraDataAsync();


                manualAdd.Close();
            }

        }
        /// <summary>
        /// For each selected card with stored credentials, calls ResetFlowOsdAsync on port 80 and
        /// gathers one line per IP into a single summary box. Devices are handled one after
        /// another, and each reply counted as a success starts a refresh of all card counts.
        /// </summary>
        private async void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Get ALL selected cameras
            var selectedCards = FlowCards.Where(c => c.IsSelected).ToList();

            if (!selectedCards.Any())
            {
                MessageBox.Show(
                    "Please select at least one IP to reset using checkboxes.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to reset {selectedCards.Count} selected IP(s)?\n\n" +
                string.Join("\n", selectedCards.Select(c => c.Ip)),
                "Confirm Reset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var sb = new StringBuilder();

                foreach (var card in selectedCards)
                {
                    try
                    {
                        if (IpCredentialStore.TryGet(card.Ip, out var username, out var password))
                        {
                            string response = await _customerFlowService.ResetFlowOsdAsync(card.Ip, 80, username, password);

                            bool resetSuccess = false;
                            try
                            {
                                // A reply counts as a reset only when it is JSON with an integer
                                // Ret of 100; unparsable JSON, a missing Ret or a non-numeric Ret,
                                // which makes GetInt32 throw, all report as failed through the
                                // inner catch.
                                using var doc = JsonDocument.Parse(response);
                                if (doc.RootElement.TryGetProperty("Ret", out var retElement))
                                {
                                    if (retElement.GetInt32() == 100)
                                    {
                                        resetSuccess = true;
                                        RefreshExistingCardsDataAsync();
                                    }
                                }
                            }
                            catch { /* Ignore JSON errors */ }

                            if (resetSuccess)
                                sb.AppendLine($"{card.Ip}: ✅ Successfully reset");
                            else
                                sb.AppendLine($"{card.Ip}: ⚠️ Reset failed");
                        }
                        else
                        {
                            sb.AppendLine($"{card.Ip}: ❌ No credentials found");
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"{card.Ip}: ❌ Failed - {ex.Message}");
                    }
                }

                MessageBox.Show(sb.ToString(),
                    "Reset Results",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }


        /// <summary>
        /// Same flow as Reset_Click, but calls ClearInOutCountAsync and reports a data-clear line
        /// on success; each success starts a refresh of all card counts.
        /// </summary>
        private async void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Get ALL selected cameras
            var selectedCards = FlowCards.Where(c => c.IsSelected).ToList();

            if (!selectedCards.Any())
            {
                MessageBox.Show(
                    "Please select at least one IP to reset using checkboxes.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to reset {selectedCards.Count} selected IP(s)?\n\n" +
                string.Join("\n", selectedCards.Select(c => c.Ip)),
                "Confirm Reset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var sb = new StringBuilder();

                foreach (var card in selectedCards)
                {
                    try
                    {
                        if (IpCredentialStore.TryGet(card.Ip, out var username, out var password))
                        {
                            string response = await _customerFlowService.ClearInOutCountAsync(card.Ip, 80, username, password);

                            bool clearSuccess = false;
                            try
                            {
                                // Same Ret 100 rule as the reset: a malformed reply is swallowed
                                // by the inner catch and reported as failed rather than as an
                                // exception.
                                using var doc = JsonDocument.Parse(response);
                                if (doc.RootElement.TryGetProperty("Ret", out var retElement))
                                {
                                    if (retElement.GetInt32() == 100)
                                    {
                                        clearSuccess = true;
                                        RefreshExistingCardsDataAsync();
                                    } 
                                }
                            }
                            catch { /* Ignore JSON errors */ }

                            if (clearSuccess)
                                sb.AppendLine($"{card.Ip}: ✅ Successfully Data Clear");
                            else
                                sb.AppendLine($"{card.Ip}: ⚠️ Reset failed");
                        }
                        else
                        {
                            sb.AppendLine($"{card.Ip}: ❌ No credentials found");
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.AppendLine($"{card.Ip}: ❌ Failed - {ex.Message}");
                    }
                }

                MessageBox.Show(sb.ToString(),
                    "Data Clear Results",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Both services come from the application host's container; GetRequiredService throws
        /// InvalidOperationException if either is not registered, and this handler does not catch
        /// it.
        /// </summary>
        private void BugReport_Click(object sender, RoutedEventArgs e)
        {
            var emailService = App.HostApp.Services.GetRequiredService<IEmailService>();
            var googleService = App.HostApp.Services.GetRequiredService<IGoogleSheetsService>();
            var bugReportWindow = new BriroLix.BugReport(emailService, googleService)
            {
                Owner = this
            };
            bugReportWindow.ShowDialog();
        }

        /// <summary>
        /// Opens the About dialog modally, owned by this window.
        /// </summary>
        private void BtnInfo_Click(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new BriroLix.About()
            {
                Owner = this
            };
            aboutWindow.ShowDialog();
        }

        private void close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The button's Content doubles as the state flag: "🗗" means the window was enlarged by
        /// this handler. Restoring returns to Normal state at a fixed 1300 × 1000.
        /// </summary>
        private void Restore_Click(object sender, RoutedEventArgs e)
        {

            if (Restore.Content.ToString() == "🗗")
            {
                // Currently maximized → restore
                this.WindowState = WindowState.Normal;
                // Prevent resizing to 0
                this.Height = 1000;
                this.Width = 1300;

                Restore.Content = "▢";   // maximize again
                Restore.ToolTip = "Maximize";
            }
            else
            {
                // Currently restored → maximize
              
                var workingArea = SystemParameters.WorkArea;
                // Enlarging is done by hand: borderless, not resizable, Normal state, then sized
                // to SystemParameters.WorkArea, which excludes the taskbar, so the taskbar stays
                // visible.
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;
                this.WindowState = WindowState.Normal;
                this.Left = workingArea.Left;
                this.Top = workingArea.Top;
                this.Width = workingArea.Width;
                this.Height = workingArea.Height;



                Restore.Content = "🗗"; // restore symbol
                Restore.ToolTip = "Restore Down";
            }
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// The peak chart shows entry or exit by the radio buttons; an unresolved button means
        /// entry shown and exit hidden, the same defaults used wherever the peak chart is
        /// refreshed.
        /// </summary>
        private void OnSeriesVisibilityChangedpeak(object sender, RoutedEventArgs e)
        {
            bool enterVisible = EntryRadioButton1?.IsChecked ?? true;
            bool exitVisible = ExitRadioButton1?.IsChecked ?? false;


            _viewModel?.UpdateSeriesVisibility(enterVisible, exitVisible);
        }
        /// <summary>
        /// The bar chart follows the three checkboxes, with an unresolved checkbox counting as
        /// shown; the early return covers events raised before the constructor has created the
        /// view-model.
        /// </summary>
        private void OnSeriesVisibilityChanged(object sender, RoutedEventArgs e)
        {
            if (_allCamerasChartViewModel == null) return;

            bool enterVisible = EntryCheckBox?.IsChecked ?? true;
            bool exitVisible = ExitCheckBox?.IsChecked ?? true;
            bool passVisible = PassCheckBox?.IsChecked ?? true;

            _allCamerasChartViewModel.UpdateSeriesVisibility(enterVisible, exitVisible, passVisible);
        }

    }
}
