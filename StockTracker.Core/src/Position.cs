using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using NodaTime;

namespace StockTracker;

/// <summary>
/// One holding of the portfolio. Stored values have public setters and are saved by
/// <see cref="SavedPositions"/>; computed values are read-only and are not saved.
/// </summary>
public class Position : INotifyPropertyChanged
{
    private const decimal SecondsPerYear = 365m * 24m * 60m * 60m;

    private string _symbol = string.Empty;
    private decimal _shares;
    private decimal _purchasePrice;
    private decimal _currentPrice;
    private decimal _previousClose;
    private decimal _monthlyDividendPerShare;
    private DividendPaymentSchedule _dividendSchedule = DividendPaymentSchedule.None;
    private LocalDate _dividendDate;
    private string _dividendHistoryUrl = string.Empty;
    private QuoteProviderType _quoteType = QuoteProviderType.Stock;
    private bool _isNextEstimatedDividendPayment;
    private bool _isNextEstimatedDividendPaymentToday;
    private LocalDate? _nextEstimatedDividendPaymentDate;

    public Position()
    {
    }

    public Position(Position other)
    {
        _symbol = other.Symbol;
        _shares = other.Shares;
        _purchasePrice = other.PurchasePrice;
        _currentPrice = other.CurrentPrice;
        _previousClose = other.PreviousClose;
        _monthlyDividendPerShare = other.MonthlyDividendPerShare;
        _dividendSchedule = other.DividendSchedule;
        _dividendDate = other.DividendDate;
        _dividendHistoryUrl = other.DividendHistoryUrl;
        _quoteType = other.QuoteType;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Creates a position from an import. The Schwab importer hands a monthly payer's amount per
    /// payment (a twelfth of the year) and every other payer's yearly amount.
    /// </summary>
    public static Position Create(
        string ticker,
        decimal costBasis,
        decimal shares,
        decimal annualDividendPerShare,
        DividendPaymentSchedule paymentSchedule,
        LocalDate lastExDividendDate,
        QuoteProviderType quoteProviderType)
    {
        return new Position
        {
            Symbol = ticker,
            PurchasePrice = costBasis,
            Shares = shares,
            MonthlyDividendPerShare = paymentSchedule == DividendPaymentSchedule.Monthly
                ? annualDividendPerShare
                : annualDividendPerShare / 12m,
            DividendSchedule = paymentSchedule,
            DividendDate = lastExDividendDate,
            QuoteType = quoteProviderType
        };
    }

    /// <summary>
    /// Converts the amount of one payment into a monthly amount; the inverse of
    /// <see cref="DividendPerShare"/>.
    /// </summary>
    public static decimal CalculateMonthlyDividend(decimal dividendAmountPerShare, DividendPaymentSchedule schedule)
    {
        return dividendAmountPerShare / MonthsBetweenPayments(schedule);
    }

    /// <summary>
    /// Irregular payers and those without a schedule are taken as paying once a year.
    /// </summary>
    private static int MonthsBetweenPayments(DividendPaymentSchedule schedule)
    {
        return schedule switch
        {
            DividendPaymentSchedule.Monthly => 1,
            DividendPaymentSchedule.Quarterly => 3,
            DividendPaymentSchedule.Semiannually => 6,
            _ => 12,
        };
    }

    public string Symbol
    {
        get => _symbol;
        set => Set(ref _symbol, value);
    }

    public decimal Shares
    {
        get => _shares;
        set => Set(ref _shares, value, [nameof(Value), nameof(CapitalGain), nameof(TodaysCapitalGain), nameof(YearlyDividend)]);
    }

    /// <summary>
    /// Price paid per share.
    /// </summary>
    public decimal PurchasePrice
    {
        get => _purchasePrice;
        set => Set(ref _purchasePrice, value, [nameof(CapitalGain), nameof(YieldOnCost)]);
    }

    public decimal CurrentPrice
    {
        get => _currentPrice;
        set => Set(ref _currentPrice, value, [nameof(Value), nameof(CapitalGain), nameof(TodaysCapitalGain), nameof(Yield)]);
    }

    public decimal PreviousClose
    {
        get => _previousClose;
        set => Set(ref _previousClose, value, [nameof(TodaysCapitalGain)]);
    }

    public decimal MonthlyDividendPerShare
    {
        get => _monthlyDividendPerShare;
        set => Set(ref _monthlyDividendPerShare, value, DividendNames);
    }

    public DividendPaymentSchedule DividendSchedule
    {
        get => _dividendSchedule;
        set => Set(ref _dividendSchedule, value, [nameof(DividendPerShare)]);
    }

    public LocalDate DividendDate
    {
        get => _dividendDate;
        set => Set(ref _dividendDate, value, [nameof(DividendDay), nameof(DividendQuarterMonth)]);
    }

    public string DividendHistoryUrl
    {
        get => _dividendHistoryUrl;
        set => Set(ref _dividendHistoryUrl, value);
    }

    public QuoteProviderType QuoteType
    {
        get => _quoteType;
        set => Set(ref _quoteType, value);
    }

    /// <summary>
    /// Moves the dividend date to this day of its month. Where that month is too short, the date
    /// moves back by whole payment intervals to a month of the cycle that has the day; it is
    /// clamped to the month's length only when no month of the cycle has it.
    /// </summary>
    [JsonIgnore]
    public int DividendDay
    {
        get => DividendDate.Day;
        set
        {
            var date = DividendDate;
            var interval = MonthsBetweenPayments(DividendSchedule);
            for (var step = 1; step < 12 / interval && value > CalendarSystem.Iso.GetDaysInMonth(date.Year, date.Month); step++)
            {
                date = date.PlusMonths(-interval);
            }

            DividendDate = DividendPaymentDateCalculator.CreateClampedDate(date.Year, date.Month, Math.Max(value, 1));
        }
    }

    /// <summary>
    /// Moves the dividend date to this month of the current quarter, keeping its day.
    /// </summary>
    [JsonIgnore]
    public QuarterMonth DividendQuarterMonth
    {
        get => DateUtils.QuarterMonthFromYearMonth(DividendDate.Month);
        set => DividendDate = DividendPaymentDateCalculator.CreateClampedDate(
            DateTime.Now.Year,
            DateUtils.YearMonthFromQuarterMonth(DateUtils.CurrentQuarter(), value),
            DividendDate.Day);
    }

    [JsonIgnore]
    public bool IsNextEstimatedDividendPayment
    {
        get => _isNextEstimatedDividendPayment;
        set => Set(ref _isNextEstimatedDividendPayment, value);
    }

    [JsonIgnore]
    public bool IsNextEstimatedDividendPaymentToday
    {
        get => _isNextEstimatedDividendPaymentToday;
        set => Set(ref _isNextEstimatedDividendPaymentToday, value);
    }

    [JsonIgnore]
    public LocalDate? NextEstimatedDividendPaymentDate
    {
        get => _nextEstimatedDividendPaymentDate;
        set => Set(ref _nextEstimatedDividendPaymentDate, value);
    }

    public decimal Value => Shares * CurrentPrice;

    public decimal CapitalGain => (CurrentPrice - PurchasePrice) * Shares;

    public decimal TodaysCapitalGain => (CurrentPrice - PreviousClose) * Shares;

    /// <summary>
    /// The amount of one payment.
    /// </summary>
    public decimal DividendPerShare => MonthlyDividendPerShare * MonthsBetweenPayments(DividendSchedule);

    public decimal YearlyDividendPerShare => MonthlyDividendPerShare * 12m;

    public decimal YearlyDividend => YearlyDividendPerShare * Shares;

    public decimal DividendPerSharePerSecond => YearlyDividendPerShare / SecondsPerYear;

    /// <summary>
    /// Yearly dividend over the current price, as a fraction; zero without a price.
    /// </summary>
    public decimal Yield => CurrentPrice > 0m ? YearlyDividendPerShare / CurrentPrice : 0m;

    /// <summary>
    /// Yearly dividend over the purchase price, as a fraction; zero without a price.
    /// </summary>
    public decimal YieldOnCost => PurchasePrice > 0m ? YearlyDividendPerShare / PurchasePrice : 0m;

    private static readonly string[] DividendNames =
    {
        nameof(DividendPerShare), nameof(YearlyDividendPerShare), nameof(YearlyDividend),
        nameof(DividendPerSharePerSecond), nameof(Yield), nameof(YieldOnCost)
    };

    /// <summary>
    /// Stores a changed value and raises its name and the names computed from it.
    /// </summary>
    private void Set<T>(ref T field, T value, string[] computed = null, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        foreach (var name in computed ?? [])
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
