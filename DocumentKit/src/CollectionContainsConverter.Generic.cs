/*
 * Tells a multi-binding whether one bound element is in a bound collection, and yields a boxed
 * bool.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Globalization;
using System.Collections.Generic;

namespace DocumentKit
{
    public class CollectionContainsConverter<ValueType> : IMultiValueConverter
          where ValueType : class
    {
        /// <summary>
        /// Passing false means values[0] is the collection and values[1] the element; passing true
        /// swaps them.
        /// </summary>
        public CollectionContainsConverter(bool collectionIsLast = false)
        {
            CollectionIsLast = collectionIsLast;
        }
        public object Convert(object[] values, System.Type targetType, object parameter, CultureInfo culture)
        {
            IEnumerable<ValueType> collection = (IEnumerable<ValueType>)values[CollectionIsLast ? 1 : 0];
            // The element is read with as, so an item of another type is looked up as null,
            // whereas a collection of the wrong type throws on the cast.
            ValueType element = values[CollectionIsLast ? 0 : 1] as ValueType;
            return collection != null ? collection.Contains<ValueType>(element) : false;
        }
        public object[] ConvertBack(object value, System.Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

       private bool CollectionIsLast;
    }
}
