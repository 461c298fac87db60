/*
 * Represents the canvas point an image offset is measured from as a horizontal and vertical
 * position pair, and maps it to and from string identifiers through one shared table; display
 * names come from a localization lookup keyed by that identifier, falling back to the identifier
 * itself.
 */
using Essential;
using DotNet = System.Windows.Media.Imaging;

namespace Print;

public enum OffsetBaseHorizontalPosition
{
    Left,
    Middle,
    Right,
}

public enum OffsetBaseVerticalPosition
{
    Top,
    Middle,
    Bottom,
}

/// <summary>
/// The point of the canvas that the image offset is measured from. The model JSON names the
/// allowed ones ("offsetBases") by identifier: topLeft, top, topRight, left, center, right,
/// bottomLeft, bottom, bottomRight.
/// </summary>
public readonly record struct OffsetBase(OffsetBaseHorizontalPosition HorizontalPosition, OffsetBaseVerticalPosition VerticalPosition)
{
    public static OffsetBase Center { get; } = new(OffsetBaseHorizontalPosition.Middle, OffsetBaseVerticalPosition.Middle);

    private static readonly (string Identifier, OffsetBase OffsetBase)[] identifiedOffsetBases =
    [
        ("topLeft", new(OffsetBaseHorizontalPosition.Left, OffsetBaseVerticalPosition.Top)),
        ("top", new(OffsetBaseHorizontalPosition.Middle, OffsetBaseVerticalPosition.Top)),
        ("topRight", new(OffsetBaseHorizontalPosition.Right, OffsetBaseVerticalPosition.Top)),
        ("left", new(OffsetBaseHorizontalPosition.Left, OffsetBaseVerticalPosition.Middle)),
        ("center", Center),
        ("right", new(OffsetBaseHorizontalPosition.Right, OffsetBaseVerticalPosition.Middle)),
        ("bottomLeft", new(OffsetBaseHorizontalPosition.Left, OffsetBaseVerticalPosition.Bottom)),
        ("bottom", new(OffsetBaseHorizontalPosition.Middle, OffsetBaseVerticalPosition.Bottom)),
        ("bottomRight", new(OffsetBaseHorizontalPosition.Right, OffsetBaseVerticalPosition.Bottom)),
    ];

    /// <summary>
    /// Returns null for a null or unknown identifier, because the cast to nullable makes
    /// FirstOrDefault yield null rather than a default struct; matching is case-sensitive.
    /// </summary>
    public static OffsetBase? FromIdentifier(string? identifier)
        => identifiedOffsetBases.Where(pair => pair.Identifier == identifier).Select(pair => (OffsetBase?)pair.OffsetBase).FirstOrDefault();

    public string Identifier
    {
        get
        {
            // Lambdas inside a struct member cannot capture this, so the value is copied to a
            // local first.
            var self = this;
            return identifiedOffsetBases.First(pair => pair.OffsetBase == self).Identifier;
        }
    }

    /// <summary>
    /// For example, Center looks up the key OffsetBase_center.
    /// </summary>
    public string LocalizedName => LocalizableTable.PrintModel["OffsetBase_" + Identifier] ?? Identifier;

    public override string ToString() => LocalizedName;
}
