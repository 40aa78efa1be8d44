/*
 * Opens a URL or local document through the shell. A rooted file path is turned into a file URI
 * after the code checks that the file exists.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace StockTracker;

public class CommandOpenUrl : CommandBase
{
	public CommandOpenUrl() { }

	public override bool CanExecute(object? parameter)
	{
		string? url = parameter as string;
		if (url != null && !string.IsNullOrWhiteSpace(url))
		{
			return true;
		}
		return false;
	}

	public override void Execute(object? parameter)
	{
		string? url = parameter as string;
		// Execute does not repeat CanExecute's blank check, so a whitespace string reaches
		// CreateProcessStartInfo and throws ArgumentException.
		if (url != null)
		{
			Open(url);
		}
	}

	internal static ProcessStartInfo CreateProcessStartInfo(string url)
	{
		if (string.IsNullOrWhiteSpace(url))
		{
			throw new ArgumentException("Choose a URL or document to open.", nameof(url));
		}

		if (Path.IsPathRooted(url))
		{
			var fullPath = Path.GetFullPath(url);
			if (!File.Exists(fullPath))
			{
				throw new FileNotFoundException("The document could not be found.", fullPath);
			}

			return new ProcessStartInfo(new Uri(fullPath).AbsoluteUri)
			{
				UseShellExecute = true,
				WorkingDirectory = Path.GetDirectoryName(fullPath)
			};
		}

		return new ProcessStartInfo(url) { UseShellExecute = true };
	}

	internal static void Open(string url)
	{
		Process.Start(CreateProcessStartInfo(url));
	}
}
