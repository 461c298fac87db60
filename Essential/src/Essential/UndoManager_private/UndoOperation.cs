/*
 * One reversible change inside an undo group. PropertyUndoOperation keeps an object, a key path
 * and the value read there when it was registered, and ActionUndoOperation keeps a callback.
 * Perform applies the stored change, and UndoManager counts on that change registering its own
 * inverse to build the redo group. IsHeavy flags operations that hold much memory, so UndoManager
 * can limit them.
 */
using System;

namespace Essential.UndoManager_private
{
    internal abstract class UndoOperation
    {
        public bool IsHeavy;
        public UndoOperation(bool isHeavy) {
            IsHeavy = isHeavy;
        }
        public abstract void Perform();
    }
    internal interface IPropertyUndoOperation<out T>
    {
        T Target { get; }
        string PropertyKey { get; }
    }
    internal class PropertyUndoOperation<T> : UndoOperation, IPropertyUndoOperation<T> where T : class
    {
        public T Target { get; }
        public string PropertyKey { get; }
        public object Value;
        public PropertyUndoOperation(T target, string propertyKey, bool isHeavy) : base(isHeavy)
        {
            Target = target;
            PropertyKey = propertyKey;
            Value = ReflectorUtil.GetObjectForKeyPath(target, propertyKey);
            IsHeavy = isHeavy;
        }
        public override void Perform()
        {
            // The value is written by key path through the target's own setter (or the
            // IKeyValueCodable at the end of the path), so that the setter registers the inverse.
            Target.SetObjectForKeyPath(PropertyKey, Value);
        }
        public override string ToString() {
            return $"Operation ({PropertyKey} to {Value})";
        }
    }
    internal class ActionUndoOperation : UndoOperation
    {
        public Action Action;
        Guid Guid = Guid.NewGuid();
        public ActionUndoOperation(Action action, bool isHeavy) : base(isHeavy)
        {
            Action = action;
            IsHeavy = isHeavy;
        }
        public override void Perform()
        {
            Action();
        }
        public override string ToString()
        {
            return string.Format("Operation {0}", Guid);
        }
    }
}
