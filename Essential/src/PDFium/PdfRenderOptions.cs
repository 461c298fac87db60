/*
 * Bit flags that combine into one render options value, for example ContainAnnotations | Grayscale
 * gives 0x09. ReverseByteOrder, at 0x10, sits out of numeric order among the members.
 */
using System;

namespace PDFium
{
    [Flags]
    public enum PdfRenderOptions
    {
        None = 0,
        ContainAnnotations = 0x01,
        OptimizeTextForLCDDisplay = 0x02,
        DisableSystemNativeTextOutput = 0x04,
        Grayscale = 0x08,
        OutputsDebugInfo = 0x80,
        DisableExceptions = 0x100,
        LimitImageCacheSize = 0x200,
        ForceHalftoneForImageStretching = 0x400,
        OptimizeForPrinting = 0x800,
        ReverseByteOrder = 0x10,
        DisableAntialiasForTexts = 0x1000,
        DisableAntialiasForImages = 0x2000,
        DisableAntialiasForPaths = 0x4000
    }
}
