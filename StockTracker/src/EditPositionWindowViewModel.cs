using System.ComponentModel;
using System.Runtime.CompilerServices;
using NodaTime;

namespace StockTracker;

/// <summary>
/// Holds the copy of a position that the add and edit dialog changes. The position handed in is
/// never touched; the command applies <see cref="Position"/> only when the dialog is confirmed.
/// </summary>
public class EditPositionWindowViewModel : INotifyPropertyChanged
{
    private decimal _dividendPerShare;

    public EditPositionWindowViewModel()
        : this(new Position(), "Add Position")
    {
    }

    public EditPositionWindowViewModel(Position position)
        : this(position, "Edit Position")
    {
    }

    private EditPositionWindowViewModel(Position position, string title)
    {
        Position = new Position(position);
        Title = title;
        _dividendPerShare = Position.DividendPerShare;
        Position.PropertyChanged += Position_PropertyChanged;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Title { get; }

    /// <summary>
    /// The edited copy.
    /// </summary>
    public Position Position { get; }

    public IReadOnlyList<QuoteProviderType> QuoteTypes { get; } = Enum.GetValues<QuoteProviderType>();

    public IReadOnlyList<DividendPaymentSchedule> DividendSchedules { get; } = Enum.GetValues<DividendPaymentSchedule>();

    /// <summary>
    /// The amount of one payment, kept as typed. The position stores a monthly amount, which is
    /// worked out from this and the schedule whenever either changes.
    /// </summary>
    public decimal DividendPerShare
    {
        get => _dividendPerShare;
        set
        {
            _dividendPerShare = value;
            Position.MonthlyDividendPerShare = Position.CalculateMonthlyDividend(value, Position.DividendSchedule);
            OnPropertyChanged();
        }
    }

    public DividendPaymentSchedule DividendSchedule
    {
        get => Position.DividendSchedule;
        set
        {
            Position.DividendSchedule = value;
            Position.MonthlyDividendPerShare = Position.CalculateMonthlyDividend(_dividendPerShare, value);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The dividend date as the date picker takes it. A position without a date (the default or
    /// the minimum date) shows an empty picker, and clearing the picker stores the default.
    /// </summary>
    public DateTime? DividendDate
    {
        get => Position.DividendDate == default || Position.DividendDate == LocalDate.MinIsoValue
            ? null
            : Position.DividendDate.ToDateTimeUnspecified();
        set
        {
            Position.DividendDate = value.HasValue ? LocalDate.FromDateTime(value.Value) : default;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// OK is refused while the symbol is empty.
    /// </summary>
    public bool CanAccept => !string.IsNullOrWhiteSpace(Position.Symbol);

    private void Position_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(Position.Symbol))
        {
            OnPropertyChanged(nameof(CanAccept));
        }
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
