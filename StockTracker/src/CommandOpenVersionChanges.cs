/*
 * Downloads a changes text from the URL given as the parameter and saves it as changes.txt in a
 * StockTracker folder under the temp directory. The file is then opened with its default program.
 * The download runs as a discarded task, and its errors are traced and shown in an error window.
 */
using System.IO;
using System.Net.Http;

namespace StockTracker;
public class CommandOpenVersionChanges : CommandBase
{
	public override bool CanExecute(object? parameter)
	{
		string? url = parameter as string;
		return url != null && !string.IsNullOrWhiteSpace(url);
	}

	public override void Execute(object? parameter)
	{
		string? url = parameter as string;
		if (url != null)
		{
			// The task is not awaited, so Execute returns before the download finishes.
			_ = DownloadAndOpenAsync(url);
		}
	}

	private static async Task DownloadAndOpenAsync(string changesUrl)
	{
		if (string.IsNullOrWhiteSpace(changesUrl))
		{
			return;
		}

		try
		{
			// Because the name is fixed, each run overwrites the previous copy.
			string localPath = Path.Combine(Path.GetTempPath(), "StockTracker", "changes.txt");
			string? localDirectory = Path.GetDirectoryName(localPath);
			if (!string.IsNullOrWhiteSpace(localDirectory))
			{
				Directory.CreateDirectory(localDirectory);
			}

			using (var httpClient = new HttpClient())
			{
				httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("StockTracker");
				string changesText = await httpClient.GetStringAsync(changesUrl);
				File.WriteAllText(localPath, changesText);
			}

			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(localPath) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			System.Diagnostics.Trace.WriteLine($"Failed opening version changes: {ex}");
			AppMessageWindow.ShowError("Version Changes", "Version changes could not be opened.", ex.Message);
		}
	}
}
