using System.Globalization;
using System.Windows;
using NodaTime;

namespace StockTracker;

/// <summary>
/// Shows a looked-up dividend pay date beside the position's current values and lets the user
/// adjust date, schedule and amount before applying them. ShowDialog returns true on Apply.
/// </summary>
public partial class DividendPayDateSuggestionWindow : Window
{
    private readonly Action _openSource;

    public DividendPayDateSuggestionWindow(
        string symbol,
        DividendPayDateLookupResult result,
        LocalDate currentDate,
        DividendPaymentSchedule currentSchedule,
        decimal currentDividendPerShare,
        string currentHistoryUrl,
        Action openSource)
    {
        InitializeComponent();
        _openSource = openSource;

        HeaderText.Text = $"Dividend pay date found for {symbol}";
        MessageText.Text = result.Message;
        CurrentDateText.Text = currentDate == default || currentDate == LocalDate.MinIsoValue
            ? "None"
            : currentDate.ToString("MM/dd/yyyy", CultureInfo.CurrentCulture);
        CurrentScheduleText.Text = currentSchedule.ToString();
        CurrentAmountText.Text = currentDividendPerShare.ToString("C4", CultureInfo.CurrentCulture);
        CurrentSourceText.Text = string.IsNullOrWhiteSpace(currentHistoryUrl) ? "None" : currentHistoryUrl;
        SuggestedSourceText.Text = result.SourceName;

        // The editable column starts at the suggestion; where the lookup found no schedule or
        // amount, the current one is offered instead.
        PayDatePicker.SelectedDate = result.PayDate?.ToDateTimeUnspecified();
        ScheduleComboBox.ItemsSource = Enum.GetValues<DividendPaymentSchedule>();
        ScheduleComboBox.SelectedItem = result.Schedule ?? currentSchedule;
        AmountTextBox.Text = (result.DividendAmountPerShare ?? currentDividendPerShare).ToString("0.####", CultureInfo.CurrentCulture);
    }

    public LocalDate? SelectedPayDate { get; private set; }

    public DividendPaymentSchedule? SelectedSchedule { get; private set; }

    /// <summary>
    /// The amount of one payment; null when the box was left empty, which keeps the current
    /// amount.
    /// </summary>
    public decimal? SelectedDividendAmountPerShare { get; private set; }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        NativeWindowTheme.UseDarkTitleBar(this);
    }

    private void OpenSource_Click(object sender, RoutedEventArgs e)
    {
        _openSource();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        decimal amount = 0m;
        bool hasAmount = !string.IsNullOrWhiteSpace(AmountTextBox.Text);
        if (!PayDatePicker.SelectedDate.HasValue ||
            (hasAmount && (!decimal.TryParse(AmountTextBox.Text, NumberStyles.Currency, CultureInfo.CurrentCulture, out amount) || amount < 0m)))
        {
            AppMessageWindow.ShowError(this, "Dividend Pay Date", "The suggestion could not be applied.", "Choose a pay date and enter the dividend of one payment per share, for example 0.25.");
            return;
        }

        SelectedPayDate = LocalDate.FromDateTime(PayDatePicker.SelectedDate.Value);
        SelectedSchedule = (DividendPaymentSchedule)ScheduleComboBox.SelectedItem;
        SelectedDividendAmountPerShare = hasAmount ? amount : null;
        DialogResult = true;
    }
}
