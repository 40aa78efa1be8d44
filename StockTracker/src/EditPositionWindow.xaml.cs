using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StockTracker;

/// <summary>
/// Add and edit dialog for one position. It changes only the view model's copy; the calling
/// command applies the copy to the model when ShowDialog returns true.
/// </summary>
public partial class EditPositionWindow : Window
{
    private readonly EditPositionWindowViewModel _viewModel;

    public EditPositionWindow(EditPositionWindowViewModel viewModel, DataModel model)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Enter presses OK without moving focus, so the focused box is written to the copy first.
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (!_viewModel.CanAccept)
        {
            return;
        }

        DialogResult = true;
    }
}
