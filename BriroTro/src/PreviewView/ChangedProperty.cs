/*
 * Keys of the preview's "changed before layout" table (ChangedProperties): one instance per
 * property, compared by reference, carrying the value type of its old and new values.
 */
namespace BriroTro.PreviewView {

    interface IChangedProperty {
    }

    class ChangedProperty<ValueType>( string name ) : IChangedProperty {
        public string Name { get; } = name;
    }
}
