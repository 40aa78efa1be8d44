/*
 * Wraps a DataModel for a WPF main window. It passes model values through as bindable properties,
 * builds the window's commands and keeps a sorted ICollectionView over the model's positions.
 * Model PropertyChanged events are forwarded through OnPropertyChanged, which also raises the
 * view-model properties derived from them. Each position gets a PropertyChanged handler, attached
 * in the constructor and whenever the collection changes, which refreshes the sort, recomputes the
 * next-dividend markers and re-queries the chart commands. After a sort or a collection change,
 * the selection is put back by matching symbol. Dispose detaches every handler and silences
 * further notifications.
 */
using NodaTime;
using Shared;
using StockTracker.Core;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace StockTracker
{
   /// <summary>
   /// Implements IDisposable because it subscribes to events on the model, its positions collection
   /// and each position. Disposing detaches those handlers and turns later notifications into
   /// no-ops.
   /// </summary>
   public class MainWindowViewModel : INotifyPropertyChanged, IDisposable
   {
    // MVVM Commands
    public ICommand FetchPricesCommand { get; private set; }
    public ICommand RemovePositionCommand { get; private set; }
    public ICommand AddPositionCommand { get; private set; }
    public ICommand EditPositionCommand { get; private set; }
    public ICommand OpenSymbolInBrowserCommand { get; private set; }
    public ICommand OpenSelectedDividendHistoryCommand { get; private set; }
    public ICommand FindDividendPayDateCommand { get; private set; }
    public ICommand SavePositionsCommand { get; private set; }
    public ICommand SavePositionsAsCommand { get; private set; }
    public ICommand LoadPositionsCommand { get; private set; }
    public ICommand ImportPositionsCommand { get; private set; }
    public ICommand ExportPositionsCsvCommand { get; private set; }
    public ICommand NewPositionSetCommand { get; private set; }
    public ICommand SharePortfolioCommand { get; private set; }
    public ICommand OpenUrlCommand { get; private set; }
    public ICommand OpenVersionChangesCommand { get; private set; }
    public ICommand CheckForUpdatesCommand { get; private set; }
    public ICommand SkipAvailableVersionCommand { get; private set; }
    public ICommand ShowAboutCommand { get; private set; }
    public ICommand ShowProviderSettingsCommand { get; private set; }
    public ICommand ShowLicenseCommand { get; private set; }
    public ICommand ShowDividendIncomeChartCommand { get; private set; }
    public ICommand ShowPortfolioAllocationChartCommand { get; private set; }
    public ICommand ToggleStatusAreaCommand { get; private set; }

    // Constructor
      public MainWindowViewModel(DataModel dataModel)
      {
         // Assigned first because every later step of the constructor reads Model.
         Model = dataModel;

         // For an ObservableCollection, WPF returns a ListCollectionView as the default view. Any
         // control bound to the same collection shares this view, so sorting applied here is what
         // those controls show.
         _positionsView = CollectionViewSource.GetDefaultView(Model.Positions);
         // The initial sort uses the default key but leaves _hasColumnSort false, so it does not
         // count as a user's column click when SortPositions decides whether to toggle direction.
         ApplyPositionSort(DefaultPositionSortKey, ListSortDirection.Ascending);

         FetchPricesCommand = new CommandFetchPrices(Model);
         RemovePositionCommand = new CommandRemovePosition(Model);
         AddPositionCommand = new CommandAddPosition(Model);
         EditPositionCommand = new CommandEditPosition(Model);
         OpenSymbolInBrowserCommand = new CommandOpenSymbolInBrowser(Model);
         OpenSelectedDividendHistoryCommand = new CommandOpenSelectedDividendHistory(Model);
         FindDividendPayDateCommand = new CommandFindDividendPayDate(Model);
         SavePositionsCommand = new CommandSavePositions(Model);
         SavePositionsAsCommand = new CommandSavePositionsAs(Model);
         LoadPositionsCommand = new CommandLoadPositions(Model);
         ImportPositionsCommand = new CommandImportPositions(Model);
         ExportPositionsCsvCommand = new CommandExportPositionsCsv(Model);
         NewPositionSetCommand = new CommandNewPositionSet(Model);
         SharePortfolioCommand = new CommandSharePortfolio(Model);
         OpenUrlCommand = new CommandOpenUrl();
         OpenVersionChangesCommand = new CommandOpenVersionChanges();
         CheckForUpdatesCommand = new CommandCheckForUpdates(Model);
         // Enabled only while the model reports an available update. Its CanExecuteChanged is
         // raised from OnPropertyChanged when the model announces IsUpdateAvailable.
         SkipAvailableVersionCommand = new SimpleCommand(
             _ => Model.SkipAvailableVersion(),
             _ => Model.IsUpdateAvailable);
         ShowAboutCommand = new CommandShowAbout(Model);
         ShowProviderSettingsCommand = new CommandShowProviderSettings(Model);
         ShowLicenseCommand = new CommandShowLicense(Model);
         ShowDividendIncomeChartCommand = new CommandShowDividendIncomeChart(Model);
         ShowPortfolioAllocationChartCommand = new CommandShowPortfolioAllocationChart(Model);
         // Writes through ShowStatusArea to the model. ToggleStatusAreaMenuHeader is refreshed
         // only when the model raises ShowStatusArea back.
         ToggleStatusAreaCommand = new SimpleCommand(
             _ => ShowStatusArea = !ShowStatusArea);

         // Every model property change is re-raised under the same name, so view-model properties
         // that share a model name update their bindings.
         Model.PropertyChanged += HandleDataModelPropertyChanged;

         // Keeps a reference to the exact collection that was subscribed, so Dispose detaches from
         // that same instance.
         _subscribedPositions = Model.Positions;
         if (_subscribedPositions != null)
         {
            _subscribedPositions.CollectionChanged += Positions_CollectionChanged;
            // Positions already in the collection raise no CollectionChanged, so their handlers
            // are attached here directly.
            SubscribeToPositionChanges(_subscribedPositions);
         }

         // Computes the markers once for the loaded positions. Later recomputation is driven by
         // collection, position and refresh-state events.
         RefreshNextEstimatedDividendPaymentMarkers();
      }


      public bool PositionsSaved => Model.PositionsSaved;
      public StockTrackerSettings AppSettings => Model.AppSettings;
      public bool IsPortfolioSharingEnabled => Model.IsPortfolioSharingEnabled;
      /// <summary>
      /// The underscore marks the WPF access key of the menu item.
      /// </summary>
      public string SharePortfolioMenuHeader => IsPortfolioSharingEnabled ? "Stop Phone Sharing" : "Share Portfolio to _Phone";
      public string PortfolioShareUrl => Model.PortfolioShareUrl;
      public string PortfolioShareToken => Model.PortfolioShareToken;
      public string HelpDocumentPath => HelpDocumentation.HelpDocumentPath;
      public string BrokerageExportHelpDocumentUri => HelpDocumentation.BrokerageExportHelpDocumentUri;
      public string DividendInvestingHelpDocumentUri => HelpDocumentation.DividendInvestingHelpDocumentUri;
      public string VersionChangesDocumentUri => HelpDocumentation.VersionChangesDocumentUri;

      public string Message => Model.Message;

      private Position _selectedPosition;
      /// <summary>
      /// The setter has no equality check, so assigning the same position still raises every
      /// notification and CanExecuteChanged. RestoreSelectedPosition relies on this to re-announce
      /// the selection after a re-sort.
      /// </summary>
      public Position SelectedPosition
      {
         get => _selectedPosition;
         set
         {
            _selectedPosition = value;
            if (value != null)
               Trace.WriteLine("SelectedPosition: " + value.Symbol);
            else
               Trace.WriteLine("SelectedPosition: null");
            OnPropertyChanged(nameof(SelectedPosition));
            OnPropertyChanged(nameof(RemovePositionMenuHeader));
            OnPropertyChanged(nameof(EditPositionMenuHeader));
            RaiseSelectionCommandCanExecuteChanged();
         }
      }

      /// <summary>
      /// Reads SelectedPosition on each call. Position_PropertyChanged re-raises it when the
      /// selected position's Symbol changes, so the header follows renames.
      /// </summary>
      public string RemovePositionMenuHeader
      {
         get
         {
            if (SelectedPosition != null)
            {
               Trace.WriteLine("RemovePositionMenuHeader " + SelectedPosition.Symbol);
               return "_Remove " + SelectedPosition.Symbol;
            }
            Trace.WriteLine("RemovePositionMenuHeader NULL");
            return "_Remove";
         }
      }

      public string EditPositionMenuHeader
      {
         get
         {
            if (SelectedPosition != null)
            {
               Trace.WriteLine("EditPositionMenuHeader " + SelectedPosition.Symbol);
               return "_Edit " + SelectedPosition.Symbol;
            }
            Trace.WriteLine("EditPositionMenuHeader NULL");
            return "_Edit";
         }
      }

      public decimal TotalCapitalGain => Model.TotalCapitalGain;
      public decimal Change => Model.Change;
      public decimal TotalCurrentValue => Model.TotalCurrentValue;
      /// <summary>
      /// Setting it writes straight into the model. Bound controls hear about the change only if
      /// the model raises StartTime, which HandleDataModelPropertyChanged forwards.
      /// </summary>
      public DateTime StartTime
      {
         get => Model.StartTime;
         set => Model.StartTime = value;
      }

      public ICollectionView PositionsView => _positionsView;

      public ObservableCollection<Position> Positions => Model.Positions;

      /// <summary>
      /// Toggles only on a repeated click of the same column. Example: Shares, then Shares, then
      /// Shares gives ascending, descending, ascending. Clicking Symbol after Shares restarts at
      /// ascending. A null or blank key is ignored and changes nothing.
      /// </summary>
      public void SortPositions(string sortKey)
      {
         if (string.IsNullOrWhiteSpace(sortKey))
         {
            return;
         }

         ListSortDirection direction = ListSortDirection.Ascending;
         if (_hasColumnSort &&
             string.Equals(_currentSortKey, sortKey, StringComparison.Ordinal) &&
             _currentSortDirection == ListSortDirection.Ascending)
         {
            direction = ListSortDirection.Descending;
         }

         ApplyPositionSort(sortKey, direction);
         // Set after the sort, so the constructor's default sort never makes the first user click
         // on the default key come out descending.
         _hasColumnSort = true;
      }

      private void ApplyPositionSort(string sortKey, ListSortDirection direction)
      {
         if (PositionsView == null)
         {
            return;
         }

         // The symbol is captured before the view is re-sorted so the same position can be
         // reselected afterwards.
         string selectedSymbol = SelectedPosition?.Symbol;

         if (PositionsView is ListCollectionView listCollectionView)
         {
            // DeferRefresh batches the changes below so the view re-sorts once, when the using
            // block disposes it.
            using (listCollectionView.DeferRefresh())
            {
               // The default key is not a property name. It selects the PositionSorter comparer,
               // which is wrapped in ReverseComparer for descending.
               if (string.Equals(sortKey, DefaultPositionSortKey, StringComparison.Ordinal))
               {
                  listCollectionView.SortDescriptions.Clear();
                  listCollectionView.CustomSort = direction == ListSortDirection.Ascending
                     ? new PositionSorter()
                     : new ReverseComparer(new PositionSorter());
               }
               else
               {
                  listCollectionView.CustomSort = null;
                  listCollectionView.SortDescriptions.Clear();
                  listCollectionView.SortDescriptions.Add(
                     new SortDescription(sortKey, direction));
                  // Symbol is added as an ascending tiebreaker so equal column values keep a
                  // stable order. It is skipped when Symbol is already the primary key.
                  if (!string.Equals(sortKey, nameof(Position.Symbol), StringComparison.Ordinal))
                  {
                     listCollectionView.SortDescriptions.Add(
                        new SortDescription(nameof(Position.Symbol), ListSortDirection.Ascending));
                  }
               }
            }
         }
         else
         {
            // Views that are not a ListCollectionView have no CustomSort, so they get only
            // SortDescriptions, with the same Symbol tiebreaker.
            using (PositionsView.DeferRefresh())
            {
               PositionsView.SortDescriptions.Clear();
               PositionsView.SortDescriptions.Add(
                  new SortDescription(sortKey, direction));
               if (!string.Equals(sortKey, nameof(Position.Symbol), StringComparison.Ordinal))
               {
                  PositionsView.SortDescriptions.Add(
                     new SortDescription(nameof(Position.Symbol), ListSortDirection.Ascending));
               }
            }
         }

         // Recorded after sorting so that SortPositions' toggle check and
         // ShouldRefreshPositionSort see the active key and direction.
         _currentSortKey = sortKey;
         _currentSortDirection = direction;
         RestoreSelectedPosition(selectedSymbol);
      }

      /// <summary>
      /// Reselects the first position whose Symbol equals the captured one. With a null or empty
      /// symbol, or no match, the current selection is left as it is. With duplicate symbols, the
      /// first in collection order wins.
      /// </summary>
      private void RestoreSelectedPosition(string selectedSymbol)
      {
         if (string.IsNullOrEmpty(selectedSymbol))
         {
            return;
         }

         Position matchingPosition = Model.Positions.FirstOrDefault(
            p => p.Symbol == selectedSymbol);

         if (matchingPosition != null)
         {
            SelectedPosition = matchingPosition;
         }
      }

      public decimal AccumulatedDividends => Model.AccumulatedDividends;
      public decimal TotalDividendPerDay => Model.TotalDividendPerDay;
      public decimal TotalDividendPerMonth => Model.TotalDividendPerMonth;
      public decimal TotalDividendPerYear => Model.TotalDividendPerYear;
      public decimal PortfolioDividendYield => Model.PortfolioDividendYield;
      public decimal PortfolioYieldOnCost => Model.PortfolioYieldOnCost;

      public bool CanUpdatePrices => Model.CanUpdatePrices;
      public bool CanModifyPositions => Model.CanModifyPositions;
      public bool HasPositions => Model.HasPositions;

      public bool ShowStatusArea
      {
         get => Model.ShowStatusArea;
         set => Model.ShowStatusArea = value;
      }

      public string ToggleStatusAreaMenuHeader => ShowStatusArea
         ? "Hide _Status Area"
         : "Show _Status Area";

      public bool IsStatusAreaCollapsed => Model.IsStatusAreaCollapsed;

      public bool CanFetchMarketData => Model.CanFetchMarketData;
      public bool IsFreeModeBadgeVisible => Model.IsFreeModeBadgeVisible;
      public bool IsUpdateAvailable => Model.IsUpdateAvailable;

      public string AvailableVersionDownloadUrl => Model.AvailableVersionDownloadUrl;

      /// <summary>
      /// Recomputed from AvailableVersion. OnPropertyChanged raises it when either AvailableVersion
      /// or AvailableVersionDownloadUrl changes in the model.
      /// </summary>
      public string UpdateAvailableBadgeTooltip =>
         $"StockTracker {Model.AvailableVersion} is available. Click to open the updater.";

      /// <summary>
      /// Stays hidden while the license state is unknown. It shows only once the state is known and
      /// the model reports the app as unlicensed.
      /// </summary>
      public bool IsActivateLicenseMenuVisible =>
         Model.IsLicenseStateKnown && !Model.IsLicensed;

      public string LicenseStatusText => Model.LicenseStatusText;

      public string FreeModeBadgeTooltip => Model.FreeModeBadgeTooltip;

      public bool IsMarketDataRefreshInProgress => Model.IsMarketDataRefreshInProgress;

      public bool IsDividendPayDateLookupInProgress => Model.IsDividendPayDateLookupInProgress;

      public bool IsStatusProgressInProgress => Model.IsStatusProgressInProgress;

      public string StatusHeaderText => Model.StatusHeaderText;

      public string StatusSummaryText => Model.StatusSummaryText;

      /// <summary>
      /// Re-raised from OnPropertyChanged whenever the model reports IsMarketDataRefreshInProgress.
      /// </summary>
      public string FetchMarketDataButtonText =>
         IsMarketDataRefreshInProgress ? "Fetching..." : "Fetch Market Data";

      public string LastMarketDataUpdatedText => Model.LastMarketDataUpdatedText;

      public bool IsLastMarketDataUpdateHighlighted => Model.IsLastMarketDataUpdateHighlighted;

      /// <summary>
      /// Private, yet still announced by name from OnPropertyChanged alongside WindowTitle when the
      /// file path changes.
      /// </summary>
      private string PositionsFileName => Path.GetFileName(Model.PositionsFilePath);
      public string WindowTitle => BuildWindowTitle(PositionsFileName, App.ReleaseEnvironment);

      /// <summary>
      /// Example: a production environment with "Growth.json" gives "StockTracker - Growth". A
      /// non-production environment whose DisplayName is Test gives "StockTracker (Test) - Growth".
      /// A null or empty file name leaves only the environment part.
      /// </summary>
      internal static string BuildWindowTitle(
         string positionsFileName,
         StockTrackerReleaseEnvironment releaseEnvironment)
      {
         string windowTitle = releaseEnvironment.Kind == StockTrackerReleaseEnvironmentKind.Production
            ? "StockTracker"
            : $"StockTracker ({releaseEnvironment.DisplayName})";

         string positionsIdentifier =
            Path.GetFileNameWithoutExtension(positionsFileName ?? string.Empty);
         if (!string.IsNullOrEmpty(positionsIdentifier))
         {
            windowTitle += $" - {positionsIdentifier}";
         }

         return windowTitle;
      }

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// After disposal nothing is raised. Otherwise the name is forwarded unchanged, then
      /// dependent view-model properties are raised by recursive calls. Those derived names match
      /// no branch, so recursion stops after one level.
      /// </summary>
      private void OnPropertyChanged(string propertyName)
      {
         if (_disposed)
         {
            return;
         }

         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

         if (propertyName == nameof(DataModel.PositionsFilePath))
         {
            OnPropertyChanged(nameof(PositionsFileName));
            OnPropertyChanged(nameof(WindowTitle));
         }
         else if (propertyName == nameof(DataModel.IsPortfolioSharingEnabled))
         {
            OnPropertyChanged(nameof(SharePortfolioMenuHeader));
         }
         else if (propertyName == nameof(DataModel.IsMarketDataRefreshInProgress))
         {
            OnPropertyChanged(nameof(FetchMarketDataButtonText));

            // When a market data refresh ends, the dividend markers are recomputed through
            // Utils.DoOnUIThread, since the refresh may have changed dividend data.
            if (!Model.IsMarketDataRefreshInProgress)
            {
               Utils.DoOnUIThread(RefreshNextEstimatedDividendPaymentMarkers);
            }
         }
         else if (propertyName == nameof(DataModel.IsLicenseStateKnown) ||
             propertyName == nameof(DataModel.LicenseStatus) ||
             propertyName == nameof(DataModel.IsLicensed))
         {
            OnPropertyChanged(nameof(IsActivateLicenseMenuVisible));
         }
         else if (propertyName == nameof(DataModel.AvailableVersion))
         {
            OnPropertyChanged(nameof(UpdateAvailableBadgeTooltip));
         }
         else if (propertyName == nameof(DataModel.AvailableVersionDownloadUrl))
         {
            OnPropertyChanged(nameof(UpdateAvailableBadgeTooltip));
         }
         else if (propertyName == nameof(DataModel.IsUpdateAvailable))
         {
            (SkipAvailableVersionCommand as SimpleCommand)?.RaiseCanExecuteChanged();
         }
         else if (propertyName == nameof(DataModel.ShowStatusArea))
         {
            OnPropertyChanged(nameof(ToggleStatusAreaMenuHeader));
         }
      }

      /// <summary>
      /// _disposed is set even when disposing is false. From then on OnPropertyChanged,
      /// Position_PropertyChanged and the marker refresh all return early. A second call does
      /// nothing.
      /// </summary>
      protected virtual void Dispose(bool disposing)
      {
         if (_disposed)
         {
            return;
         }

         if (disposing)
         {
            if (Model != null)
            {
               Model.PropertyChanged -= HandleDataModelPropertyChanged;
            }

            if (_subscribedPositions != null)
            {
               // The collection handler is removed before the per-item handlers, so no
               // CollectionChanged can reattach an item while they are being detached.
               _subscribedPositions.CollectionChanged -= Positions_CollectionChanged;
               UnsubscribeFromPositionChanges(_subscribedPositions);
               _subscribedPositions = null;
            }
         }

         _disposed = true;
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// A null PropertyName is turned into an empty string, which WPF also reads as "all
      /// properties changed". This keeps the string comparisons in OnPropertyChanged free of null.
      /// </summary>
      private void HandleDataModelPropertyChanged(object sender, PropertyChangedEventArgs args)
      {
         OnPropertyChanged(args.PropertyName ?? string.Empty);
      }

      /// <summary>
      /// These five commands depend on the selection. A command that is not a CommandBase is
      /// skipped by the as-cast rather than failing.
      /// </summary>
      private void RaiseSelectionCommandCanExecuteChanged()
      {
         (RemovePositionCommand as CommandBase)?.RaiseCanExecuteChanged();
         (EditPositionCommand as CommandBase)?.RaiseCanExecuteChanged();
         (OpenSymbolInBrowserCommand as CommandBase)?.RaiseCanExecuteChanged();
         (OpenSelectedDividendHistoryCommand as CommandBase)?.RaiseCanExecuteChanged();
         (FindDividendPayDateCommand as CommandBase)?.RaiseCanExecuteChanged();
      }

      /// <summary>
      /// Keeps the per-item handlers in step with the collection: removed items are detached and
      /// added items attached. The rest is queued through Utils.DoOnUIThread.
      /// </summary>
      private void Positions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
      {
         Trace.WriteLine("Positions_CollectionChanged");

         if (e.OldItems != null)
         {
            foreach (Position position in e.OldItems)
            {
               position.PropertyChanged -= Position_PropertyChanged;
            }
         }

         if (e.NewItems != null)
         {
            foreach (Position position in e.NewItems)
            {
               position.PropertyChanged += Position_PropertyChanged;
            }
         }

         Utils.DoOnUIThread(() =>
         {
            string selectedSymbol = SelectedPosition?.Symbol;

            // Refresh re-applies the current sort to the changed collection. That can rebuild the
            // view's current item, so the selected symbol captured just before is restored
            // afterwards.
            PositionsView.Refresh();
            RestoreSelectedPosition(selectedSymbol);

            RefreshNextEstimatedDividendPaymentMarkers();
            (ShowDividendIncomeChartCommand as CommandBase)?.RaiseCanExecuteChanged();
            (ShowPortfolioAllocationChartCommand as CommandBase)?.RaiseCanExecuteChanged();
         });
      }

      /// <summary>
      /// Used for positions present when the view model is built. Handlers for later additions come
      /// from Positions_CollectionChanged.
      /// </summary>
      private void SubscribeToPositionChanges(ObservableCollection<Position> positions)
      {
         foreach (Position position in positions)
         {
            position.PropertyChanged += Position_PropertyChanged;
         }
      }

      /// <summary>
      /// Called only from Dispose, on the same collection that SubscribeToPositionChanges walked.
      /// </summary>
      private void UnsubscribeFromPositionChanges(ObservableCollection<Position> positions)
      {
         foreach (Position position in positions)
         {
            position.PropertyChanged -= Position_PropertyChanged;
         }
      }

      /// <summary>
      /// Central reaction to a single position's change. Each check below decides independently
      /// which of the menu headers, sort, markers and chart commands need refreshing, so one change
      /// can trigger several.
      /// </summary>
      private void Position_PropertyChanged(object sender, PropertyChangedEventArgs e)
      {
         if (_disposed)
         {
            return;
         }

         // Only a rename of the selected position changes the Remove and Edit headers, so other
         // positions and other properties skip this.
         if (sender == SelectedPosition && e.PropertyName == nameof(Position.Symbol))
         {
            Utils.DoOnUIThread(() =>
            {
               OnPropertyChanged(nameof(RemovePositionMenuHeader));
               OnPropertyChanged(nameof(EditPositionMenuHeader));
            });
         }

         // Avoids re-sorting the view for properties that cannot move a row under the active sort
         // key.
         if (ShouldRefreshPositionSort(e.PropertyName))
         {
            Utils.DoOnUIThread(() =>
             {
                PositionsView?.Refresh();
             });
         }

         if (ShouldRefreshNextEstimatedDividendPaymentMarkers(e.PropertyName))
         {
            Utils.DoOnUIThread(RefreshNextEstimatedDividendPaymentMarkers);
         }

         if (ShouldRefreshDividendChartCommand(e.PropertyName))
         {
            (ShowDividendIncomeChartCommand as CommandBase)?.RaiseCanExecuteChanged();
         }

         if (ShouldRefreshPortfolioAllocationChartCommand(e.PropertyName))
         {
            (ShowPortfolioAllocationChartCommand as CommandBase)?.RaiseCanExecuteChanged();
         }
      }

      /// <summary>
      /// An empty name means every property changed, so it always triggers. The names listed are
      /// the ones checked against the dividend chart.
      /// </summary>
      private static bool ShouldRefreshDividendChartCommand(string propertyName)
      {
         return string.IsNullOrEmpty(propertyName) ||
            propertyName == nameof(Position.Symbol) ||
            propertyName == nameof(Position.QuoteType) ||
            propertyName == nameof(Position.DividendSchedule) ||
            propertyName == nameof(Position.MonthlyDividendPerShare) ||
            propertyName == nameof(Position.Shares) ||
            propertyName == nameof(Position.DividendDate);
      }

      /// <summary>
      /// Shares its list of names with the dividend chart check, including DividendDate, which
      /// feeds GetNextEstimatedPaymentDate below.
      /// </summary>
      private static bool ShouldRefreshNextEstimatedDividendPaymentMarkers(string propertyName)
      {
         return string.IsNullOrEmpty(propertyName) ||
            propertyName == nameof(Position.Symbol) ||
            propertyName == nameof(Position.QuoteType) ||
            propertyName == nameof(Position.DividendSchedule) ||
            propertyName == nameof(Position.MonthlyDividendPerShare) ||
            propertyName == nameof(Position.Shares) ||
            propertyName == nameof(Position.DividendDate);
      }

      /// <summary>
      /// Marks every position whose estimated next payment falls on the earliest date among
      /// eligible positions. Example: A pays in 3 days, B in 3 days and C in 10 days, so A and B
      /// are marked with that date. If the earliest date is today, both are also flagged as paying
      /// today. All other positions get false and null.
      /// </summary>
      private void RefreshNextEstimatedDividendPaymentMarkers()
      {
         if (_disposed)
         {
            return;
         }

         LocalDate today = LocalDate.FromDateTime(DateTime.Today);
         // First pairs each eligible position with a nullable date, then drops those with no
         // estimate and unwraps the rest. What remains always carries a value.
         List<OwnedDateCandidate<Position, LocalDate>> candidates = Model.Positions
            .Where(HasEstimatedDividendPayment)
            .Select(position => new OwnedDateCandidate<Position, LocalDate?>(
               position,
               DividendPaymentDateCalculator.GetNextEstimatedPaymentDate(
                  position.DividendSchedule,
                  position.DividendDate,
                  today)))
            .Where(candidate => candidate.PaymentDate.HasValue)
            .Select(candidate => new OwnedDateCandidate<Position, LocalDate>(
               candidate.Position,
               candidate.PaymentDate.Value))
            .ToList();

         // Min throws on an empty sequence, so an empty candidate list yields null instead. That
         // null then clears every position's marker below.
         LocalDate? earliestPaymentDate = candidates.Count == 0
            ? default(LocalDate?)
            : candidates.Min(candidate => candidate.PaymentDate);

         foreach (Position position in Model.Positions)
         {
            // ReferenceEquals ties a candidate to its own position, so two positions with the same
            // symbol are judged separately.
            bool isNextEstimatedDividendPayment = earliestPaymentDate.HasValue &&
               candidates.Any(candidate =>
                  ReferenceEquals(candidate.Position, position) &&
                  candidate.PaymentDate == earliestPaymentDate.Value);

            position.IsNextEstimatedDividendPayment = isNextEstimatedDividendPayment;
            position.IsNextEstimatedDividendPaymentToday =
               isNextEstimatedDividendPayment && earliestPaymentDate.Value == today;
            position.NextEstimatedDividendPaymentDate = isNextEstimatedDividendPayment
               ? earliestPaymentDate
               : default(LocalDate?);
         }
      }

      /// <summary>
      /// Only stock positions with a non-blank symbol and with both shares and monthly dividend per
      /// share above zero get an estimate. Zero or negative values exclude the position.
      /// </summary>
      private static bool HasEstimatedDividendPayment(Position position)
      {
         return position.QuoteType == QuoteProviderType.Stock &&
            !string.IsNullOrWhiteSpace(position.Symbol) &&
            position.Shares > 0m &&
            position.MonthlyDividendPerShare > 0m;
      }

      /// <summary>
      /// Covers the price, share and dividend properties checked for the allocation chart command.
      /// An empty name always triggers.
      /// </summary>
      private static bool ShouldRefreshPortfolioAllocationChartCommand(string propertyName)
      {
         return string.IsNullOrEmpty(propertyName) ||
            propertyName == nameof(Position.Symbol) ||
            propertyName == nameof(Position.PurchasePrice) ||
            propertyName == nameof(Position.CurrentPrice) ||
            propertyName == nameof(Position.PreviousClose) ||
            propertyName == nameof(Position.MonthlyDividendPerShare) ||
            propertyName == nameof(Position.DividendSchedule) ||
            propertyName == nameof(Position.QuoteType) ||
            propertyName == nameof(Position.Shares);
      }

      /// <summary>
      /// Under the default key, only Symbol, DividendSchedule and DividendDate changes re-sort.
      /// Under a column key, only that column or Symbol, the tiebreaker, does. An empty name always
      /// re-sorts.
      /// </summary>
      private bool ShouldRefreshPositionSort(string propertyName)
      {
         if (string.IsNullOrEmpty(propertyName))
         {
            return true;
         }

         if (string.Equals(_currentSortKey, DefaultPositionSortKey, StringComparison.Ordinal))
         {
            return propertyName == nameof(Position.Symbol) ||
               propertyName == nameof(Position.DividendSchedule) ||
               propertyName == nameof(Position.DividendDate);
         }

         return propertyName == _currentSortKey ||
            propertyName == nameof(Position.Symbol);
      }

      /// <summary>
      /// Turns an ascending comparer into a descending one by negating each result, so that
      /// PositionSorter can serve both directions.
      /// </summary>
      sealed class ReverseComparer : System.Collections.IComparer
      {
         private readonly System.Collections.IComparer comparer;

         public ReverseComparer(System.Collections.IComparer comparer)
         {
            this.comparer = comparer;
         }

         public int Compare(object x, object y)
         {
            return -comparer.Compare(x, y);
         }
      }

      private readonly DataModel Model;
      /// <summary>
      /// The collection that handlers were attached to, cleared once Dispose has detached them.
      /// </summary>
      private ObservableCollection<Position> _subscribedPositions;
      private ICollectionView _positionsView;
      private bool _disposed;
      /// <summary>
      /// False until the first SortPositions call. It keeps the constructor's sort from counting
      /// toward the direction toggle.
      /// </summary>
      private bool _hasColumnSort;
      /// <summary>
      /// Starts at the default key to match the constructor's initial sort, which
      /// ShouldRefreshPositionSort relies on before any click.
      /// </summary>
      private string _currentSortKey = DefaultPositionSortKey;
      private ListSortDirection _currentSortDirection = ListSortDirection.Ascending;
      /// <summary>
      /// A marker key, not a property name. ApplyPositionSort maps it to PositionSorter instead of
      /// a SortDescription.
      /// </summary>
      public const string DefaultPositionSortKey = "Default";
   }
}
