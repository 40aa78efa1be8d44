/*
 * Code-behind for the main window: it makes the injected view model the DataContext, saves and
 * restores window bounds and status-log height through vm.AppSettings, and asks for confirmation
 * before exiting with unsaved positions. Window_SourceInitialized runs once the native handle
 * exists, so it themes the title bar, hooks the window procedure to answer single-instance
 * activation messages, and restores the position; OnClosed removes that hook. Right-click on a
 * portfolio row is split across down, up and menu-closing handlers that share
 * pendingContextMenuItem, so a menu opens only when press and release land on the same row.
 * Status-area resizing is clamped during the drag and persisted when the drag ends.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;

namespace StockTracker;

public partial class MainWindow : Window
{
    /// <summary>
    /// Limits for the status log height, applied both while dragging and when restoring the stored
    /// height.
    /// </summary>
    private const double MinStatusAreaHeight = 72;
    private const double MaxStatusAreaHeight = 360;

    private readonly MainWindowViewModel vm;
    /// <summary>
    /// Kept only so OnClosed can remove the same hook that was added.
    /// </summary>
    private HwndSource? messageSource;
    /// <summary>
    /// Row that received the right-button press; it is cleared on release, when the menu closes, or
    /// when a handler gets a row without a menu.
    /// </summary>
    private System.Windows.Controls.ListViewItem? pendingContextMenuItem;

    public MainWindow(MainWindowViewModel viewModel)
    {
        InitializeComponent();

        vm = viewModel;
        DataContext = vm;

        // Must follow InitializeComponent, which creates StatusLogBorder.
        RestoreStatusAreaHeightFromSettings();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Runs before the confirmation, so bounds are written even when the exit is then
        // cancelled.
        SaveWindowPositionSettings();

        if (!vm.PositionsSaved)
        {
            MessageBoxResult result = AppMessageWindow.Confirm(
                owner: this,
                title: "Positions Not Saved",
                header: "Positions have not been saved.",
                message: "Exit without saving?",
                MessageBoxButton.OKCancel,
                primaryButtonText: "Exit Without Saving",
                secondaryButtonText: "Cancel Exit");

            if (result == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
            }
        }

        if (!e.Cancel)
        {
            // The view model is disposed only when closing proceeds; exceptions are swallowed so
            // they cannot block the close.
            try
            {
                vm.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }

    private void Window_SourceInitialized(object? sender, System.EventArgs e)
    {
        NativeWindowTheme.UseDarkTitleBar(this);
        RegisterSingleInstanceActivationHook();
        RestoreWindowPositionFromSettings();
    }

    protected override void OnClosed(System.EventArgs e)
    {
        messageSource?.RemoveHook(WndProc);
        messageSource = null;
        base.OnClosed(e);
    }

    private void RegisterSingleInstanceActivationHook()
    {
        // The hook needs a native handle; without one, activation messages from another instance
        // go unanswered.
        nint hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        messageSource = HwndSource.FromHwnd(hwnd);
        messageSource?.AddHook(WndProc);
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Every other message returns with handled still false, so WPF processes it normally.
        if (!SingleInstanceActivation.IsActivationMessage(msg))
        {
            return IntPtr.Zero;
        }

        SingleInstanceActivation.BringWindowToForeground(hwnd);
        Activate();
        handled = true;
        return IntPtr.Zero;
    }

    private void ListView_Portfolio_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The command gets the view model itself, not the row, so it depends on SelectedPosition
        // set by the preview mouse handlers.
        if (vm.OpenSymbolInBrowserCommand.CanExecute(vm))
        {
            vm.OpenSymbolInBrowserCommand.Execute(vm);
        }
    }

    private void PortfolioColumnHeader_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The sort key is the header's Tag; headers without a non-blank string Tag do nothing.
        if (sender is System.Windows.Controls.GridViewColumnHeader header
            && header.Tag is string sortKey
            && !string.IsNullOrWhiteSpace(sortKey))
        {
            vm.SortPositions(sortKey);
        }
    }

    private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListViewItem item
            || item.DataContext is not Position position)
        {
            return;
        }

        if (!item.IsSelected)
        {
            item.IsSelected = true;
        }

        // Set explicitly so the view model sees the clicked row at once, rather than waiting on
        // selection binding.
        vm.SelectedPosition = position;
    }

    private void ListViewItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListViewItem item
            || item.ContextMenu is null)
        {
            pendingContextMenuItem = null;
            return;
        }

        if (item.DataContext is Position position)
        {
            if (!item.IsSelected)
            {
                item.IsSelected = true;
            }

            vm.SelectedPosition = position;
        }

        pendingContextMenuItem = item;
        // Handling the press stops further processing of it; the menu is opened by hand on release
        // instead.
        e.Handled = true;
    }

    private void ListViewItem_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListViewItem item
            || item.ContextMenu is null)
        {
            pendingContextMenuItem = null;
            return;
        }

        // A release on a different row than the press opens nothing and leaves the pending row as
        // it is.
        if (!ReferenceEquals(pendingContextMenuItem, item))
        {
            return;
        }

        pendingContextMenuItem = null;
        e.Handled = true;
        // Anchors the menu to this row before opening it.
        item.ContextMenu.PlacementTarget = item;
        item.ContextMenu.IsOpen = true;
    }

    private void ListViewItem_ContextMenuClosing(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListViewItem item
            || item.DataContext is not Position position)
        {
            pendingContextMenuItem = null;
            return;
        }

        pendingContextMenuItem = null;
        // If a menu command removed the position, the stale row is not reselected.
        if (!vm.Positions.Contains(position))
        {
            return;
        }

        if (!item.IsSelected)
        {
            item.IsSelected = true;
        }

        vm.SelectedPosition = position;
    }

    private void OnTextBlockUpdated(object sender, DataTransferEventArgs e)
    {
        // Fires when bound text updates, keeping the newest status line in view.
        scroller.ScrollToEnd();
    }

    private void StatusAreaResizeThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Height is NaN until first set, so the first drag starts from ActualHeight.
        double currentHeight = IsValidWindowDimension(StatusLogBorder.Height)
            ? StatusLogBorder.Height
            : StatusLogBorder.ActualHeight;

        // The cap leaves 260 pixels for the rest of the window. Example: ActualHeight 500 gives
        // min(360, 240) = 240; ActualHeight 300 gives 40, raised to 72, so the range collapses to
        // 72.
        double maximumHeight = Math.Max(
            MinStatusAreaHeight,
            Math.Min(MaxStatusAreaHeight, ActualHeight - 260));

        // Dragging upward gives a negative VerticalChange, so the area grows: 112 - (-20) = 132.
        double newHeight = Math.Clamp(
            currentHeight - e.VerticalChange,
            MinStatusAreaHeight,
            maximumHeight);

        StatusLogBorder.Height = newHeight;
        // Kept in memory on every delta; it is written out only in DragCompleted.
        vm.AppSettings.StatusAreaHeight = newHeight;
    }

    private void StatusAreaResizeThumb_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        vm.AppSettings.WriteSettings();
    }

    private void SaveWindowPositionSettings()
    {
        // Minimized is saved as Normal so the next start is not minimized.
        WindowState stateToSave = WindowState == WindowState.Minimized
            ? WindowState.Normal
            : WindowState;

        // When maximized, Left, Top and actual sizes describe the maximized frame, so
        // RestoreBounds supplies the normal-state rectangle.
        Rect boundsToSave = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;

        // Invalid bounds, such as Rect.Empty with its infinite sizes, keep the previously stored
        // values, but the state is still written.
        if (IsValidWindowBounds(boundsToSave))
        {
            vm.AppSettings.MainWinTop = boundsToSave.Top;
            vm.AppSettings.MainWinLeft = boundsToSave.Left;
            vm.AppSettings.MainWinWidth = boundsToSave.Width;
            vm.AppSettings.MainWinHeight = boundsToSave.Height;
        }

        vm.AppSettings.MainWinState = stateToSave.ToString();
        vm.AppSettings.WriteSettings();
    }

    private void RestoreWindowPositionFromSettings()
    {
        try
        {
            double top = vm.AppSettings.MainWinTop;
            double left = vm.AppSettings.MainWinLeft;
            double width = vm.AppSettings.MainWinWidth;
            double height = vm.AppSettings.MainWinHeight;

            // Both coordinates at -1 mean no stored position.
            if (top == -1 && left == -1)
            {
                CenterWindowOnScreen();
                return;
            }

            if (IsValidWindowDimension(width))
            {
                Width = width;
            }

            if (IsValidWindowDimension(height))
            {
                Height = height;
            }

            // The check uses the resulting Width and Height, which keep their prior values when
            // the stored sizes were invalid.
            if (!IsWindowOnVirtualScreen(new Rect(left, top, Width, Height)))
            {
                CenterWindowOnScreen();
                return;
            }

            Top = top;
            Left = left;

            // Only Maximized is reapplied; a saved Minimized state cannot occur, because saving
            // maps it to Normal.
            if (Enum.TryParse<WindowState>(vm.AppSettings.MainWinState, out WindowState state)
                && state == WindowState.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }
        catch (Exception)
        {
            // Any failure while reading or applying settings falls back to centering.
            CenterWindowOnScreen();
        }
    }

    private void RestoreStatusAreaHeightFromSettings()
    {
        double storedHeight = vm.AppSettings.StatusAreaHeight;

        // Example: stored 500 becomes 360; stored 0 or NaN becomes the 112 default. The result is
        // written back so settings hold a usable value.
        double height = IsValidWindowDimension(storedHeight)
            ? Math.Clamp(storedHeight, MinStatusAreaHeight, MaxStatusAreaHeight)
            : 112;

        StatusLogBorder.Height = height;
        vm.AppSettings.StatusAreaHeight = height;
    }

    private static bool IsValidWindowBounds(Rect bounds)
    {
        return IsFinite(bounds.Top)
               && IsFinite(bounds.Left)
               && IsValidWindowDimension(bounds.Width)
               && IsValidWindowDimension(bounds.Height);
    }

    private static bool IsValidWindowDimension(double value)
    {
        return IsFinite(value) && value > 0;
    }

    private static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private static bool IsWindowOnVirtualScreen(Rect bounds)
    {
        Rect virtualScreen = new Rect(
            SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth,
            SystemParameters.VirtualScreenHeight);

        // Intersect changes only this local copy. A window showing less than 40 by 40 pixels on
        // the virtual screen counts as off-screen.
        bounds.Intersect(virtualScreen);
        return !bounds.IsEmpty && bounds.Width >= 40 && bounds.Height >= 40;
    }

    private void CenterWindowOnScreen()
    {
        double primaryWidth = SystemParameters.PrimaryScreenWidth;
        double primaryHeight = SystemParameters.PrimaryScreenHeight;

        double windowWidth = Width;
        double windowHeight = Height;

        // Centers on the primary screen. Example: screen width 1920 with window width 1000 gives
        // Left = 960 - 500 = 460.
        Left = (primaryWidth / 2) - (windowWidth / 2);
        Top = (primaryHeight / 2) - (windowHeight / 2);
    }
}
