/*
 * Runs a handler with the source object each time that object raises PropertyChanged for one named
 * property; other property names are ignored.
 */
using System;
using System.ComponentModel;

namespace DocumentKit
{
    public static class NotifyPropertyChangedEx
    {
        public static void AddPropertyObservingHandler<T>(this T _this, string propertyName, Action<T> handler) where T : INotifyPropertyChanged
        {
            _this.PropertyChanged += new PropertyChangedEventHandler((object sender, PropertyChangedEventArgs e) => { if (e.PropertyName == propertyName) { handler(_this); } return; });
        }
    }
}
