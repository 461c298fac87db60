/*
 * Converts string-keyed dictionaries to JSON and back, and reads typed values out of the
 * dictionaries that come back. Archive serializes with Json.NET and then returns either the JSON
 * text or its UTF-8 bytes, chosen by the descriptor's identifier. Unarchive reverses this by
 * decoding bytes when the descriptor is not the string one, then deserializing into the requested
 * type. Once deserialized, nested objects arrive as JObject and whole numbers as Int64, so the
 * KeyExtensions getters pass values through JsonValueCast to restore the type declared by a Key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BriroTro.Utilities
{
    public class DictionaryArchiver
    {
        /// <summary>
        /// A null dictionary yields default, which is null for both supported forms, rather than
        /// throwing. Serialization happens before the identifier is checked, so an unknown
        /// descriptor throws only after that work is done.
        /// </summary>
        public static T Archive<T>(Dictionary<string, object> dictionary, ArchivedObjectType.Descriptor<T> type)
        {
            if (dictionary == null)
            {
                return default;
            }

            var text = JsonConvert.SerializeObject(dictionary);
            if (type.Identifier == ArchivedObjectType.JsonString.Identifier)
            {
                // The cast goes through object because T is generic; it succeeds because the
                // JsonString descriptor fixes T as string.
                return (T)(object)text;
            }
            var bytes = (new UTF8Encoding()).GetBytes(text);
            if (type.Identifier == ArchivedObjectType.JsonUtf8Bytes.Identifier)
            {
                return (T)(object)bytes;
            }
            throw new Exception("DictionaryArchiver: Invalid ArchivedObjectType parameter!");
        }

        public static TReturn Unarchive<TReturn, TArchive>(TArchive obj, ArchivedObjectType.Descriptor<TArchive> type)
        {
            if (obj == null)
            {
                throw new Exception("Unarchived value is null.");
            }
            string text;
            // Any identifier other than JsonString is treated as the byte form, so the byte[] cast
            // below decides whether the input fits.
            if (type.Identifier == ArchivedObjectType.JsonString.Identifier)
            {
                text = (string)(object)obj;
            }
            else
            {
                text = (new UTF8Encoding()).GetString((byte[])(object)obj);
            }
            // Json.NET returns null for the JSON text null, which is reported here as a format
            // error.
            var dictionary = JsonConvert.DeserializeObject<TReturn>(text);
            if (dictionary == null)
            {
                throw new FileFormatException();
            }
            return dictionary;
        }

        public class ArchivedObjectType
        {
            public static Descriptor<string> JsonString = new Descriptor<string>("JsonString");
            public static Descriptor<byte[]> JsonUtf8Bytes = new Descriptor<byte[]>("JsonUtf8Bytes");

            public struct Descriptor<ValueType> : IComparer<Descriptor<ValueType>>
            {
                public string Identifier { get; }
                public Descriptor(string identifier)
                {
                    Identifier = identifier;
                }
                public int Compare(Descriptor<ValueType> x, Descriptor<ValueType> y)
                {
                    return x.Identifier.CompareTo(y.Identifier);
                }
            }
        }

        /// <summary>
        /// Strictly-typed key.
        /// </summary>
        public struct Key<TValue>
        {
            public string Name;

            public Key(string name)
            {
                Name = name;
            }

            public override string ToString()
            {
                return Name;
            }
        }
    }

    internal static class KeyExtensions
    {
        /// <summary>
        /// Fix the type of JSON from JObject to desired class.
        /// (or convert Int64 to Int32.)
        /// </summary>
        private static T JsonValueCast<T>(object value)
        {
            // A stored 5 comes back as Int64 5, so a Key<int> converts it with Convert.ToInt32 to
            // 5. Values outside the int range make Convert.ToInt32 throw OverflowException.
            if (value is JObject valObj)
            {
                return valObj.ToObject<T>();
            }
            else if (value is Int64 valInt64)
            {
                if ((typeof(T) == typeof(int)) || (typeof(T) == typeof(int?)))
                {
                    return (T)(object)Convert.ToInt32(valInt64);
                }
            }
            return (T)value;
        }

        public static T GetValue<T>(this Dictionary<string, object> dictionary, DictionaryArchiver.Key<T> key)
        {
            // The indexer throws KeyNotFoundException when the name is absent.
            var value = dictionary[key.Name];
            return JsonValueCast<T>(value);
        }

        /// <summary>
        /// Constraints alone cannot tell overloads apart, so these dummy parameter types give the
        /// class and struct versions of GetValueOrNull different signatures.
        /// </summary>
        public class RequireClass<T> where T : class { }
        public static T GetValueOrNull<T>(this Dictionary<string, object> dictionary, DictionaryArchiver.Key<T> key, RequireClass<T> _dummy = null)
            where T : class
        {
            var value = dictionary.GetValueOrNull(key.Name);
            // A missing or null entry returns null without attempting a cast.
            if (value == null)
            {
                return (T)null;
            }
            return JsonValueCast<T>(value);
        }

        public class RequireStruct<T> where T : struct { }
        public static T? GetValueOrNull<T>(this Dictionary<string, object> dictionary, DictionaryArchiver.Key<T> key, RequireStruct<T> _dummy = null)
            where T : struct
        {
            var value = dictionary.GetValueOrNull(key.Name);
            if (value == null)
            {
                return (T?)null;
            }
            // The T result converts implicitly to T?.
            return JsonValueCast<T>(value);
        }
    }
}
