/*
 * Contracts for objects whose values are read and written by string key, with notifications before
 * and after a key-path set.
 */
using System;

namespace Essential
{

    public interface IKeyValueSetNotified
    {
        void WillSetObjectForKeyPath(string keyPath, object value);
        void DidSetObjectForKeyPath(string keyPath, object value);
    }
    public interface IKeyValueCodable: IKeyValueSetNotified
    {
        object GetValue(String key);
        void SetValue(String key, Object value);
    }
}
