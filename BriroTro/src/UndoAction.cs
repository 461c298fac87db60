/*
 * The undoable actions of a print document. Each name is also the key suffix of its undo menu
 * title in the Main table: "PrintDocument_UndoActionName_<name>".
 */
namespace BriroTro;

public enum UndoAction
{
    resizingImage,
    resettingImageRepeatCount,
    resettingHorizontalImageSplit,
    changingDeviceSetting,
    changingImage,
    addingImage,
    deletingImage,
    changingBitmapConversionThreshold,
    changingBitmapExpansionLevel,
    changingPrinterModel,
    changingCanvas,
    changingTransportType,
    movingImage,
    changingOffsetBase,
    rotatingImage,
    flippingImage,
    changingImageRepeatXCount,
    changingImageRepeatYCount,
    changingImageRepeatXMargin,
    changingImageRepeatYMargin,
    changingMinimumSeparatedXMargin,
    changingMaximumBlackXLength,
    changingUsesMinimumSeparatedXMargin,
    changingUsesMaximumBlackXLength,
    changingAdditionalWhitespaceLength,
}
