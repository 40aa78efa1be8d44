using StockTracker.Core.Crypto;

namespace StockTracker;

/// <summary>
/// What DataModel is built from: its services, quote providers and start-up flags.
/// CreateProduction gives the real classes and a full start.
/// </summary>
internal sealed class DataModelDependencies
{
    public bool SubscribeToSystemEvents { get; init; }
    public Version RunningVersion { get; init; }
    public string MachineId { get; init; }
    public IProviderCredentialStore ProviderCredentialStore { get; init; }
    public ILicenseActivationService LicenseActivationService { get; init; }
    public IMetricsClient MetricsClient { get; init; }
    public IPortfolioFileService PortfolioFileService { get; init; }
    public IMarketDataRefreshService MarketDataRefreshService { get; init; }

    /// <summary>
    /// The first provider of each list is the default.
    /// </summary>
    public IQuoteProvider[] StockQuoteProviders { get; init; }
    public IQuoteProvider[] CryptoQuoteProviders { get; init; }
    public bool InitialCanUpdatePrices { get; init; }
    public LicenseStatus InitialLicenseStatus { get; init; }
    public bool InitialIsLicenseStateKnown { get; init; }

    /// <summary>
    /// When set, used instead of the settings file.
    /// </summary>
    public StockTrackerSettings? AppSettings { get; init; }
    public bool LoadSettingsFromDisk { get; init; }
    public IEnumerable<Position>? InitialPositions { get; init; }
    public bool LoadPositionsAtStartup { get; init; }
    public Func<Func<PortfolioSharePayload>, IPortfolioSharingService> CreatePortfolioSharingService { get; init; }
    public bool RunStartupTasks { get; init; }

    /// <summary>
    /// Loads the settings and the last portfolio, subscribes to system events and runs the
    /// licence check, first price fetch and update check. Yahoo comes first as it needs no key.
    /// </summary>
    public static DataModelDependencies CreateProduction()
    {
        Version runningVersion = Version.Parse(VersionManager.RunningVersion);
        string installationId = GetInstallationId();
        return new DataModelDependencies
        {
            SubscribeToSystemEvents = true,
            RunningVersion = runningVersion,
            MachineId = installationId,
            ProviderCredentialStore = new ProviderCredentialFileStore(DataModel.AppDataFolder),
            LicenseActivationService = new PolarLicenseActivationService(),
            MetricsClient = new MetricsWebApiClient(installationId, runningVersion.ToString()),
            PortfolioFileService = new PortfolioFileService(),
            MarketDataRefreshService = new MarketDataRefreshService(),
            StockQuoteProviders = [new YahooQuotesApiProvider(), new FMPProvider(), new AlpacaMarketsProvider()],
            CryptoQuoteProviders = [new CoinbaseQuoteProvider()],
            InitialCanUpdatePrices = true,
            InitialLicenseStatus = LicenseStatus.Free("License validation pending."),
            InitialIsLicenseStateKnown = false,
            LoadSettingsFromDisk = true,
            LoadPositionsAtStartup = true,
            CreatePortfolioSharingService = payloadFactory => new PortfolioSharingService(payloadFactory),
            RunStartupTasks = true
        };
    }

    /// <summary>
    /// A random id made at the first start and kept in the app data folder, so usage metrics
    /// tell installations apart without naming the machine.
    /// </summary>
    private static string GetInstallationId()
    {
        string path = Path.Combine(DataModel.AppDataFolder, "installation-id.txt");
        string storedId = File.Exists(path) ? File.ReadAllText(path).Trim() : string.Empty;
        if (storedId.Length > 0)
        {
            return storedId;
        }

        string installationId = Guid.NewGuid().ToString();
        File.WriteAllText(path, installationId);
        return installationId;
    }
}
