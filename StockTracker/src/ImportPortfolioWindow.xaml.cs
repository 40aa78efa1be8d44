using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace StockTracker;

/// <summary>
/// Import dialog; ShowDialog returns true when positions were applied to the model.
/// </summary>
public partial class ImportPortfolioWindow : Window
{
    private readonly ImportPortfolioWindowViewModel _viewModel;

    public ImportPortfolioWindow(ImportPortfolioWindowViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = _viewModel.SelectedImporter.Format.FileDialogFilter
        };
        if (!openFileDialog.ShowDialog(this).GetValueOrDefault())
        {
            return;
        }

        try
        {
            _viewModel.Load(openFileDialog.FileName);
        }
        catch (Exception ex)
        {
            // A file the format cannot read is reported here and the dialog stays open for another
            // choice.
            Trace.WriteLine(ex);
            AppMessageWindow.ShowError(this, "Import Positions", "The file could not be imported.", ex.Message);
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = _viewModel.Apply();
    }
}
