/*
 * Converts between UTC times and inverted tick strings: DateTime.MaxValue.Ticks minus the time's
 * ticks, zero-padded to 19 digits, so later times give smaller strings that sort first.
 */
using System;

namespace Shared
{
  public static class InvertedTicks
  {
    //convert inverted ticks to date time
    public static DateTime DateTimeFromInvertedTicks(string invertedTicks)
    {
      return new DateTime(DateTime.MaxValue.Ticks - Int64.Parse(invertedTicks));
    }
    public static String InvertedTicksFromCurrentDateTime()
    {
      return string.Format("{0:D19}", DateTime.MaxValue.Ticks - DateTime.UtcNow.Ticks);
    }
    public static String InvertedTicksFromDateTime(DateTime utc)
    {
      return string.Format("{0:D19}", DateTime.MaxValue.Ticks - utc.Ticks);
    }

  }
}
