/*
 * Holds left and right pixel amounts as two mutable integers.
 */
namespace Print;

internal struct OverflownInset_px
{
    public int Left;
    public int Right;
}
