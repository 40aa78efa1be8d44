/*
 * Holds the state behind the main window: the portfolio positions, their computed totals, a
 * running count of dividends accrued since a start time, the license state, update-check results
 * and the status log. It raises PropertyChanged for every bound value, and whenever an input
 * changes it also re-raises the derived flags and texts that read it. The constructor wires the
 * timer, power events and collaborators from a DataModelDependencies bundle, loads settings and
 * positions, and then starts license validation and an update check without waiting for them.
 * Every position edit first passes TryBeginPositionModification, then calls RefreshTotals,
 * UpdateHasCrypto and NotifyLicenseLimitPropertiesChanged. A market-data refresh clears
 * CanUpdatePrices for its whole duration, so edits are refused while it runs. A one-second timer
 * increments Seconds, which recomputes AccumulatedDividends from the per-second dividend total.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;

namespace StockTracker {
    /// <summary>
    /// View model that implements INotifyPropertyChanged so bindings follow each change, and
    /// IDisposable so the timer, event subscriptions and sharing service are released when the
    /// window goes away.
    /// </summary>
    public class DataModel : INotifyPropertyChanged, IDisposable {
        public const string StorePageUrl = "https://store.example/b/product";
        public const string AndroidCompanionAppUrl = "https://downloads.example/StockTracker/com.example.stocktracker.android-Signed.apk";

        /// <summary>
        /// The timer starts disabled and runs only while TimerEnabled is true. Its Elapsed event
        /// fires on a thread-pool thread, which is why OnTimer posts the increment to the
        /// dispatcher instead of touching Seconds directly.
        /// </summary>
        readonly System.Timers.Timer _timer = new System.Timers.Timer(interval: 1000); // 1-second timer for tracking estimated dividends that accrue per second

        /// <summary>
        /// Created in the constructor from a factory that receives CreatePortfolioSharePayload, so
        /// the service can ask this model for a fresh snapshot whenever it needs one.
        /// </summary>
        private readonly IPortfolioSharingService _portfolioSharingService;
        private readonly IPortfolioFileService _portfolioFileService;
        private readonly IMarketDataRefreshService _marketDataRefreshService;
        private readonly VersionManager _versionManager = new VersionManager();
        /// <summary>
        /// Set during startup when a free-mode portfolio holds more positions than the limit. It is
        /// consumed once by ShowStartupFreeModeLimitDialogIfNeeded, which lets the dialog wait
        /// until the UI is able to show it.
        /// </summary>
        private bool _shouldShowStartupFreeModeLimitDialog;
        /// <summary>
        /// Both versions start at 0.0, so comparisons work before the update check finishes; 0.0 is
        /// not greater than 0.0, so no update is reported until a real available version arrives.
        /// </summary>
        private Version _runningVersion = new Version(0, 0);
        private Version _availableVersion = new Version(0, 0);
        private string _availableVersionDownloadUrl = string.Empty;
        /// <summary>
        /// Stays null unless the update manifest contains an Android version string that
        /// Version.TryParse accepts.
        /// </summary>
        private Version _availableAndroidVersion;
        /// <summary>
        /// Starts at the fixed companion-app link and is replaced only when the manifest supplies a
        /// non-blank Android download URL.
        /// </summary>
        private string _availableAndroidVersionDownloadUrl = AndroidCompanionAppUrl;
        /// <summary>
        /// True while the in-memory positions match the last successful save or load; every add,
        /// import, update or remove sets it to false.
        /// </summary>
        private bool _positionsSaved = true;
        private ObservableCollection<Position> _positions = new ObservableCollection<Position>();
        private readonly IQuoteProvider[] _cryptoQuoteProviders;
        /// <summary>
        /// Index 0 is the fallback provider when the settings name no provider, or name one that is
        /// not in the array; RequireQuoteProviders guarantees that index exists.
        /// </summary>
        private const int DefaultCryptoQuoteProviderIndex = 0;
        private const int DefaultStockQuoteProviderIndex = 0;
        private readonly IQuoteProvider[] _stockQuoteProviders;
        /// <summary>
        /// Current selections are kept here so the startup code can pick a provider without going
        /// through the public setters, which would write settings.
        /// </summary>
        private IQuoteProvider _stockQuoteProvider;
        private IQuoteProvider _cryptoQuoteProvider;
        private StockTrackerSettings _appsettings = new StockTrackerSettings();
        private bool _canUpdatePrices = true; // Changed to false while positions are being updated
        private string _message = string.Empty;
        /// <summary>
        /// Whole seconds elapsed since AppSettings.StartTime. It is recalculated from the clock on
        /// load and on resume, and otherwise incremented by the timer.
        /// </summary>
        private uint _seconds;
        private decimal _accumulatedDividends;
        private decimal _totalCurrentValue;
        private decimal _change;
        private decimal _totalCapitalGain;
        private decimal _portfolioDividendYield;
        private decimal _portfolioYieldOnCost;
        private decimal _totalDividendPerSecond;
        private decimal _totalDividendPerDay;
        private decimal _totalDividendPerMonth;
        private decimal _totalDividendPerYear;
        /// <summary>
        /// Placeholder shown before startup validation finishes. While IsLicenseStateKnown is
        /// false, the UI texts read "Checking license..." instead of this status.
        /// </summary>
        private LicenseStatus _licenseStatus = LicenseStatus.Free("License validation pending.");
        /// <summary>
        /// Stays false until startup validation or an activation completes. Market-data fetching
        /// and manual adds both require it, so nothing that depends on the license runs early.
        /// </summary>
        private bool _isLicenseStateKnown;
        private bool _isMarketDataRefreshInProgress;
        private bool _isDividendPayDateLookupInProgress;
        private string _dividendPayDateLookupStatusText = string.Empty;
        private string _lastStatusMessage = string.Empty;
        private string _lastMarketDataUpdatedText = "Last updated: Never";
        private bool _isLastMarketDataUpdateHighlighted;
        /// <summary>
        /// Generation counter for the highlight pulse. Only the most recent
        /// PulseLastMarketDataUpdatedAsync call may turn the highlight off.
        /// </summary>
        private int _lastMarketDataUpdateHighlightVersion;
        private bool _hasCryptoPositions;
        private bool disposedValue;
        /// <summary>
        /// One policy instance shared by every model. It decides position-count limits from a
        /// LicenseStatus and a count.
        /// </summary>
        private static readonly LicenseLimits LicenseLimitPolicy = new LicenseLimits();
        /// <summary>
        /// Production entry point; it delegates to the injectable constructor with the real
        /// services.
        /// </summary>
        public DataModel()
            : this(DataModelDependencies.CreateProduction()) {
        }

        /// <summary>
        /// The order of steps matters. Settings are resolved before InitStockQuoteProvider and
        /// InitCryptoQuoteProvider read the saved provider names. CollectionChanged is attached
        /// before any positions are added so HasPositions notifications fire for them. The sharing
        /// service is built only after positions exist. RefreshTotals runs last, so the totals
        /// reflect everything that was loaded.
        /// </summary>
        internal DataModel(DataModelDependencies dependencies) {
            if (dependencies == null) {
                throw new ArgumentNullException(nameof(dependencies));
            }

            // AutoReset keeps the timer firing every second rather than once; Enabled stays false
            // until a caller sets TimerEnabled.
            _timer.Elapsed += OnTimer;
            _timer.AutoReset = true;
            _timer.Enabled = false;

            // Subscribing is optional because SystemEvents is a static, process-wide event; this
            // subscription is removed again in Dispose.
            if (dependencies.SubscribeToSystemEvents) {
                // Redetermine Seconds to track Dividends on wake from sleep (upon entering state = PowerModes.Resume)
                SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            }

            RunningVersion = dependencies.RunningVersion;
            MachineId = dependencies.MachineId;
            // The credential store, metrics client, file service and refresh service are mandatory
            // and throw if missing. LicenseActivationService is stored as given, without a null
            // check.
            ProviderCredentialStore = dependencies.ProviderCredentialStore ?? throw new ArgumentNullException(nameof(dependencies.ProviderCredentialStore));
            LicenseActivationService = dependencies.LicenseActivationService;
            MetricsWebApiClient = dependencies.MetricsClient ?? throw new ArgumentNullException(nameof(dependencies.MetricsClient));
            _portfolioFileService = dependencies.PortfolioFileService ?? throw new ArgumentNullException(nameof(dependencies.PortfolioFileService));
            _marketDataRefreshService = dependencies.MarketDataRefreshService ?? throw new ArgumentNullException(nameof(dependencies.MarketDataRefreshService));
            _stockQuoteProviders = RequireQuoteProviders(dependencies.StockQuoteProviders, nameof(dependencies.StockQuoteProviders));
            _cryptoQuoteProviders = RequireQuoteProviders(dependencies.CryptoQuoteProviders, nameof(dependencies.CryptoQuoteProviders));
            // Default providers are chosen here so both fields are set even if settings loading
            // returns early; the Init*QuoteProvider calls below replace them with the saved
            // choice.
            _stockQuoteProvider = _stockQuoteProviders[DefaultStockQuoteProviderIndex];
            _cryptoQuoteProvider = _cryptoQuoteProviders[DefaultCryptoQuoteProviderIndex];
            CanUpdatePrices = dependencies.InitialCanUpdatePrices;
            LicenseStatus = dependencies.InitialLicenseStatus;
            IsLicenseStateKnown = dependencies.InitialIsLicenseStateKnown;

            // Settings come from one of three sources, in priority order: injected settings, then
            // the file on disk, and otherwise the default StockTrackerSettings set in the field
            // initialiser.
            if (dependencies.AppSettings != null) {
                AppSettings = dependencies.AppSettings;
            }
            else if (dependencies.LoadSettingsFromDisk) {
                // InitSettings returns false only when reading the settings file threw. In that
                // case the application is shut down and the rest of the constructor is skipped.
                if (!InitSettings()) {
                    Trace.WriteLine("Failed reading settings.  Either fix them, or delete them and new ones with defaults will be created");
                    Application.Current.Shutdown();
                    return;
                }
            }

            InitStockQuoteProvider();
            InitCryptoQuoteProvider();
            Positions.CollectionChanged += Positions_CollectionChanged;

            // Injected initial positions are added one at a time, so each one raises
            // CollectionChanged through the handler attached above.
            foreach (Position position in dependencies.InitialPositions ?? Array.Empty<Position>()) {
                Positions.Add(position);
            }

            // Loads the file named by the settings' last opened positions path; a missing file is
            // only logged.
            if (dependencies.LoadPositionsAtStartup) {
                InitPositions();
            }

            // Both a null factory and a factory that returns null throw. The same parameter name
            // is reported for both cases.
            _portfolioSharingService = (dependencies.CreatePortfolioSharingService ?? throw new ArgumentNullException(nameof(dependencies.CreatePortfolioSharingService)))(CreatePortfolioSharePayload) ?? throw new ArgumentNullException(nameof(dependencies.CreatePortfolioSharingService));
            RefreshTotals();

            // Both tasks run without being awaited. The license task catches its own validation
            // errors, and the update check's failures are logged by a continuation that runs only
            // when the task faults.
            if (dependencies.RunStartupTasks) {
                InitializeLicenseAndStartupFetchAsync();
                CheckForUpdate().ContinueWith(task => Logger.LogError(task.Exception, "Update check failed."), TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        public IProviderCredentialStore ProviderCredentialStore { get; }
        public ILicenseActivationService LicenseActivationService { get; }
        private IMetricsClient MetricsWebApiClient { get; set; }
        private IPortfolioFileService PortfolioFileService => _portfolioFileService;
        private IMarketDataRefreshService MarketDataRefreshService => _marketDataRefreshService;
        private string MachineId {  get; set; }

        public Version RunningVersion {
            get => _runningVersion;
            // Changing either version must also re-announce IsAvailableVersionNewer and
            // IsUpdateAvailable, because both are computed from these fields.
            private set {
                _runningVersion = value;
                OnPropertyChanged(nameof(RunningVersion));
                OnPropertyChanged(nameof(IsAvailableVersionNewer));
                OnPropertyChanged(nameof(IsUpdateAvailable));
            }
        }
        public Version AvailableVersion {
            get => _availableVersion;
            private set {
                _availableVersion = value;
                OnPropertyChanged(nameof(AvailableVersion));
                OnPropertyChanged(nameof(IsAvailableVersionNewer));
                OnPropertyChanged(nameof(IsUpdateAvailable));
            }
        }
        /// <summary>
        /// Plain version comparison that ignores any skipped version. For example, 2.1 against a
        /// running 2.0 gives true even if the user skipped 2.1; IsUpdateAvailable is the skip-aware
        /// variant.
        /// </summary>
        public bool IsAvailableVersionNewer => AvailableVersion != null && RunningVersion != null && AvailableVersion > RunningVersion;
        /// <summary>
        /// Delegates to the static helper and passes the skipped version string from settings; a
        /// null AppSettings passes null, which means no skip.
        /// </summary>
        public bool IsUpdateAvailable => IsUpdateAvailableForVersions(AvailableVersion, RunningVersion, AppSettings?.SkippedAvailableVersion);
        public string AvailableVersionDownloadUrl {
            get => _availableVersionDownloadUrl;
            private set {
                _availableVersionDownloadUrl = value;
                OnPropertyChanged(nameof(AvailableVersionDownloadUrl));
            }
        }
        public Version AvailableAndroidVersion {
            get => _availableAndroidVersion;
            private set {
                _availableAndroidVersion = value;
                OnPropertyChanged(nameof(AvailableAndroidVersion));
            }
        }
        public string AvailableAndroidVersionDownloadUrl {
            get => _availableAndroidVersionDownloadUrl;
            private set {
                _availableAndroidVersionDownloadUrl = value;
                OnPropertyChanged(nameof(AvailableAndroidVersionDownloadUrl));
            }
        }

        public IQuoteProvider[] CryptoQuoteProviders => _cryptoQuoteProviders;

        public IQuoteProvider[] StockQuoteProviders => _stockQuoteProviders;

        /// <summary>
        /// The setter persists the provider's runtime type name to settings, which is the same key
        /// InitStockQuoteProvider matches on at the next start.
        /// </summary>
        public IQuoteProvider StockQuoteProvider {
            set {
                _stockQuoteProvider = value;
                AppSettings.StockQuoteProviderName = value.GetType().Name;
                AppSettings.WriteSettings();
                OnPropertyChanged(nameof(StockQuoteProvider));
            }
            get {
                return _stockQuoteProvider;
            }
        }
        public IQuoteProvider CryptoQuoteProvider {
            set {
                _cryptoQuoteProvider = value;
                AppSettings.CryptoQuoteProviderName = value.GetType().Name;
                AppSettings.WriteSettings();
                OnPropertyChanged(nameof(CryptoQuoteProvider));
            }
            get {
                return _cryptoQuoteProvider;
            }
        }
        /// <summary>
        /// StartTime is stored only in AppSettings. The setter writes the settings file and then
        /// recomputes Seconds, so AccumulatedDividends restarts from the new start time at once.
        /// </summary>
        public DateTime StartTime {
            get {
                return AppSettings.StartTime;
            }
            set {
                AppSettings.StartTime = value;
                OnPropertyChanged(propertyName: nameof(StartTime));
                AppSettings.WriteSettings();
                InitSecondsFromSettings();
            }
        }
        public bool PositionsSaved {
            get {
                return _positionsSaved;
            }
            set {
                _positionsSaved = value;
                OnPropertyChanged(nameof(PositionsSaved));
            }
        }

        public ObservableCollection<Position> Positions => _positions;

        /// <summary>
        /// Replacing the settings recomputes Seconds, because the start time lives inside them; a
        /// null value skips that step to avoid reading StartTime from null.
        /// </summary>
        public StockTrackerSettings AppSettings {
            set {
                _appsettings = value;
                if (_appsettings != null) {
                    InitSecondsFromSettings();
                }
                OnPropertyChanged(nameof(AppSettings));
            }
            get {
                return _appsettings;
            }
        }

        /// <summary>
        /// Each assignment recomputes AccumulatedDividends as TotalDividendPerSecond times Seconds.
        /// For example, 0.0001 per second over 3600 seconds gives 0.36.
        /// </summary>
        private uint Seconds {
            get {
                return _seconds;
            }
            set {
                _seconds = value;
                AccumulatedDividends = TotalDividendPerSecond * Seconds;
                OnPropertyChanged(propertyName: nameof(Seconds));
            }
        }

        public bool TimerEnabled {
            get {
                return _timer.Enabled;
            }
            set {
                _timer.Enabled = value;
            }
        }

        /// <summary>
        /// Each access builds the per-user local application data path and creates the folder if it
        /// is missing, so callers can write into it right away.
        /// </summary>
        internal static string AppDataFolder {
            get {
                string LocalApplicationData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StockTracker");
                if (!Directory.Exists(LocalApplicationData))
                    Directory.CreateDirectory(LocalApplicationData); // Create settings directory (not done by default)
                return LocalApplicationData;
            }
        }
        private static string SettingsFilePath => System.IO.Path.Combine(AppDataFolder, "settings.json");
        /// <summary>
        /// Throws ArgumentException for a null or empty array, because index 0 is used later as the
        /// default provider.
        /// </summary>
        private static IQuoteProvider[] RequireQuoteProviders(IQuoteProvider[] quoteProviders, string name) {
            if (quoteProviders == null || quoteProviders.Length == 0) {
                throw new ArgumentException("At least one quote provider is required.", name);
            }

            return quoteProviders;
        }
        /// <summary>
        /// The path lives in AppSettings so the last file can be reopened on restart. The setter
        /// writes settings and raises a change only when the value actually differs.
        /// </summary>
        public string PositionsFilePath {
            get {
                return AppSettings.LastOpenedPositionsFile;
            }
            private set  {
                if (value != PositionsFilePath) {
                    // Save updated position file name to settings so it can be reloaded when application is restarted
                    AppSettings.LastOpenedPositionsFile = value;
                    AppSettings.WriteSettings();
                    OnPropertyChanged(propertyName: nameof(PositionsFilePath));
                }
            }
        }
        /// <summary>
        /// Returns early when nothing changes, which avoids a settings write; otherwise it also
        /// re-announces IsStatusAreaCollapsed, the inverted flag.
        /// </summary>
        public bool ShowStatusArea {
            get {
                return AppSettings.ShowStatusArea;
            }
            set {
                if (AppSettings.ShowStatusArea == value) {
                    return;
                }

                AppSettings.ShowStatusArea = value;
                AppSettings.WriteSettings();
                OnPropertyChanged(nameof(ShowStatusArea));
                OnPropertyChanged(nameof(IsStatusAreaCollapsed));
            }
        }
        public bool IsStatusAreaCollapsed => !ShowStatusArea;

        public bool HasPositions => Positions.Count > 0;
        /// <summary>
        /// All the sharing properties return false, empty or an empty list when the service is
        /// null, so bindings never see null.
        /// </summary>
        public bool IsPortfolioSharingEnabled => _portfolioSharingService?.IsRunning ?? false;
        public string PortfolioShareUrl => _portfolioSharingService?.ShareUrl ?? string.Empty;
        public IReadOnlyList<string> PortfolioShareUrls => _portfolioSharingService?.ShareUrls ?? Array.Empty<string>();
        public string PortfolioShareToken => _portfolioSharingService?.Token ?? string.Empty;
        public string PortfolioPairingPayload => _portfolioSharingService?.PairingPayload ?? string.Empty;

        public string Message {
            set {
                _message = value;
                OnPropertyChanged(propertyName: nameof(Message));
            }
            get {
                return _message;
            }
        }

        public decimal AccumulatedDividends {
            set {
                _accumulatedDividends = value;
                OnPropertyChanged(propertyName: nameof(AccumulatedDividends));
            }
            get {
                return _accumulatedDividends;
            }
        }

        public decimal TotalCurrentValue {
            set {
                _totalCurrentValue = value;
                OnPropertyChanged(propertyName: nameof(TotalCurrentValue));
            }
            get {
                return _totalCurrentValue;
            }
        }

        public decimal Change {
            set {
                _change = value;
                OnPropertyChanged(propertyName: nameof(Change));
            }
            get {
                return _change;
            }
        }

        public decimal TotalCapitalGain {
            set {
                _totalCapitalGain = value;
                OnPropertyChanged(propertyName: nameof(TotalCapitalGain));
            }
            get {
                return _totalCapitalGain;
            }
        }

        public decimal PortfolioDividendYield {
            set {
                _portfolioDividendYield = value;
                OnPropertyChanged(propertyName: nameof(PortfolioDividendYield));
            }
            get {
                return _portfolioDividendYield;
            }
        }

        public decimal PortfolioYieldOnCost {
            set {
                _portfolioYieldOnCost = value;
                OnPropertyChanged(propertyName: nameof(PortfolioYieldOnCost));
            }
            get {
                return _portfolioYieldOnCost;
            }
        }

        public decimal TotalDividendPerSecond {
            set {
                _totalDividendPerSecond = value;
                OnPropertyChanged(propertyName: nameof(TotalDividendPerSecond));
            }
            get {
                return _totalDividendPerSecond;
            }
        }
        public decimal TotalDividendPerDay {
            set {
                _totalDividendPerDay = value;
                OnPropertyChanged(propertyName: nameof(TotalDividendPerDay));
            }
            get {
                return _totalDividendPerDay;
            }
        }
        public decimal TotalDividendPerMonth {
            set {
                _totalDividendPerMonth = value;
                OnPropertyChanged(propertyName: nameof(TotalDividendPerMonth));
            }
            get {
                return _totalDividendPerMonth;
            }
        }
        public decimal TotalDividendPerYear {
            set {
                _totalDividendPerYear = value;
                OnPropertyChanged(propertyName: nameof(TotalDividendPerYear));
            }
            get {
                return _totalDividendPerYear;
            }
        }
        /// <summary>
        /// CanUpdatePrices gates fetching, manual adds and every position edit. Each change
        /// re-announces all three derived flags.
        /// </summary>
        public bool CanUpdatePrices {
            private set {
                _canUpdatePrices = value;
                OnPropertyChanged(nameof(CanUpdatePrices));
                OnPropertyChanged(nameof(CanFetchMarketData));
                OnPropertyChanged(nameof(CanAddManualPosition));
                OnPropertyChanged(nameof(CanModifyPositions));
            }
            get {
                return _canUpdatePrices;
            }
        }
        /// <summary>
        /// Position edits are allowed exactly when prices may be updated, so a running refresh or
        /// load blocks them.
        /// </summary>
        public bool CanModifyPositions => CanUpdatePrices;
        /// <summary>
        /// All four must hold: no refresh or load running, at least one position, a known license
        /// state, and the policy allowing a fetch for the current count.
        /// </summary>
        public bool CanFetchMarketData => CanUpdatePrices && HasPositions && IsLicenseStateKnown && LicenseLimitPolicy.CanFetchMarketData(LicenseStatus, Positions.Count);
        /// <summary>
        /// Asks the policy whether one more position fits on top of the current count; the list
        /// need not be non-empty.
        /// </summary>
        public bool CanAddManualPosition => CanUpdatePrices && IsLicenseStateKnown && LicenseLimitPolicy.CanAddPositions(LicenseStatus, Positions.Count, 1);
        public LicenseStatus LicenseStatus {
            // Never returns null; a missing status is treated as a free status with no failure
            // reason.
            get => _licenseStatus ?? LicenseStatus.Free(null);
            // Assigning a status re-announces every license-derived property, because none of them
            // store their own value.
            private set {
                _licenseStatus = value ?? LicenseStatus.Free(null);
                OnPropertyChanged(nameof(LicenseStatus));
                OnPropertyChanged(nameof(IsLicensed));
                OnPropertyChanged(nameof(IsFreeMode));
                OnPropertyChanged(nameof(IsFreeModeBadgeVisible));
                OnPropertyChanged(nameof(IsLicenseDisabled));
                OnPropertyChanged(nameof(LicenseStatusText));
                OnPropertyChanged(nameof(FreeModeBadgeTooltip));
                OnPropertyChanged(nameof(CanFetchMarketData));
                OnPropertyChanged(nameof(CanAddManualPosition));
                OnPropertyChanged(nameof(IsFreeModeOverPositionLimit));
            }
        }
        public bool IsLicenseStateKnown {
            get => _isLicenseStateKnown;
            private set {
                _isLicenseStateKnown = value;
                OnPropertyChanged(nameof(IsLicenseStateKnown));
                OnPropertyChanged(nameof(IsFreeModeBadgeVisible));
                OnPropertyChanged(nameof(IsLicenseDisabled));
                OnPropertyChanged(nameof(LicenseStatusText));
                OnPropertyChanged(nameof(FreeModeBadgeTooltip));
                OnPropertyChanged(nameof(CanFetchMarketData));
                OnPropertyChanged(nameof(CanAddManualPosition));
                OnPropertyChanged(nameof(IsFreeModeOverPositionLimit));
            }
        }
        public bool IsLicensed => LicenseStatus.IsLicensed;
        public bool IsFreeMode => !IsLicensed;
        public bool IsFreeModeBadgeVisible => IsLicenseStateKnown && IsFreeMode;
        /// <summary>
        /// Counts strictly above five. For example, six positions in free mode gives true, while
        /// exactly five gives false.
        /// </summary>
        public bool IsFreeModeOverPositionLimit => IsLicenseStateKnown && IsFreeMode && Positions.Count > 5;
        public bool IsLicenseDisabled {
            // True only when the free-mode failure reason matches the disabled-license text,
            // compared case-insensitively.
            get => IsLicenseStateKnown && IsFreeMode && string.Equals(LicenseStatus.FailureReason, "License is disabled.", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Checked in order: unknown state first, then licensed (with the buyer email when one is
        /// present), and otherwise free mode.
        /// </summary>
        public string LicenseStatusText {
            get {
                if (!IsLicenseStateKnown) {
                    return "Checking license...";
                }

                if (IsLicensed) {
                    return string.IsNullOrWhiteSpace(LicenseStatus.BuyerEmail)
                        ? "Licensed"
                        : $"Licensed to {LicenseStatus.BuyerEmail}";
                }

                return "Free mode";
            }
        }
        public string FreeModeBadgeTooltip {
            get {
                // Picks the stronger wording once the portfolio is over the free limit, because
                // fetching is then blocked.
                return IsFreeModeOverPositionLimit
                    ? "Free mode allows up to 5 positions. Market data fetching is disabled for this portfolio."
                    : "Free mode allows up to 5 positions. Activate a license for unlimited positions.";
            }
        }
        public bool IsMarketDataRefreshInProgress {
            get => _isMarketDataRefreshInProgress;
            // Both progress setters re-announce the combined progress flag and the two status
            // texts that change with it.
            private set {
                _isMarketDataRefreshInProgress = value;
                OnPropertyChanged(nameof(IsMarketDataRefreshInProgress));
                OnPropertyChanged(nameof(IsStatusProgressInProgress));
                OnPropertyChanged(nameof(StatusHeaderText));
                OnPropertyChanged(nameof(StatusSummaryText));
            }
        }
        public bool IsDividendPayDateLookupInProgress {
            get => _isDividendPayDateLookupInProgress;
            private set {
                _isDividendPayDateLookupInProgress = value;
                OnPropertyChanged(nameof(IsDividendPayDateLookupInProgress));
                OnPropertyChanged(nameof(IsStatusProgressInProgress));
                OnPropertyChanged(nameof(StatusHeaderText));
                OnPropertyChanged(nameof(StatusSummaryText));
            }
        }
        public string DividendPayDateLookupStatusText {
            get => _dividendPayDateLookupStatusText;
            private set {
                _dividendPayDateLookupStatusText = value;
                OnPropertyChanged(nameof(DividendPayDateLookupStatusText));
                OnPropertyChanged(nameof(StatusHeaderText));
                OnPropertyChanged(nameof(StatusSummaryText));
            }
        }
        public bool IsStatusProgressInProgress => IsMarketDataRefreshInProgress || IsDividendPayDateLookupInProgress;
        /// <summary>
        /// A dividend pay-date lookup takes precedence over a market-data refresh when both run. A
        /// blank lookup text falls back to a generic phrase.
        /// </summary>
        public string StatusHeaderText {
            get {
                if (IsDividendPayDateLookupInProgress) {
                    return string.IsNullOrWhiteSpace(DividendPayDateLookupStatusText)
                        ? "Status - Finding dividend pay date..."
                        : $"Status - {DividendPayDateLookupStatusText}";
                }

                if (IsMarketDataRefreshInProgress) {
                    return "Status - Fetching market data...";
                }

                return "Status";
            }
        }
        /// <summary>
        /// When no work is in progress, it shows the most recent logged message, or "No messages"
        /// once the log is cleared.
        /// </summary>
        public string StatusSummaryText {
            get {
                if (IsDividendPayDateLookupInProgress) {
                    return string.IsNullOrWhiteSpace(DividendPayDateLookupStatusText)
                        ? "Finding dividend pay date..."
                        : DividendPayDateLookupStatusText;
                }

                if (IsMarketDataRefreshInProgress) {
                    return "Fetching market data...";
                }

                return string.IsNullOrWhiteSpace(_lastStatusMessage)
                    ? "No messages"
                    : _lastStatusMessage;
            }
        }
        public string LastMarketDataUpdatedText {
            get => _lastMarketDataUpdatedText;
            private set {
                _lastMarketDataUpdatedText = value;
                OnPropertyChanged(nameof(LastMarketDataUpdatedText));
            }
        }
        public bool IsLastMarketDataUpdateHighlighted {
            get => _isLastMarketDataUpdateHighlighted;
            private set {
                _isLastMarketDataUpdateHighlighted = value;
                OnPropertyChanged(nameof(IsLastMarketDataUpdateHighlighted));
            }
        }
        public bool HasCryptoPositions {
            get => _hasCryptoPositions;
            private set {
                _hasCryptoPositions = value;
                OnPropertyChanged(nameof(HasCryptoPositions));
            }
        }
        /// <summary>
        /// Matches the saved name against each provider's runtime type name. It writes the backing
        /// field directly, so startup neither rewrites settings nor raises a change. An unknown
        /// name falls back to index 0.
        /// </summary>
        private void InitCryptoQuoteProvider() {
            var providerClass = AppSettings.CryptoQuoteProviderName;
            bool found = false;
            foreach (var provider in CryptoQuoteProviders) {
                if (provider.GetType().Name == providerClass) {
                    _cryptoQuoteProvider = provider;
                    found = true;
                    break;
                }
            }
            if (!found) {
                _cryptoQuoteProvider = CryptoQuoteProviders[DefaultCryptoQuoteProviderIndex];
            }
        }
        /// <summary>
        /// Same matching as for the crypto provider, applied to the stock provider array.
        /// </summary>
        private void InitStockQuoteProvider() {
            var providerClass = AppSettings.StockQuoteProviderName;
            bool found = false;
            foreach (var provider in StockQuoteProviders) {
                if (provider.GetType().Name == providerClass) {
                    _stockQuoteProvider = provider;
                    found = true;
                    break;
                }
            }
            if (!found) {
                _stockQuoteProvider = StockQuoteProviders[DefaultStockQuoteProviderIndex];
            }
        }
        /// <summary>
        /// Returns false only when reading throws. A null result means no file exists, so defaults
        /// are created and written to disk. Assigning AppSettings also recomputes Seconds from the
        /// loaded StartTime.
        /// </summary>
        private bool InitSettings() {
            StockTrackerSettings? settings;
            try {
                // Try to load them first, so defaults can be used if they don't exist
                settings = StockTrackerSettings.ReadSettings(SettingsFilePath);
                if (settings != null) {
                    AppSettings = settings;
                }
            } catch (Exception ex) {
                Trace.WriteLine($"{ex}");
                return false;
            }
            if (settings == null) {
                Trace.WriteLine("No settings file - creating one using defaults.  ");

                AppSettings = new StockTrackerSettings();
                AppSettings.WriteSettings(SettingsFilePath);
            }

            return true;
        }
         private void InitPositions() {
            LoadPositions();
        }
        /// <summary>
        /// The status and the known flag are both set before CanFetchMarketData is checked, since
        /// that flag needs both. A validation exception leaves free mode with known state, so
        /// startup still continues.
        /// </summary>
        private async Task InitializeLicenseAndStartupFetchAsync() {
            try {
                LicenseStatus licenseStatus = await LicenseActivationService.ValidateStartupAsync();
                LicenseStatus = licenseStatus;
                IsLicenseStateKnown = true;
                if (!IsLicensed && !string.IsNullOrWhiteSpace(licenseStatus.FailureReason)) {
                    LogMessage(licenseStatus.FailureReason);
                }
            } catch (Exception ex) {
                LicenseStatus = LicenseStatus.Free("License validation failed.");
                IsLicenseStateKnown = true;
                LogMessage("License validation failed.");
                LogMessage(ex.Message);
                Trace.WriteLine(ex);
            }

            // Fetches automatically when allowed. Otherwise, an over-limit free portfolio logs the
            // reason and marks the limit dialog to be shown later.
            if (CanFetchMarketData) {
                await UpdatePositionPrices();
            } else if (HasPositions && IsFreeModeOverPositionLimit) {
                LogMessage("Free mode supports up to 5 positions. Market data fetching is disabled for this portfolio.");
                _shouldShowStartupFreeModeLimitDialog = true;
            }
        }

        /// <summary>
        /// The flag is cleared before the window opens, so the dialog appears at most once per
        /// startup.
        /// </summary>
        public void ShowStartupFreeModeLimitDialogIfNeeded() {
            if (!_shouldShowStartupFreeModeLimitDialog) {
                return;
            }

            _shouldShowStartupFreeModeLimitDialog = false;
            FreeModeLimitWindow.ShowFor(this);
        }

        /// <summary>
        /// Initialises the version manager, then copies the desktop version and URL. Version.Parse
        /// throws on a bad desktop version, which faults the task and reaches the logging
        /// continuation. The Android fields change only when present and valid.
        /// </summary>
        private async Task CheckForUpdate() {
            await _versionManager.Init();
            AvailableVersion = Version.Parse(_versionManager.AvailableVersionInfo.Version);
            AvailableVersionDownloadUrl = _versionManager.AvailableVersionInfo.DownloadUrl;
            AvailableAndroidVersionInfo? androidVersionInfo = _versionManager.AvailableVersionInfo.Android;
            if (androidVersionInfo != null) {
                if (Version.TryParse(androidVersionInfo.Version, out Version? androidAvailableVersion)) {
                    AvailableAndroidVersion = androidAvailableVersion;
                }

                if (!string.IsNullOrWhiteSpace(androidVersionInfo.DownloadUrl)) {
                    AvailableAndroidVersionDownloadUrl = androidVersionInfo.DownloadUrl;
                }
            }
            // The messages use IsAvailableVersionNewer, not IsUpdateAvailable, so they are logged
            // even for a version the user skipped.
            if (IsAvailableVersionNewer) {
                // Update UI thread - required for TextBox which has AcceptsReturn="True"
                Utils.DoOnUIThread(() => {
                    LogMessage("A newer version of StockTracker is available.");
                    LogMessage($"You are running version '{RunningVersion}'.");
                    LogMessage($"Download version '{AvailableVersion}': {AvailableVersionDownloadUrl}");
                });
            }
        }
        /// <summary>
        /// Does nothing unless an unskipped update exists. It records the available version, after
        /// which IsUpdateAvailableForVersions rejects that version and anything older.
        /// </summary>
        public void SkipAvailableVersion() {
            if (!IsUpdateAvailable) {
                return;
            }

            AppSettings.SkippedAvailableVersion = AvailableVersion.ToString();
            AppSettings.WriteSettings();
            OnPropertyChanged(nameof(IsUpdateAvailable));
            LogMessage($"Skipped StockTracker update version '{AvailableVersion}'.");
        }
        /// <summary>
        /// Picks up a skip value written to the settings file since this model read its copy. Only
        /// SkippedAvailableVersion is merged, a missing file counts as no skip, and read errors are
        /// only traced.
        /// </summary>
        public void RefreshSkippedAvailableVersionFromSettings() {
            try {
                string skippedAvailableVersionFromDisk = StockTrackerSettings.ReadSettings(SettingsFilePath)?.SkippedAvailableVersion ?? string.Empty;
                if (!string.Equals(AppSettings.SkippedAvailableVersion, skippedAvailableVersionFromDisk, StringComparison.Ordinal)) {
                    AppSettings.SkippedAvailableVersion = skippedAvailableVersionFromDisk;
                    OnPropertyChanged(nameof(IsUpdateAvailable));
                }
            } catch (Exception ex) {
                Trace.WriteLine($"Failed refreshing skipped update version from settings: {ex}");
            }
        }

        /// <summary>
        /// For example, available 2.1 and running 2.0 with skip "2.1" gives false, while skip "2.0"
        /// gives true. A skip string that cannot be parsed is ignored, so the update is reported.
        /// </summary>
        internal static bool IsUpdateAvailableForVersions(Version? availableVersion, Version? runningVersion, string? skippedAvailableVersion) {
            if (availableVersion == null || runningVersion == null || availableVersion <= runningVersion) {
                return false;
            }

            if (Version.TryParse(skippedAvailableVersion, out Version? skippedVersion) && availableVersion <= skippedVersion) {
                return false;
            }

            return true;
        }
        public void PostEventMetric(string name) {
            MetricsWebApiClient.PostEvent(name);
        }
        /// <summary>
        /// A blank symbol is shown as "selected position". Setting the text before the flag means
        /// the status texts read it only once it is ready.
        /// </summary>
        public void BeginDividendPayDateLookup(string symbol) {
            string displaySymbol = string.IsNullOrWhiteSpace(symbol) ? "selected position" : symbol;
            DividendPayDateLookupStatusText = $"Finding dividend pay date for {displaySymbol}...";
            IsDividendPayDateLookupInProgress = true;
        }
        public void EndDividendPayDateLookup() {
            IsDividendPayDateLookupInProgress = false;
            DividendPayDateLookupStatusText = string.Empty;
        }
        /// <summary>
        /// Clears the positions and resets totals and the crypto flag. It also empties the
        /// remembered file path, so the old file is no longer reopened on restart.
        /// </summary>
        public void NewPositionSet() {
            if (!TryBeginPositionModification()) {
                return;
            }

            Positions.Clear();
            RefreshTotals();
            HasCryptoPositions = false;
            PositionsFilePath = "";
            NotifyLicenseLimitPropertiesChanged();
        }
        /// <summary>
        /// Failures are logged rather than thrown, and PositionsSaved keeps its previous value when
        /// saving fails.
        /// </summary>
        public void SavePositions() {
            try {
                PortfolioFileService.Save(PositionsFilePath, RunningVersion, Positions);
                PositionsSaved = true;
                LogMessage($"{Positions.Count} positions saved to {FormatPositionsFilePathForStatus()}.");
            }
            catch (Exception ex) {
                LogMessage($"Failed saving positions to {FormatPositionsFilePathForStatus()}.");
                LogMessage(ex.Message);
            }
        }
        /// <summary>
        /// The new path is stored in settings before saving, so it is remembered even if the save
        /// then fails.
        /// </summary>
        public void SavePositionsAs(string filename) {
            PositionsFilePath = filename;
            SavePositions();
        }
        /// <summary>
        /// Unlike SavePositions, this rethrows after logging, so the caller can react to a failed
        /// export.
        /// </summary>
        public void ExportPositionsCsv(string filename) {
            try {
                PortfolioCsvExporter.Export(filename, Positions);
                LogMessage($"{Positions.Count} positions exported to {filename}.");
            }
            catch (Exception ex) {
                LogMessage($"Failed exporting positions to {filename}.");
                LogMessage(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Checks the gate before changing the path, so a blocked load leaves the remembered file
        /// unchanged.
        /// </summary>
        public bool LoadPositions(string filename) {
            if (!CanModifyPositions) {
                LogPositionModificationBlocked();
                return false;
            }

            PositionsFilePath = filename;
            return LoadPositions();
        }

        /// <summary>
        /// Loads from PositionsFilePath while CanUpdatePrices is false. It returns true only when
        /// the file existed and parsed. A missing or unreadable file keeps the current positions
        /// and is only logged.
        /// </summary>
        public bool LoadPositions() {
            if (!TryBeginPositionModification()) {
                return false;
            }

            Trace.WriteLine($"LoadPositions() '{PositionsFilePath}'");
            CanUpdatePrices = false;
            bool loaded = false;
            if (File.Exists(PositionsFilePath)) {
                try {
                    PortfolioFileLoadResult loadResult = PortfolioFileService.Load(PositionsFilePath, RunningVersion);
                    if (loadResult.MigratedLegacySchema) {
                        LogMessage($"Loading positions from legacy schema at {FormatPositionsFilePathForStatus()}.");
                        LogMessage($"Updating saved positions to current schema at {FormatPositionsFilePathForStatus()}.");
                    }

                    // The collection is cleared only after Load has returned, so a parse failure
                    // never empties the current portfolio.
                    Positions.Clear();
                    foreach (Position position in loadResult.Positions) {
                        Positions.Add(position);
                    }
                    RefreshTotals();
                    UpdateHasCrypto();
                    PositionsSaved = true;
                    LogMessage($"{Positions.Count} positions loaded from {FormatPositionsFilePathForStatus()}.");
                    loaded = true;
                }
                catch (Exception ex) {
                    LogMessage($"Failed loading positions from {FormatPositionsFilePathForStatus()}.");
                    LogMessage(ex.Message);
                }
            }
            else {
                LogMessage($"No saved positions found at {FormatPositionsFilePathForStatus()}.");
            }

            // Reached on every path, because exceptions are caught inside, so edits are always
            // re-enabled after a load attempt.
            CanUpdatePrices = true;
            NotifyLicenseLimitPropertiesChanged();

            return loaded;
        }

        /// <summary>
        /// Supplies a readable placeholder when no file is selected, so status messages never end
        /// with an empty path.
        /// </summary>
        private string FormatPositionsFilePathForStatus() {
            return string.IsNullOrWhiteSpace(PositionsFilePath)
                ? "(no positions file selected)"
                : PositionsFilePath;
        }

        public void TogglePortfolioSharing() {
            if (IsPortfolioSharingEnabled) {
                StopPortfolioSharing();
            }
            else {
                StartPortfolioSharing();
            }
        }

        /// <summary>
        /// Logs every share URL, the bearer token and the pairing payload on success. The finally
        /// block re-announces the sharing properties even when starting fails.
        /// </summary>
        public void StartPortfolioSharing() {
            if (IsPortfolioSharingEnabled) {
                return;
            }

            try {
                _portfolioSharingService?.Start();
                LogMessage("Portfolio sharing started.");
                foreach (string shareUrl in PortfolioShareUrls) {
                    LogMessage($"Share URL: {shareUrl}");
                }
                LogMessage($"Bearer token: {PortfolioShareToken}");
                LogMessage($"Pairing payload: {PortfolioPairingPayload}");
            }
            catch (Exception ex) {
                LogMessage("Failed starting portfolio sharing.");
                LogMessage(ex.ToString());
                Trace.WriteLine(ex);
            }
            finally {
                NotifyPortfolioSharingChanged();
            }
        }

        /// <summary>
        /// Does nothing when sharing is not running; otherwise it stops the service and
        /// re-announces the sharing properties.
        /// </summary>
        public void StopPortfolioSharing() {
            if (!IsPortfolioSharingEnabled) {
                return;
            }

            _portfolioSharingService?.Stop();
            LogMessage("Portfolio sharing stopped.");
            NotifyPortfolioSharingChanged();
        }

        /// <summary>
        /// Called by the sharing service. It serialises the positions with the running version,
        /// file name and file write time inside Utils.DoOnUIThread. It throws if payload is still
        /// unassigned when that call returns.
        /// </summary>
        private PortfolioSharePayload CreatePortfolioSharePayload() {
            PortfolioSharePayload? payload = null;
            Utils.DoOnUIThread(() => {
                var savedPositions = new SavedPositions(RunningVersion, Positions);
                string portfolioFileName = string.IsNullOrEmpty(PositionsFilePath)
                    ? string.Empty
                    : Path.GetFileName(PositionsFilePath);
                DateTimeOffset? lastSavedUtc = null;
                // LastSavedUtc stays null when no file is selected or the file no longer exists.
                // The file write time is taken as UTC with a zero offset.
                if (!string.IsNullOrEmpty(PositionsFilePath) && File.Exists(PositionsFilePath)) {
                    lastSavedUtc = new DateTimeOffset(File.GetLastWriteTimeUtc(PositionsFilePath), TimeSpan.Zero);
                }

                payload = new PortfolioSharePayload {
                    PortfolioJson = JsonSerializer.Serialize(savedPositions, SavedPositions.JsonOpts),
                    PortfolioVersion = RunningVersion.ToString(),
                    PositionCount = Positions.Count,
                    PortfolioFileName = portfolioFileName,
                    LastSavedUtc = lastSavedUtc
                };
            });

            return payload ?? throw new InvalidOperationException("Portfolio share payload could not be created.");
        }

        private void NotifyPortfolioSharingChanged() {
            OnPropertyChanged(nameof(IsPortfolioSharingEnabled));
            OnPropertyChanged(nameof(PortfolioShareUrl));
            OnPropertyChanged(nameof(PortfolioShareUrls));
            OnPropertyChanged(nameof(PortfolioShareToken));
            OnPropertyChanged(nameof(PortfolioPairingPayload));
        }

        /// <summary>
        /// Stops at the first crypto position, so the cost is linear in the worst case only.
        /// </summary>
        private void UpdateHasCrypto() {
            bool hasCrypto = false;
            foreach (var position in Positions) {
                if (position.QuoteType == QuoteProviderType.Crypto) {
                    hasCrypto = true;
                    break;
                }
            }
            HasCryptoPositions = hasCrypto;
        }

        /// <summary>
        /// Appends a newline-terminated line to Message and remembers the last message for
        /// StatusSummaryText. StatusSummaryText is raised by hand because _lastStatusMessage is a
        /// plain field. A null message is stored as empty.
        /// </summary>
        public void LogMessage(string msg) {
            Trace.WriteLine(msg);
            _lastStatusMessage = msg ?? string.Empty;
            // Use \n (not other platform specific) to support all platforms strings.
            // MessageBox.Show/TextBox should show OK/line break for Windows.
            Message += msg + "\n";
            OnPropertyChanged(nameof(StatusSummaryText));
        }
        /// <summary>
        /// Clears both the accumulated log and the last message, so the summary falls back to "No
        /// messages".
        /// </summary>
        public void ClearMessage() {
            _lastStatusMessage = string.Empty;
            Message = string.Empty;
            OnPropertyChanged(nameof(StatusSummaryText));
        }

        /// <summary>
        /// Adds without any license-limit check here. After the add, totals, the crypto flag and
        /// the limit notifications are refreshed, and the portfolio is marked unsaved.
        /// </summary>
        public void AddPosition(Position pos) {
            if (!TryBeginPositionModification()) {
                return;
            }

            Positions.Add(pos);
            RefreshTotals();
            PositionsSaved = false;
            UpdateHasCrypto();
            NotifyLicenseLimitPropertiesChanged();
        }

        /// <summary>
        /// Replace mode swaps in copies of every imported position. Merge mode updates a match or
        /// adds a new one. For example, merging AAPL (stock) and BTC (crypto) into a portfolio that
        /// holds only AAPL gives Added 1 and Updated 1. A blocked call returns all-zero counts.
        /// </summary>
        public PortfolioImportApplyResult ImportPositions(IEnumerable<Position> importedPositions, PortfolioImportMode mode, string sourceName) {
            var result = new PortfolioImportApplyResult();
            if (!TryBeginPositionModification()) {
                return result;
            }

            // A null sequence is treated as empty, so Replace with null clears the portfolio.
            Position[] incomingPositions = importedPositions?.ToArray() ?? Array.Empty<Position>();

            if (mode == PortfolioImportMode.Replace) {
                Positions.Clear();
                // Imported positions become the new unsaved portfolio. Clear the old
                // saved-file target so Save prompts for a Save As destination
                // instead of overwriting the file that was replaced by the import.
                PositionsFilePath = string.Empty;
                foreach (Position imported in incomingPositions) {
                    // Copies are added instead of the imported objects, so later changes to the
                    // source do not reach this collection.
                    Positions.Add(new Position(imported));
                    result.Replaced++;
                }
            }
            else {
                foreach (Position imported in incomingPositions) {
                    // A match needs the same symbol, compared case-insensitively, and the same
                    // quote type. For example, "aapl" as a stock matches "AAPL" as a stock but not
                    // "AAPL" as crypto.
                    Position? existing = Positions.FirstOrDefault(p =>
                        string.Equals(p.Symbol, imported.Symbol, StringComparison.OrdinalIgnoreCase) &&
                        p.QuoteType == imported.QuoteType);

                    if (existing == null) {
                        Positions.Add(new Position(imported));
                        result.Added++;
                    }
                    else {
                        // UpdatePosition re-checks the gate and refreshes totals for each matched
                        // position, and the totals are refreshed once more after the loop.
                        UpdatePosition(existing, imported);
                        result.Updated++;
                    }
                }
            }

            RefreshTotals();
            UpdateHasCrypto();
            PositionsSaved = false;
            NotifyLicenseLimitPropertiesChanged();

            string displaySource = string.IsNullOrWhiteSpace(sourceName) ? "portfolio export" : sourceName;
            if (mode == PortfolioImportMode.Replace) {
                LogMessage($"Imported {result.Replaced} positions from {displaySource}.");
            }
            else {
                LogMessage($"Imported {result.Added} new and updated {result.Updated} existing positions from {displaySource}.");
            }

            return result;
        }

        /// <summary>
        /// Copies the fields onto the existing object instead of replacing it, so bindings to that
        /// item stay attached. Equal arguments return without marking anything unsaved. A position
        /// missing from the collection throws.
        /// </summary>
        public void UpdatePosition(Position oldPos, Position newPos) {
            if (!TryBeginPositionModification()) {
                return;
            }

            if (Equals(oldPos, newPos)) {
                return;
            }
            if (Positions.Contains(oldPos)) {
                oldPos.Symbol = newPos.Symbol;
                oldPos.PurchasePrice = newPos.PurchasePrice;
                oldPos.CurrentPrice = newPos.CurrentPrice;
                // Carry the close used for change-based fallback estimates.
                oldPos.PreviousClose = newPos.PreviousClose;
                oldPos.Shares = newPos.Shares;
                oldPos.MonthlyDividendPerShare = newPos.MonthlyDividendPerShare;
                oldPos.DividendSchedule = newPos.DividendSchedule;
                oldPos.DividendDate = newPos.DividendDate;
                oldPos.DividendHistoryUrl = newPos.DividendHistoryUrl;
                oldPos.QuoteType = newPos.QuoteType;
                RefreshTotals();
                UpdateHasCrypto();
                PositionsSaved = false;
                NotifyLicenseLimitPropertiesChanged();
            } else {
                throw new System.ComponentModel.InvalidEnumArgumentException("Position not found in collection");
            }
        }
        /// <summary>
        /// Removing a position that is not in the collection changes nothing, but it still
        /// refreshes totals and marks the portfolio unsaved.
        /// </summary>
        public void RemovePosition(Position pos) {
            if (!TryBeginPositionModification()) {
                return;
            }

            Positions.Remove(pos);
            RefreshTotals();
            UpdateHasCrypto();
            PositionsSaved = false;
            NotifyLicenseLimitPropertiesChanged();
        }

        /// <summary>
        /// The single gate for every edit. When edits are blocked, it logs why and returns false so
        /// the caller can stop.
        /// </summary>
        private bool TryBeginPositionModification() {
            if (CanModifyPositions) {
                return true;
            }

            LogPositionModificationBlocked();
            return false;
        }

        /// <summary>
        /// The refresh flag is set before CanUpdatePrices is cleared, so a blocked edit during a
        /// refresh gets the more specific message.
        /// </summary>
        private void LogPositionModificationBlocked() {
            if (IsMarketDataRefreshInProgress) {
                LogMessage("Position changes are disabled while market data is refreshing.");
            }
            else {
                LogMessage("Position changes are temporarily disabled.");
            }
        }
        /// <summary>
        /// Starts the refresh without awaiting it. UpdatePositionPrices catches its own errors, so
        /// the discarded task does not fault.
        /// </summary>
        public void UpdatePrices() {
            if (!CanFetchMarketData) {
                LogMessage("Free mode supports up to 5 positions. Market data fetching is disabled for this portfolio.");
                return;
            }

            _ = UpdatePositionPrices();
        }

        /// <summary>
        /// A null status from activation becomes free mode with the returned message. Exceptions
        /// from the service propagate to the caller unchanged.
        /// </summary>
        public async Task<LicenseActivationResult> ActivateLicenseAsync(string licenseKey) {
            LicenseActivationResult result = await LicenseActivationService.ActivateAsync(licenseKey);
            LicenseStatus = result.Status ?? LicenseStatus.Free(result.Message);
            IsLicenseStateKnown = true;
            if (!string.IsNullOrWhiteSpace(result.Message)) {
                LogMessage(result.Message);
            }

            return result;
        }

        /// <summary>
        /// Exceptions propagate to the caller. A blank failure reason is replaced by a generic
        /// text, so the returned message is never empty.
        /// </summary>
        public async Task<string> RefreshLicenseStatusAsync() {
            LicenseStatus licenseStatus = await LicenseActivationService.ValidateStartupAsync();
            LicenseStatus = licenseStatus;
            IsLicenseStateKnown = true;
            if (IsLicensed) {
                LogMessage("License status refreshed.");
                return "License status refreshed.";
            }

            string message = string.IsNullOrWhiteSpace(licenseStatus.FailureReason)
                ? "License validation failed."
                : licenseStatus.FailureReason!;
            LogMessage(message);
            return message;
        }

        /// <summary>
        /// Re-checks the gate because it is also called from startup. It passes the live
        /// collection, both providers, the credential store and LogMessage as the progress sink to
        /// the refresh service. Totals are then recomputed from Positions.
        /// </summary>
        internal async Task UpdatePositionPrices() {
            if (!CanFetchMarketData) {
                return;
            }

            // Setting the progress flag first and restoring CanUpdatePrices first in the finally
            // block keeps edits blocked for the whole time the refresh is reported as running.
            IsMarketDataRefreshInProgress = true;
            CanUpdatePrices = false;
            try {
                MarketDataRefreshResult refreshResult = await MarketDataRefreshService.RefreshAsync(
                    Positions,
                    StockQuoteProvider,
                    CryptoQuoteProvider,
                    ProviderCredentialStore,
                    LogMessage);
                LogMarketDataRefreshResult(refreshResult);
                RefreshTotals();
                // The "g" format gives the short date and short time in the current culture.
                LastMarketDataUpdatedText = $"Last updated: {DateTime.Now:g}";
                // The pulse is not awaited, so the rest of the refresh finishes while the
                // highlight is showing.
                _ = PulseLastMarketDataUpdatedAsync();
                LogMessage("Updating Positions Complete");
            }
            catch (Exception ex) {
                LogMessage($"Failed updating positions: {ex.Message}");
                Logger.LogError(ex, "Failed updating positions.");
                Trace.WriteLine(ex);
            }
            finally {
                CanUpdatePrices = true;
                IsMarketDataRefreshInProgress = false;
            }
        }

        /// <summary>
        /// Every provider failure is logged and also opens an error window, so several failing
        /// providers produce several windows.
        /// </summary>
        private void LogMarketDataRefreshResult(MarketDataRefreshResult result) {
            foreach (MarketDataProviderFailure providerFailure in result.ProviderFailures) {
                LogMessage(providerFailure.ErrorMessage);
                Logger.LogError(
                    providerFailure.Exception,
                    "Market data provider failed: {FailureTitle}",
                    providerFailure.Title);
                AppMessageWindow.ShowError(providerFailure.Title, providerFailure.Message, providerFailure.ErrorMessage);
                Trace.WriteLine(providerFailure.Exception);
            }

            foreach (string duplicateSymbol in result.DuplicateSymbols) {
                string error = "Error - Symbol '" + duplicateSymbol + "' exists in multiple quote types";
                LogMessage(error);
                AppMessageWindow.ShowError("Quote Update", "A symbol exists in multiple quote types.", error);
            }

            foreach (string missingSymbol in result.MissingSymbols) {
                LogMessage(missingSymbol + " not included in quote response data.");
            }
        }

        /// <summary>
        /// Each call takes a new generation number, and only the latest one clears the highlight.
        /// For example, refreshes at 0s and 2s: the first delay ends at 2.5s and sees generation 2,
        /// not 1, so the highlight stays on until 4.5s.
        /// </summary>
        private async Task PulseLastMarketDataUpdatedAsync() {
            int version = ++_lastMarketDataUpdateHighlightVersion;
            IsLastMarketDataUpdateHighlighted = true;
            await Task.Delay(TimeSpan.FromMilliseconds(2500));
            if (version == _lastMarketDataUpdateHighlightVersion) {
                IsLastMarketDataUpdateHighlighted = false;
            }
        }
        /// <summary>
        /// Only disables the timer; Seconds keeps its value until it is recomputed or incremented
        /// again.
        /// </summary>
        public void Stop() {
            _timer.Enabled = false;
        }
                                                    
        public void CalculateTotalDividends() {
            RefreshTotals();
        }

        /// <summary>
        /// Recomputes total value, capital gain and dividend figures from the
        /// current positions and stores them in the model's existing properties.
        /// </summary>
        private void RefreshTotals() {
            // AccumulatedDividends is not recalculated here; it picks up the new per-second total
            // on the next Seconds assignment, normally the next timer tick.
            PortfolioTotals totals = PortfolioTotals.Calculate(Positions);

            TotalCapitalGain = totals.TotalCapitalGain;
            TotalCurrentValue = totals.TotalCurrentValue;
            Change = totals.Change;
            TotalDividendPerSecond = totals.TotalDividendPerSecond;
            TotalDividendPerDay = totals.TotalDividendPerDay;
            TotalDividendPerMonth = totals.TotalDividendPerMonth;
            TotalDividendPerYear = totals.TotalDividendPerYear;
            PortfolioDividendYield = totals.PortfolioDividendYield;
            PortfolioYieldOnCost = totals.PortfolioYieldOnCost;
        }
        /// <summary>
        /// Works in UTC. For example, a StartTime 90 minutes ago gives 5400 seconds, and assigning
        /// Seconds recomputes the accrued dividends.
        /// </summary>
        private void InitSecondsFromSettings() {
            var timeDiff = DateTime.UtcNow - AppSettings.StartTime;
            // A start time later than now counts as no time elapsed yet.
            Seconds = Convert.ToUInt32(Math.Max(0, timeDiff.TotalSeconds));
        }
        #region IDisposable Support
        /// <summary>
        /// Each unsubscription is wrapped separately, so one failure does not stop the rest. The
        /// timer and sharing service are disposed only when disposing is true. The disposedValue
        /// guard makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposedValue) {
                if (disposing) {
                    try {
                        _timer.Elapsed -= OnTimer;
                    }
                    catch { }
                    try {
                        Positions.CollectionChanged -= Positions_CollectionChanged;
                    }
                    catch { }
                    try {
                        SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                    }
                    catch { }
                    _timer.Dispose();
                    _portfolioSharingService?.Dispose();
                }
                disposedValue = true;
            }
        }
        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler? PropertyChanged;
        #endregion INotifyPropertyChanged
        /// <summary>
        /// Every caller passes nameof explicitly, and CallerMemberName supplies the name only when
        /// the argument is omitted.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        // This code added to correctly implement the disposable pattern.
        public void Dispose() {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Nothing remains for a finalizer to do after Dispose(true), so finalization is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Event Callbacks
        /// <summary>
        /// Posts the increment to the UI dispatcher, so Seconds, AccumulatedDividends and their
        /// change events are updated on the UI thread, one tick at a time.
        /// </summary>
        private void OnTimer(object? source, ElapsedEventArgs e) {
            Application.Current.Dispatcher.BeginInvoke(() => {
                Seconds++;
            });
        }

        /// <summary>
        /// Any add, remove or clear changes the count, and with it HasPositions and every
        /// limit-dependent flag.
        /// </summary>
        private void Positions_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) {
            OnPropertyChanged(nameof(HasPositions));
            NotifyLicenseLimitPropertiesChanged();
        }
        /// <summary>
        /// Re-announces the properties that depend on the position count together with the license
        /// status.
        /// </summary>
        private void NotifyLicenseLimitPropertiesChanged() {
            OnPropertyChanged(nameof(CanFetchMarketData));
            OnPropertyChanged(nameof(CanAddManualPosition));
            OnPropertyChanged(nameof(IsFreeModeOverPositionLimit));
            OnPropertyChanged(nameof(FreeModeBadgeTooltip));
        }
        /// <summary>
        /// Timer ticks do not arrive during sleep, so on resume Seconds is rebuilt from the wall
        /// clock instead of continuing from the stale count.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object? sender, PowerModeChangedEventArgs e) {
            // Redetermine Seconds to track Dividends on wake from sleep
            if (e.Mode == PowerModes.Resume)
                InitSecondsFromSettings();
        }
        #endregion Event Callbacks

        #region Helper Functions
        /// <summary>
        /// A single static logger is shared by all instances. It records refresh failures, provider
        /// failures and failed update checks.
        /// </summary>
        static readonly ILogger Logger = StockTracker.Logging.AppLog.CreateLogger<DataModel>();
        #endregion Helper Functions
    }
}
