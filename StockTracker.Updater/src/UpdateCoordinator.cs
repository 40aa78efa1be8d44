/*
 * Runs one update pass in RunAsync: fetch the hosted metadata, parse and check it, look up the
 * installed MSI version, check for a cached installer, ask the user, download and validate if
 * needed, ask StockTracker to close, then start the installer. Each step that fails or is declined
 * logs a line and returns, and some also show an error window, so later steps run only after every
 * earlier check has passed. The services are set once in a constructor and reused by the private
 * helpers. The cached installer and the partial download live at paths built from the available
 * version, which the cache check, the download and the launch all share.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared;

namespace StockTracker.Updater;

/// <summary>
/// Coordinates checking, downloading, validating, and launching a StockTracker update.
/// </summary>
internal sealed class UpdateCoordinator
{
    /// <summary>
    /// The maximum amount of time to wait for StockTracker to close before asking the user what to do.
    /// </summary>
    private static readonly TimeSpan StockTrackerCloseWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Set once in the constructor and never replaced; the constructors do not check them for null.
    /// </summary>
    private readonly UpdateMetadataClient metadataClient;
    private readonly MsiProductLookup productLookup;
    private readonly InstallerValidator validator;
    private readonly InstallerDownloader downloader;
    private readonly SkippedVersionStore skippedVersionStore;
    private readonly StockTrackerCloseRequester closeRequester;
    private readonly InstallerLauncher installerLauncher;
    private readonly StockTrackerReleaseEnvironment releaseEnvironment;

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateCoordinator"/> class.
    /// </summary>
    public UpdateCoordinator(StockTrackerReleaseEnvironment? releaseEnvironment = null)
        : this(
            releaseEnvironment ?? StockTrackerReleaseEnvironment.Production,
            new UpdateMetadataClient(releaseEnvironment ?? StockTrackerReleaseEnvironment.Production),
            new MsiProductLookup(),
            new InstallerValidator(releaseEnvironment ?? StockTrackerReleaseEnvironment.Production),
            new InstallerDownloader(),
            new SkippedVersionStore(),
            new StockTrackerCloseRequester(),
            new InstallerLauncher())
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="UpdateCoordinator"/> class with explicit services.
    /// </summary>
    /// <param name="metadataClient">The update metadata client.</param>
    /// <param name="productLookup">The installed MSI product lookup service.</param>
    /// <param name="validator">The installer validation service.</param>
    /// <param name="downloader">The installer download service.</param>
    /// <param name="skippedVersionStore">The skipped-version setting store.</param>
    /// <param name="closeRequester">The StockTracker close request service.</param>
    /// <param name="installerLauncher">The installer launch service.</param>
    internal UpdateCoordinator(
        StockTrackerReleaseEnvironment releaseEnvironment,
        UpdateMetadataClient metadataClient,
        MsiProductLookup productLookup,
        InstallerValidator validator,
        InstallerDownloader downloader,
        SkippedVersionStore skippedVersionStore,
        StockTrackerCloseRequester closeRequester,
        InstallerLauncher installerLauncher)
    {
        // This overload stores the environment as given; it does not check that the metadata
        // client and validator were built for the same environment.
        this.releaseEnvironment = releaseEnvironment;
        this.metadataClient = metadataClient;
        this.productLookup = productLookup;
        this.validator = validator;
        this.downloader = downloader;
        this.skippedVersionStore = skippedVersionStore;
        this.closeRequester = closeRequester;
        this.installerLauncher = installerLauncher;
    }

    /// <summary>
    /// Performs the complete update check and user-confirmed upgrade flow.
    /// </summary>
    public async Task RunAsync()
    {
        // Runs before any window is shown, so the View changes link in the update prompt uses the
        // same environment as the metadata fetch.
        VersionChangesViewer.SetReleaseEnvironment(this.releaseEnvironment);
        using var cancellation = new CancellationTokenSource();
        UpdaterLog.Write($"Fetching {this.releaseEnvironment.DisplayName} update metadata from '{this.releaseEnvironment.MetadataUrl}'.");

        // FetchAsync throws on HTTP failure, timeout or unreadable JSON, and nothing here catches
        // it, so such errors reach the caller of RunAsync.
        AvailableVersionInfo metadata = await this.metadataClient.FetchAsync(cancellation.Token);
        UpdaterLog.Write($"Metadata fetched. Version='{metadata.Version}', DownloadUrl='{metadata.DownloadUrl}', Sha256='{metadata.Sha256}', FileSizeBytes='{metadata.FileSizeBytes}'.");

        // Version.TryParse accepts two to four numeric parts, so "2.4.1" parses while "2.4.1-beta"
        // or "2" does not.
        if (!Version.TryParse(metadata.Version, out Version? availableVersion) || availableVersion == null)
        {
            UpdaterLog.Write("Available version could not be parsed.");
            ShowError("The available StockTracker version could not be read.");
            return;
        }

        // The URL is checked before metadata completeness and before any prompt, so a rejected URL
        // never reaches the downloader.
        InstallerValidationResult urlValidation = this.validator.ValidateDownloadUrl(metadata.DownloadUrl);
        if (!urlValidation.IsValid)
        {
            UpdaterLog.Write("Download URL validation failed: " + urlValidation.Message);
            ShowError(urlValidation.Message);
            return;
        }

        // The hash and size are required before the user is prompted, so no update lacking
        // validation data is ever offered.
        InstallerValidationResult metadataValidation = ValidateMetadataCanInstall(metadata);
        if (!metadataValidation.IsValid)
        {
            UpdaterLog.Write("Metadata validation failed: " + metadataValidation.Message);
            ShowError(metadataValidation.Message);
            return;
        }

        // A null result sends the flow to the no-installed-version branch, which offers the hosted
        // version without any version comparison.
        Version? installedVersion = this.productLookup.GetHighestInstalledVersion();
        // Checked before prompting because the prompt windows change their text and button for a
        // cached installer; DownloadAndValidateAsync validates the file again later.
        bool installerAlreadyDownloaded = IsCachedInstallerValid(metadata, availableVersion);
        bool shouldSkipInstallPrompt = false;
        UpdaterLog.Write(installerAlreadyDownloaded
            ? $"A valid cached installer already exists for version {availableVersion}."
            : $"No valid cached installer exists for version {availableVersion}.");
        UpdaterLog.Write(installedVersion == null
            ? "No installed MSI version found."
            : $"Installed MSI version found: {installedVersion}.");

        if (installedVersion == null)
        {
            var noInstalledWindow = new NoInstalledVersionWindow(availableVersion, installerAlreadyDownloaded);
            bool? accepted = noInstalledWindow.ShowDialog();
            // The dialog must return true and set one of the two action flags; closing the window
            // or choosing neither ends the run.
            if (accepted != true || (!noInstalledWindow.ShouldDownload && !noInstalledWindow.ShouldInstallCachedInstaller))
            {
                UpdaterLog.Write("User cancelled current-version download after no installed MSI version was found.");
                return;
            }

            // When the user already chose to install the cached file, the install prompt after
            // download is skipped.
            shouldSkipInstallPrompt = noInstalledWindow.ShouldInstallCachedInstaller;
            UpdaterLog.Write(installerAlreadyDownloaded
                ? "User chose to install cached current hosted version."
                : "User chose to download current hosted version.");
        }
        else
        {
            // Equal versions also count as up to date. Version compares part by part, and a
            // missing part counts as lower, so available 2.1 against installed 2.1.0 is treated as
            // not newer.
            if (availableVersion <= installedVersion)
            {
                UpdaterLog.Write("No newer version is available.");
                UpdaterMessageWindow.ShowInformation("StockTracker is up to date.", $"Installed version: {installedVersion}\nAvailable version: {availableVersion}");
                return;
            }

            var updateAvailableWindow = new UpdateAvailableWindow(installedVersion, availableVersion, installerAlreadyDownloaded);
            bool? accepted = updateAvailableWindow.ShowDialog();
            if (accepted != true)
            {
                UpdaterLog.Write("User closed update-available prompt.");
                return;
            }

            // The skipped version is only recorded here; RunAsync itself does not read the store
            // before prompting.
            if (updateAvailableWindow.Choice == UpdateAvailableChoice.SkipThisVersion)
            {
                UpdaterLog.Write($"User skipped version {availableVersion}.");
                this.skippedVersionStore.SkipVersion(availableVersion);
                return;
            }

            // Any choice other than the two actions, such as Cancel, ends the run without
            // downloading.
            if (updateAvailableWindow.Choice != UpdateAvailableChoice.Download
                && updateAvailableWindow.Choice != UpdateAvailableChoice.InstallCachedInstaller)
            {
                UpdaterLog.Write($"User did not choose download. Choice={updateAvailableWindow.Choice}.");
                return;
            }

            // Only an explicit install of the cached file skips the later install prompt; a fresh
            // download is always confirmed again.
            shouldSkipInstallPrompt = updateAvailableWindow.Choice == UpdateAvailableChoice.InstallCachedInstaller;
            UpdaterLog.Write(installerAlreadyDownloaded
                ? $"User chose to install cached version {availableVersion}."
                : $"User chose to download version {availableVersion}.");
        }

        // Null covers user cancellation, which shows no error, as well as download or validation
        // failure, where DownloadAndValidateAsync has already shown the error.
        string? installerPath = await this.DownloadAndValidateAsync(metadata, availableVersion);
        if (installerPath == null)
        {
            UpdaterLog.Write("Download/validation did not produce an installer path.");
            return;
        }

        UpdaterLog.Write($"Installer downloaded and validated at '{installerPath}'.");
        if (!shouldSkipInstallPrompt)
        {
            var installPrompt = new InstallPromptWindow(availableVersion);
            bool? accepted = installPrompt.ShowDialog();
            if (accepted != true || !installPrompt.ShouldInstall)
            {
                UpdaterLog.Write("User declined install after download.");
                return;
            }
        }

        UpdaterLog.Write("User chose to install. Requesting StockTracker close.");
        // Installation starts only after StockTracker has closed; if the user gives up waiting,
        // the validated installer stays cached for a later run.
        if (!await this.WaitForStockTrackerCloseAsync())
        {
            UpdaterLog.Write("User cancelled update while waiting for StockTracker to close.");
            return;
        }

        // Launch returns the MSI log path, which is written to both the updater log and the trace
        // output.
        string installLogPath = this.installerLauncher.Launch(installerPath, availableVersion);
        UpdaterLog.Write($"Started msiexec. MSI log: {installLogPath}");
        Trace.WriteLine($"Started StockTracker installer. MSI log: {installLogPath}");
    }

    /// <summary>
    /// Asks StockTracker to close and waits indefinitely for the user's decision after each timeout.
    /// </summary>
    /// <returns><see langword="true"/> when StockTracker is closed; otherwise; <see langword="false"/>.</returns>
    private async Task<bool> WaitForStockTrackerCloseAsync()
    {
        // There is no retry limit: each pass waits up to StockTrackerCloseWait (15 seconds), and
        // the loop repeats until StockTracker closes or the user stops waiting.
        while (true)
        {
            bool closed = await this.closeRequester.RequestCloseAsync(StockTrackerCloseWait);
            if (closed)
            {
                return true;
            }

            UpdaterLog.Write($"StockTracker is still running after the {StockTrackerCloseWait.TotalSeconds}-second close wait.");
            var waitWindow = new StockTrackerCloseWaitWindow();
            bool? keepWaiting = waitWindow.ShowDialog();
            // Both a true dialog result and ShouldKeepWaiting are needed to try again; closing the
            // window counts as giving up.
            if (keepWaiting != true || !waitWindow.ShouldKeepWaiting)
            {
                return false;
            }

            UpdaterLog.Write("User chose to try again waiting for StockTracker to close.");
        }
    }

    private async Task<string?> DownloadAndValidateAsync(AvailableVersionInfo metadata, Version version)
    {
        // The temp and final paths sit in the same Downloads folder, so the later File.Move
        // renames the file in place.
        string installerPath = UpdaterPaths.GetInstallerPath(version);
        string tempPath = UpdaterPaths.GetTempInstallerPath(version);

        // A cached file is validated again instead of being trusted from the earlier check; an
        // invalid one is deleted so a fresh download can replace it.
        if (File.Exists(installerPath))
        {
            UpdaterLog.Write($"Existing installer found at '{installerPath}'. Validating.");
            InstallerValidationResult cachedValidation = this.validator.ValidateInstaller(installerPath, metadata);
            if (cachedValidation.IsValid)
            {
                UpdaterLog.Write("Existing installer is valid; skipping download.");
                return installerPath;
            }

            UpdaterLog.Write("Existing installer validation failed: " + cachedValidation.Message);
            TryDelete(installerPath);
        }

        // Clears any partial file left by an earlier interrupted download before writing to the
        // temp path again.
        TryDelete(tempPath);

        using var cancellation = new CancellationTokenSource();
        var progressWindow = new DownloadProgressWindow();
        // The progress window's cancel request cancels the token, and the downloader then throws
        // OperationCanceledException, which is caught below.
        progressWindow.CancelRequested += (_, _) => cancellation.Cancel();

        // Progress<T> captures the UI synchronization context when it is created, so
        // UpdateProgress runs on the UI thread even if the downloader reports from elsewhere.
        var progress = new Progress<DownloadProgressInfo>(progressWindow.UpdateProgress);

        try
        {
            UpdaterLog.Write($"Starting download from '{metadata.DownloadUrl}' to '{tempPath}'.");
            progressWindow.Show();
            await this.downloader.DownloadAsync(metadata.DownloadUrl, tempPath, progress, cancellation.Token);
            UpdaterLog.Write("Download completed.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the user's own choice, so only the partial file is removed and no
            // error window is shown.
            UpdaterLog.Write("Download cancelled.");
            TryDelete(tempPath);
            return null;
        }
        catch (Exception exception)
        {
            UpdaterLog.Write(exception, "Download failed");
            TryDelete(tempPath);
            ShowError("The installer could not be downloaded: " + exception.Message);
            return null;
        }
        finally
        {
            // Runs on success, cancel and failure alike; AllowClose is called before Close in
            // every case.
            progressWindow.AllowClose();
            progressWindow.Close();
        }

        // Downloading to the temp path means the final path only ever receives a complete file;
        // overwrite replaces anything left there.
        File.Move(tempPath, installerPath, overwrite: true);
        UpdaterLog.Write($"Moved downloaded installer to '{installerPath}'.");

        // Validation runs on the moved file, and a failed file is deleted so the next run does not
        // find it in the cache.
        InstallerValidationResult downloadedValidation = this.validator.ValidateInstaller(installerPath, metadata);
        if (downloadedValidation.IsValid)
        {
            UpdaterLog.Write("Downloaded installer validation passed.");
            return installerPath;
        }

        UpdaterLog.Write("Downloaded installer validation failed: " + downloadedValidation.Message);
        TryDelete(installerPath);
        ShowError(downloadedValidation.Message);
        return null;
    }

    /// <summary>
    /// Only reports whether the cached file passes; an invalid file is logged here but deleted
    /// later by DownloadAndValidateAsync.
    /// </summary>
    private bool IsCachedInstallerValid(AvailableVersionInfo metadata, Version version)
    {
        string installerPath = UpdaterPaths.GetInstallerPath(version);
        if (!File.Exists(installerPath))
        {
            return false;
        }

        InstallerValidationResult result = this.validator.ValidateInstaller(installerPath, metadata);
        if (!result.IsValid)
        {
            UpdaterLog.Write("Cached installer is present but invalid: " + result.Message);
        }

        return result.IsValid;
    }

    /// <summary>
    /// Every error in the flow shares this one header, and only the message text differs.
    /// </summary>
    private static void ShowError(string message)
    {
        UpdaterLog.Write("Showing error: " + message);
        UpdaterMessageWindow.ShowError("StockTracker update check failed.", message);
    }

    /// <summary>
    /// Checks only that the hash and size are present in the metadata; comparing them with an
    /// actual file is left to the validator.
    /// </summary>
    private static InstallerValidationResult ValidateMetadataCanInstall(AvailableVersionInfo metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata.Sha256))
        {
            return InstallerValidationResult.Failure("The update metadata does not include the SHA-256 validation hash yet. StockTracker Updater will not download or install an update until the published metadata includes validation data.");
        }

        // A missing size is rejected as well as a zero or negative one.
        if (metadata.FileSizeBytes is null or <= 0)
        {
            return InstallerValidationResult.Failure("The update metadata does not include a valid installer file size yet. StockTracker Updater will not download or install an update until the published metadata includes validation data.");
        }

        return InstallerValidationResult.Success();
    }

    /// <summary>
    /// Exceptions are swallowed and go only to the trace output, not the updater log, so a locked
    /// file never stops the update flow.
    /// </summary>
    private static void TryDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch (Exception exception)
        {
            Trace.WriteLine($"Failed deleting '{filePath}': {exception}");
        }
    }
}
