namespace Essential;

/// <summary>
/// Tells whether the bit at the given index is 1 or not.
/// </summary>
public static class BitFlagExtension
{
    public static bool HasBitFlag(this byte self, int bitIndex)
    {
        return (self & (1 << bitIndex)) != 0;
    }

    public static bool HasBitFlag(this int self, int bitIndex)
    {
        return (self & (1 << bitIndex)) != 0;
    }
}
