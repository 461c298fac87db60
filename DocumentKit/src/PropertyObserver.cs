/*
 * Watches a dotted key path ("CurrentDocument.DeviceDescriptor", "DataContext.Canvas.Size_mm") or
 * a single dependency property of an owner, and calls back with the owner and the old and new end
 * value whenever that value changes. Each step may be a dependency property or a property of an
 * INotifyPropertyChanged object; a WPF binding follows the path, re-subscribes when an
 * intermediate object changes and listens through weak events, so the observed objects do not
 * keep the observer or its owner alive. The owner keeps the observer in a field. The value found
 * when the observer is made is not reported.
 */
using System.Windows;
using System.Windows.Data;

namespace DocumentKit;

public interface IPropertyObserver<out T> {
}

public class PropertyObserver<T> : DependencyObject, IPropertyObserver<T> where T : class {
    public delegate void PropertyChangedCallback(T sender, DependencyPropertyChangedEventArgs e);

    static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        "Value",
        typeof(object),
        typeof(PropertyObserver<T>),
        new PropertyMetadata(null, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => {
            ((PropertyObserver<T>)sender).ValueDidChange(e);
        })
    );

    readonly T Owner;
    readonly PropertyChangedCallback Callback;
    bool IsAttaching;

    public PropertyObserver(T owner, string keyPath, PropertyChangedCallback callback) : this(owner, new PropertyPath(keyPath), callback) {
    }

    public PropertyObserver(T owner, DependencyProperty property, PropertyChangedCallback callback) : this(owner, new PropertyPath(property), callback) {
    }

    PropertyObserver(T owner, PropertyPath path, PropertyChangedCallback callback) {
        Owner = owner;
        Callback = callback;
        IsAttaching = true;
        BindingOperations.SetBinding(this, ValueProperty, new Binding {
            Source = owner,
            Path = path,
            Mode = BindingMode.OneWay,
        });
        IsAttaching = false;
    }

    void ValueDidChange(DependencyPropertyChangedEventArgs e) {
        if (!IsAttaching) {
            Callback(Owner, e);
        }
    }
}
