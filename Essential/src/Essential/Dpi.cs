/*
 * A dots-per-inch value that compares and orders by its raw number, plus extensions that convert
 * between image pixels and millimetres at 25.4 mm per inch.
 */
using System.Diagnostics.CodeAnalysis;

namespace Essential;

#region DPI

public struct Dpi : IEquatable<Dpi>, IComparable<Dpi>
{
    public double RawValue;

    public Dpi(double rawValue)
    {
        RawValue = rawValue;
    }

    public override string ToString()
    {
        return $"{RawValue} dpi";
    }

    #region IEquatable

    public bool Equals([AllowNull] Dpi other)
    {
        return RawValue == other.RawValue;
    }

    #endregion

    #region IComparable

    public int CompareTo([AllowNull] Dpi other)
    {
        return RawValue.CompareTo(other.RawValue);
    }

    #endregion
}
#endregion
#region DPI Unit Conversion

public static class DpiDouble
{
    public static double ImagePxToMm(this Dpi self, int imagePx, bool round = true)
    {
        // Pixels divided by dpi give inches; for example, 300 px at 300 dpi is 1 inch, which is
        // 25.4 mm.
        double value = (imagePx / self.RawValue) * 25.4f;
        if (round)
        {
            // Rounds to one decimal place, so 12.345 mm becomes 12.3.
            value = Math.Round(value * 10) / 10;
        }
        return value;
    }
    public static int MmToImagePx(this Dpi self, double mm)
    {
        // The inverse conversion, rounded to whole pixels: 25.4 mm at 300 dpi gives 300 px.
        return (int)Math.Round(self.RawValue * (mm / 25.4f));
    }
}
#endregion
