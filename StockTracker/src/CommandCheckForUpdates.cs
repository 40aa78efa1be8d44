/*
 * Launches the separate updater executable with the app's release environment as an argument. When
 * the updater exits, the skipped-version setting is reloaded into the data model on the UI thread.
 * A missing updater or a launch failure is reported in an error dialog instead of being thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Shared;

namespace StockTracker
{
	public class CommandCheckForUpdates : CommandBase
	{
		public CommandCheckForUpdates(DataModel model) : base(model)
		{
		}

		public override void Execute(object parameter)
		{
			try
			{
				string updaterPath = FindUpdaterPath();
				if (updaterPath == null)
				{
					AppMessageWindow.ShowError(
						"Check for Updates",
						"StockTracker Updater could not be found.",
						"Reinstall StockTracker or run the updater from the installed app folder.");
					return;
				}

				var process = new Process
				{
					StartInfo = new ProcessStartInfo(updaterPath)
					{
						Arguments = BuildEnvironmentArguments(App.ReleaseEnvironment),
						UseShellExecute = true,
						WorkingDirectory = Path.GetDirectoryName(updaterPath)
					},
					EnableRaisingEvents = true
				};
				// Exited is raised on a thread-pool thread, so the model refresh is sent to the
				// dispatcher. The process object is disposed only here, after the updater exits.
				process.Exited += (_, _) =>
				{
					Application.Current?.Dispatcher.Invoke(() => Model.RefreshSkippedAvailableVersionFromSettings());
					process.Dispose();
				};
				process.Start();
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"Failed launching StockTracker Updater: {ex}");
				AppMessageWindow.ShowError("Check for Updates", "StockTracker Updater could not be started.", ex.Message);
			}
		}

		/// <summary>
		/// Looks beside the running app first, then in the sibling updater project's Debug and
		/// Release build folders four levels up. Returns null if none of them exists.
		/// </summary>
		internal static string FindUpdaterPath()
		{
			string installedPath = Path.Combine(AppContext.BaseDirectory, "StockTracker.Updater.exe");
			if (File.Exists(installedPath))
				return installedPath;

			string debugPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"..\..\..\..\StockTracker.Updater\bin\Debug\net10.0-windows10.0.19041\StockTracker.Updater.exe"));
			if (File.Exists(debugPath))
				return debugPath;

			string releasePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, @"..\..\..\..\StockTracker.Updater\bin\Release\net10.0-windows10.0.19041\StockTracker.Updater.exe"));
			return File.Exists(releasePath) ? releasePath : null;
		}

		internal static string BuildEnvironmentArguments(StockTrackerReleaseEnvironment releaseEnvironment)
		{
			// Produces the single option pair --environment followed by the environment's display
			// name.
			return $"--environment {releaseEnvironment.DisplayName}";
		}
	}
}
