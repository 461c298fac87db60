/*
 * Defines typed keys for preview properties and a helper that reads their changes from a
 * dictionary of untyped old/new pairs. TryGetChange looks up a ChangedProperty<T> key and casts
 * both stored values to T. Each static key is named after its own field through nameof.
 */
using Print;
using System.Windows;
////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
using System.Collections.Generic;

namespace BriroTro.PreviewView {

    static class ChangedProperties {

        /// <summary>
        /// The casts fail at run time if the stored objects are not of ValueType. A missing key
        /// yields (default, default) and false.
        /// </summary>
        public static bool TryGetChange<ValueType>( this Dictionary<IChangedProperty, (object oldValue, object newValue)> this_, ChangedProperty<ValueType> property, out (ValueType oldValue, ValueType newValue) value ) {
            if( this_.TryGetValue( property, out var result ) ) {
                value = ( (ValueType)result.oldValue, (ValueType)result.newValue );
                return true;
            }
            else {
                value = ( default, default );
                return false;
            }
        }

        ////////////////////////////////////////

        public static ChangedProperty<OriginalImage> Image = new( nameof( Image ) );
        public static ChangedProperty<int> ImageOrientation = new( nameof( ImageOrientation ) );

        public static ChangedProperty<Point> ImageOffset_mm = new( nameof( ImageOffset_mm ) );
        public static ChangedProperty<Size> ImageSizeForDisplay_mm = new( nameof( ImageSizeForDisplay_mm ) );

        public static ChangedProperty<int> ImageRepeatXCount = new( nameof( ImageRepeatXCount ) );
        public static ChangedProperty<int> ImageRepeatYCount = new( nameof( ImageRepeatYCount ) );

        public static ChangedProperty<Rect[]> SplittedImageSourceRects_mm = new( nameof( SplittedImageSourceRects_mm ) );
    }
}
