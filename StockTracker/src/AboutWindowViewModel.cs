/*
 * Shows the running version, the available desktop and Android versions, their links and the
 * update commands of a DataModel in an about window, and passes the model's property changes on as
 * its own. The constructor subscribes to model.PropertyChanged. Each model change is raised again
 * under the same name, and some names also raise a dependent property here or refresh the skip
 * command. After Dispose unsubscribes, no further notifications are raised.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace StockTracker;

public class AboutWindowViewModel : INotifyPropertyChanged, IDisposable {
    private DataModel model;
    private bool disposed;

    public AboutWindowViewModel(DataModel datamodel) {
        model = datamodel;
        CheckForUpdatesCommand = new CommandCheckForUpdates(model);
        // The skip command is enabled only while model.IsUpdateAvailable is true. Its can-execute
        // state is queried again in the handler below whenever the model reports IsUpdateAvailable
        // or IsAvailableVersionNewer.
        SkipAvailableVersionCommand = new SimpleCommand(_ => model.SkipAvailableVersion(), _ => model.IsUpdateAvailable);
        model.PropertyChanged += HandleDataModelPropertyChanged;
    }

    public ICommand OpenUrlCommand { get; private set; } = new CommandOpenUrl();
    public ICommand OpenVersionChangesCommand { get; private set; } = new CommandOpenVersionChanges();
    public ICommand CheckForUpdatesCommand { get; private set; }
    public ICommand SkipAvailableVersionCommand { get; private set; }

    public string Version => model.RunningVersion.ToString();
    /// <summary>
    /// While the model has no available version (null), this shows "Checking...". The badge tooltip
    /// embeds the same text.
    /// </summary>
    public string AvailableVersion => model.AvailableVersion?.ToString() ?? "Checking...";
    public string AvailableVersionDownloadUrl => model.AvailableVersionDownloadUrl;
    public string AndroidAvailableVersion => model.AvailableAndroidVersion?.ToString() ?? "Checking...";
    public string AndroidCompanionAppUrl => model.AvailableAndroidVersionDownloadUrl;
    public string StorePageUrl => DataModel.StorePageUrl;
    public string VersionChangesDocumentUri => HelpDocumentation.VersionChangesDocumentUri;
    public bool IsUpdateAvailable => model.IsUpdateAvailable;
    public string UpdateAvailableBadgeTooltip => "StockTracker " + AvailableVersion + " is available. Click to open the updater.";

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string propertyName = "") {
        // Events that arrive after Dispose are dropped, so bound views receive nothing more.
        if (disposed) return;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void HandleDataModelPropertyChanged(object? sender, PropertyChangedEventArgs args) {
        // Passing the model's name straight through covers properties named the same here, such as
        // AvailableVersion. A null name becomes empty, which by the INotifyPropertyChanged
        // convention means all properties changed.
        OnPropertyChanged(args.PropertyName ?? string.Empty);

        switch (args.PropertyName) {
            case nameof(DataModel.AvailableVersion):
                OnPropertyChanged(nameof(UpdateAvailableBadgeTooltip));
                break;
            case nameof(DataModel.IsAvailableVersionNewer):
            case nameof(DataModel.IsUpdateAvailable):
                OnPropertyChanged(nameof(IsUpdateAvailable));
                if (SkipAvailableVersionCommand is SimpleCommand command) {
                    command.RaiseCanExecuteChanged();
                }
                break;
            case nameof(DataModel.AvailableVersionDownloadUrl):
                OnPropertyChanged(nameof(UpdateAvailableBadgeTooltip));
                break;
            // The Android property names differ between the model and this class, so each needs an
            // explicit mapping.
            case nameof(DataModel.AvailableAndroidVersion):
                OnPropertyChanged(nameof(AndroidAvailableVersion));
                break;
            case nameof(DataModel.AvailableAndroidVersionDownloadUrl):
                OnPropertyChanged(nameof(AndroidCompanionAppUrl));
                break;
        }
    }

    /// <summary>
    /// A second call returns early and does not unsubscribe twice.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        model.PropertyChanged -= HandleDataModelPropertyChanged;
        disposed = true;
    }
}
