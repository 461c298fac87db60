using Essential;
using Essential.LocalizedText;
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
