namespace StockTracker.Core;

/// <summary>
/// A date paired with the item it belongs to, such as a holding and its next payment date.
/// </summary>
public sealed class OwnedDateCandidate<TOwner, TDate>
{
    public OwnedDateCandidate(TOwner position, TDate paymentDate)
    {
        Position = position;
        PaymentDate = paymentDate;
    }

    public TOwner Position { get; }

    public TDate PaymentDate { get; }
}
