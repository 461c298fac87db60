/*
 * Multi-value converter that reports whether one bound value is a member of another bound
 * collection. The constructor flag decides which of the first two slots holds the collection.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;

namespace DocumentKit;

public partial class CollectionContainsConverter : IMultiValueConverter
{
	// [ 1:ObservableCollection<Whatever>, 2:Whatever, false  ] -> bool (contains)
	// [ 1:Whatever,   2:ObservableCollection<Whatever>, true ] -> bool (contains)
	public CollectionContainsConverter( bool collectionIsLast = false ) {
		CollectionIsLast = collectionIsLast;
	}

	private bool CollectionIsLast;

	public object Convert( object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture ) {
		// With CollectionIsLast false, values [list, x] checks list for x. A null or
		// non-enumerable collection slot gives false rather than throwing, and membership uses
		// each element's Equals.
		var collection = values[CollectionIsLast ? 1 : 0] as IEnumerable;
		return collection != null && collection.Cast<object>().Contains( values[CollectionIsLast ? 0 : 1] );
	}

	public object[] ConvertBack( object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture ) {
		throw new NotImplementedException();
	}
}
