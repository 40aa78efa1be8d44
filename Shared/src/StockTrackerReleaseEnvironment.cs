/*
 * Describes two release environments, each with a storage bucket name and a public base URL from
 * which the download and help URLs are built. Select takes a command-line option first, then an
 * environment variable, and otherwise returns Production, reporting unknown values through an
 * optional warning callback. OwnsUrl tests whether a URL lies under an environment's base.
 */
using System;
using System.Collections.Generic;

namespace Shared;

public enum StockTrackerReleaseEnvironmentKind
{
  Production,
  Test
}

public sealed record StockTrackerReleaseEnvironment(
  StockTrackerReleaseEnvironmentKind Kind,
  string DisplayName,
  string S3BucketName,
  string PublicBaseUrl)
{
  public const string EnvironmentVariableName = "STOCKTRACKER_ENVIRONMENT";

  public static StockTrackerReleaseEnvironment Production { get; } = new(
    StockTrackerReleaseEnvironmentKind.Production,
    "Production",
    "stocktracker-releases",
    "https://releases.stocktracker.example/StockTracker/");

  public static StockTrackerReleaseEnvironment Test { get; } = new(
    StockTrackerReleaseEnvironmentKind.Test,
    "Test",
    "stocktracker-test-releases",
    "https://test-releases.stocktracker.example/StockTracker/");

  public string MetadataUrl => CombineUrl("AvailableVersionInfo.json");
  public string LatestInstallerUrl => CombineUrl("StockTracker.msi");
  public string LatestAndroidApkUrl => CombineUrl("com.quavobex.stocktracker.android-Signed.apk");
  public string ChangesUrl => CombineUrl("changes.txt");
  public string HelpIndexUrl => CombineUrl("Help/index.html");
  public string AndroidPrivacyPolicyUrl => CombineUrl("Help/android-privacy-policy.html");

  /// <summary>
  /// Any kind other than Test, including undefined values cast to the enum, maps to Production.
  /// </summary>
  public static StockTrackerReleaseEnvironment FromKind(StockTrackerReleaseEnvironmentKind kind)
  {
    return kind switch
    {
      StockTrackerReleaseEnvironmentKind.Test => Test,
      _ => Production,
    };
  }

  public static bool TryParse(string? value, out StockTrackerReleaseEnvironment environment)
  {
    // Null input matches no case and falls to the default; matching ignores case and surrounding
    // whitespace, so " Prod " selects Production.
    switch (value?.Trim().ToLowerInvariant())
    {
      case "production":
      case "prod":
        environment = Production;
        return true;
      case "test":
      case "testing":
        environment = Test;
        return true;
      default:
        // The out value is set to Production even on failure, so callers never receive null.
        environment = Production;
        return false;
    }
  }

  public static StockTrackerReleaseEnvironment Select(
    IReadOnlyList<string> args,
    Action<string>? writeWarning = null,
    Func<string, string?>? getEnvironmentVariable = null)
  {
    // A command-line option takes precedence and stops the environment variable from being read;
    // for example, a trailing "-e" gives an empty value, which fails to parse and triggers the
    // warning.
    if (TryGetCommandLineValue(args, out var cmdValue))
    {
      return TryParse(cmdValue, out var fromCommandLine)
        ? fromCommandLine
        : WarningAndFallback($"Unknown StockTracker release environment '{cmdValue}'. Falling back to Production.");
    }

    // A supplied delegate replaces the process environment lookup.
    getEnvironmentVariable ??= static name => Environment.GetEnvironmentVariable(name);
    var envValue = getEnvironmentVariable(EnvironmentVariableName);
    // An unset or blank variable returns Production without any warning.
    if (string.IsNullOrWhiteSpace(envValue))
    {
      return Production;
    }

    return TryParse(envValue, out var fromEnvironment)
      ? fromEnvironment
      : WarningAndFallback($"Unknown {EnvironmentVariableName} value '{envValue}'. Falling back to Production.");

    StockTrackerReleaseEnvironment WarningAndFallback(string message)
    {
      writeWarning?.Invoke(message);
      return Production;
    }
  }

  public bool OwnsUrl(string url)
  {
    if (!Uri.TryCreate(url, UriKind.Absolute, out var candidate) ||
        !Uri.TryCreate(PublicBaseUrl, UriKind.Absolute, out var baseUri))
    {
      return false;
    }

    // True when the candidate shares the base's scheme and host and its path lies under the base
    // path.
    return baseUri.IsBaseOf(candidate);
  }

  private static bool TryGetCommandLineValue(IReadOnlyList<string> args, out string value)
  {
    value = null!;

    // Returns the first match from the left, accepting "--environment=value" or
    // "--environment"/"-e" followed by the next argument.
    for (var i = 0; i < args.Count; i++)
    {
      var arg = args[i];
      if (arg.StartsWith("--environment=", StringComparison.OrdinalIgnoreCase))
      {
        value = arg["--environment=".Length..];
        return true;
      }

      if (string.Equals(arg, "--environment", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(arg, "-e", StringComparison.OrdinalIgnoreCase))
      {
        if (i + 1 < args.Count)
        {
          value = args[i + 1];
          return true;
        }

        // A flag that is the last argument still counts as found, with an empty value.
        value = string.Empty;
        return true;
      }
    }

    return false;
  }

  private string CombineUrl(string relativePath)
  {
    // Trimming both sides leaves exactly one slash between them, so "a/" and "/b" become "a/b".
    var normalizedBase = PublicBaseUrl.TrimEnd('/');
    var normalizedPath = relativePath.TrimStart('/');
    return $"{normalizedBase}/{normalizedPath}";
  }
}
