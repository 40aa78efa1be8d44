using System.IO;
using System.Security.Cryptography;
using Shared;

namespace StockTracker.Updater;

/// <summary>
/// Checks that an installer comes from the release host and matches the published size and hash.
/// </summary>
internal sealed class InstallerValidator
{
    private readonly StockTrackerReleaseEnvironment releaseEnvironment;

    /// <summary>
    /// Initializes a new instance of the <see cref="InstallerValidator"/> class.
    /// </summary>
    /// <param name="releaseEnvironment">The release environment whose host may serve installers.</param>
    public InstallerValidator(StockTrackerReleaseEnvironment releaseEnvironment)
    {
        this.releaseEnvironment = releaseEnvironment;
    }

    /// <summary>
    /// Accepts only an https URL under the release environment's public base URL.
    /// </summary>
    public InstallerValidationResult ValidateDownloadUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return InstallerValidationResult.Failure($"The installer download URL '{url}' is not an https URL.");
        }

        return this.releaseEnvironment.OwnsUrl(url)
            ? InstallerValidationResult.Success()
            : InstallerValidationResult.Failure($"The installer download URL '{url}' is not on the {this.releaseEnvironment.DisplayName} release host.");
    }

    /// <summary>
    /// Checks that the installer file exists and matches the metadata's size and SHA-256 hash.
    /// </summary>
    public InstallerValidationResult ValidateInstaller(string installerPath, AvailableVersionInfo metadata)
    {
        var file = new FileInfo(installerPath);
        if (!file.Exists)
        {
            return InstallerValidationResult.Failure($"The installer '{installerPath}' does not exist.");
        }

        // A missing size is allowed by the metadata check, so only a published size is compared.
        if (metadata.FileSizeBytes is long expectedSize && file.Length != expectedSize)
        {
            return InstallerValidationResult.Failure($"The installer is {file.Length} bytes, but {expectedSize} bytes were expected.");
        }

        if (string.IsNullOrWhiteSpace(metadata.Sha256))
        {
            return InstallerValidationResult.Failure("The update metadata does not include the installer's SHA-256 hash.");
        }

        string actualHash;
        using (FileStream stream = file.OpenRead())
        {
            actualHash = Convert.ToHexString(SHA256.HashData(stream));
        }

        return string.Equals(actualHash, metadata.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? InstallerValidationResult.Success()
            : InstallerValidationResult.Failure("The installer's SHA-256 hash does not match the published hash.");
    }
}
