/*
 * Holds one undo step: a name for menus and its operations, newest on top. It also records whether
 * replaying it returns to the saved state, and whether it holds a heavy operation.
 */
using System.Collections.Generic;

namespace Essential.UndoManager_private
{
    internal class UndoGroup
    {
        public UndoGroup(string name)
        {
            IsHeavy = false;
            Name = name;
        }

        public string Name;

        public bool IsHeavy { get; private set; }

        public void CloseGroup() {
            foreach(var operation in Operations) {
                if (operation.IsHeavy) {
                    IsHeavy = true;
                    return;
                }
            }
        }

        public bool IsSaved { get; set; } = false;
        public Stack <UndoOperation> Operations = new Stack<UndoOperation>();
    }
}
