/*
 * One reversible change inside an undo group. PropertyUndoOperation keeps an object, a key path
 * and the value to write back, and ActionUndoOperation keeps a callback. Perform applies the
 * stored change, and UndoManager counts on that change registering its own inverse to build the
 * redo group. IsHeavy flags operations that hold much memory, so UndoManager can limit them.
 */
using System;

namespace DocumentKit.UndoManager_private
{
    internal abstract class UndoOperation
    {
        public bool IsHeavy;
        public UndoOperation(bool isHeavy) {
            IsHeavy = isHeavy;
        }
        public abstract void Perform();
    }
    internal class PropertyUndoOperation : UndoOperation
    {
        public object Target;
        public string PropertyKey;
        public object Value;
        public PropertyUndoOperation(object target, string propertyKey, object oldValue, bool isHeavy) : base(isHeavy)
        {
            Target = target;
            PropertyKey = propertyKey;
            Value = oldValue;
            IsHeavy = isHeavy;
        }
        public override void Perform()
        {
            // A target implementing IKeyValueCodable is written through that interface; any other
            // target goes through the general object form.
            var target = Target as IKeyValueCodable;
            if (target != null)
            {
                target.SetObjectForKeyPath(PropertyKey, Value);
            }
            else
            {
                Target.SetObjectForKeyPath(PropertyKey, Value);
            }
        }
        public override string ToString() {
            return $"Operation ({PropertyKey} to {Value})";
        }
    }
    internal class ActionUndoOperation : UndoOperation
    {
        public Action Action;
        Guid Guid;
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
