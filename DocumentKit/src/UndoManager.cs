/*
 * Records undo steps as groups of operations, replays them and keeps a redo history. Callers open
 * a group with GroupAndRegister or a RegisterSingleUndoOperation helper, then register either a
 * property's old value or an action inside it. Nested groups fold into the outermost one, which is
 * pushed on a stack when it closes. Undo pops a group and performs its operations inside a new
 * group, so the changes they cause register their own inverses and that group lands on the redo
 * stack; Redo mirrors this. Closing a group also merges rapid repeats, limits heavy groups and
 * carries the saved-state mark.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using DocumentKit.UndoManager_private;

namespace DocumentKit
{
    public delegate void StackChangedHandler();
    public class UndoManager : INotifyPropertyChanged_Plus
    {
        /// <summary>
        /// Depth of open groups. At 0 no group is open and a registration throws.
        /// </summary>
        private int _currentLevel;

        /// <summary>
        /// The outermost open group. Every nested group adds to it, and it is null between groups.
        /// </summary>
        private UndoGroup _currentTopGroup;
        /// <summary>
        /// Number of active DisableRegistrationAndPerform calls. While it is above zero, nothing is
        /// recorded.
        /// </summary>
        private int disableLevel;

        /// <summary>
        /// Raised after a non-empty outermost group is pushed on a stack, or merged away.
        /// </summary>
        public event StackChangedHandler StackChanged;

        /// <summary>
        /// Wraps one property registration in its own group, so it becomes a single undo step. The
        /// step takes this name unless an enclosing group already has one.
        /// </summary>
        public void RegisterSingleUndoOperation(object target, string name, string propertyKey, object oldValue, bool isHeavy = false)
        {
            GroupAndRegister(name, () =>
            {
                RegisterUndoOperation(target, propertyKey, oldValue, isHeavy);
            }
            );
        }
        public void RegisterSingleUndoOperation(string name, Action action, bool isHeavy = false)
        {
            GroupAndRegister(name, () =>
            {
                RegisterUndoOperation(action, isHeavy);
            }
            );
        }
        /// <summary>
        /// Records that propertyKey on target held oldValue, to be written back on undo.
        /// </summary>
        public void RegisterUndoOperation(object target, string propertyKey, object oldValue, bool isHeavy = false)
        {
            if (disableLevel <= 0) {
                if (_currentLevel == 0) {
                    throw new Exception("No group for register undo operation.");
                }
                // If the group's most recent operation is for the same target and key, the new one
                // is dropped, so consecutive changes keep the earliest old value. Setting X from 1
                // to 2 to 3 in one group stores 1, and undo restores 1.
                if (_currentTopGroup.Operations.Count > 0) {
                    var lastOperation = _currentTopGroup.Operations.Peek() as PropertyUndoOperation;
                    if (lastOperation != null) {
                        if (lastOperation.Target == target && lastOperation.PropertyKey == propertyKey) {
                            return;
                        }
                    }
                }
                var operation = new PropertyUndoOperation(target, propertyKey, oldValue, isHeavy);
                // While undoing, the group being built becomes the redo group. Undo performs
                // operations newest first, so each new inverse is slid under those already there.
                // This stacks them in the order of the original operations, which Redo relies on
                // when it replays from the bottom.
                if (IsUndoing)
                {
                    var pushBack = _currentTopGroup.Operations.ToArray();
                    _currentTopGroup.Operations.Clear();
                    _currentTopGroup.Operations.Push(operation);
                    foreach (var op in pushBack.Reverse()) {
                        _currentTopGroup.Operations.Push(op);
                    }
                } else {
                    _currentTopGroup.Operations.Push(operation);
                }
            }
        }
        /// <summary>
        /// Like the property overload but stores an undo action, with no dropping of repeats. The
        /// same bottom insertion applies while undoing.
        /// </summary>
        public void RegisterUndoOperation(Action action, bool isHeavy = false)
        {
            if (disableLevel <= 0) {
                if (_currentLevel == 0) {
                    throw new Exception("No group for register undo operation.");
                }
                var operation = new ActionUndoOperation( action,isHeavy);
                if (IsUndoing)
                {
                    var pushBack = _currentTopGroup.Operations.ToArray();
                    _currentTopGroup.Operations.Clear();
                    _currentTopGroup.Operations.Push(operation);
                    foreach (var op in pushBack.Reverse())
                    {
                        _currentTopGroup.Operations.Push(op);
                    }
                }
                else
                {
                    _currentTopGroup.Operations.Push(operation);
                }
            }
        }
     
        /// <summary>
        /// Runs handler with recording switched off. The counter lets calls nest.
        /// </summary>
        public void DisableRegistrationAndPerform(Action handler) {
            disableLevel++;
            handler();
            disableLevel--;
        }
        /// <summary>
        /// Everything handler registers, including through nested GroupAndRegister calls, ends up
        /// in one undo step.
        /// </summary>
        public void GroupAndRegister(string name, Action handler) {
            BeginGrouping(name);
            handler();
            EndGrouping();
        }
        private void BeginGrouping(string name) {
            // A new outermost group for a fresh edit clears the redo history, because redo steps
            // no longer fit after a new change. Undo and Redo open groups too and must keep that
            // history.
            if (_currentLevel == 0) {
                if (!IsUndoing && !IsRedoing) {
                    RedoGroupsStack.Clear();
                    PropertyDidChangeForKey("RedoMenuTitle");
                    PropertyDidChangeForKey("CanRedo");
                }
                _currentTopGroup = new UndoGroup(name);
                _currentLevel = 1;
            } else {
                _currentLevel++;
                // A nested group supplies the name only when the outer group has none.
                if (_currentTopGroup.Name == null) {
                    _currentTopGroup.Name = name;
                }
            }
        }
        /// <summary>
        /// Largest number of heavy groups kept on the undo stack. Values below 1 are raised to 1.
        /// </summary>
        public int HeavyOperationMaxCount {
            get {
                return _heavyOperationMaxCount;
            }
            set {
                if (value < 1) {
                    value = 1;
                }
                if (_heavyOperationMaxCount != value) {
                    var oldValue = _heavyOperationMaxCount;
                    _heavyOperationMaxCount = value;
                }
            }
        }
        int _heavyOperationMaxCount = 2;

        private void EndGrouping() {
            if (_currentLevel == 0) {
                throw new Exception("UndoManager: Too many close operations!");
            }
            // Only closing the outermost group finishes the step; inner closes just lower the
            // depth. An empty group is thrown away without touching the stacks.
            if (_currentLevel == 1) {
                if (_currentTopGroup.Operations.Count > 0) {

                    var now = DateTime.Now;
                    var skip = false;
                    // A fresh edit merges into the previous step when it closes less than 0.5 s
                    // after the last group closed, and both groups hold one property operation on
                    // the same target and key. The new group is then dropped, so quick edits 10 to
                    // 11 to 12 in separate groups undo straight back to 10. LastOperationTime is
                    // updated even on a merge, so a chain keeps merging while each gap stays under
                    // 0.5 s. No merge happens while the current state is the saved one, so the
                    // first edit after a save is its own step and clears the saved flag.
                    if (!IsUndoing && !IsRedoing && !IsCurrentStateSaved)
                    {
                        if (LastOperationTime.HasValue)                         {
                            if ((now - LastOperationTime.Value).TotalSeconds < 0.5                                     && _currentTopGroup.Operations.Count == 1                                      && UndoGroupsStack.Count > 0)
                            {
                                var topGroup = UndoGroupsStack.Peek();
                                if (topGroup.Operations.Count == 1)
                                {
                                    var opA = _currentTopGroup.Operations.First() as PropertyUndoOperation;
                                    if (opA != null)
                                    {
                                        var opB = topGroup.Operations.First() as PropertyUndoOperation;
                                        if (opB != null)
                                        {
                                            if (opA.Target == opB.Target && opA.PropertyKey == opB.PropertyKey)
                                            {
                                                skip = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (!skip) {
                        _currentTopGroup.CloseGroup();
                        if (!IsUndoing && !IsRedoing)
                        {
                            // When a new heavy group arrives outside undo and redo, the stack is
                            // walked from the top. At the HeavyOperationMaxCount-th heavy group,
                            // that group and everything below it are dropped, so at most that many
                            // heavy groups remain once the new one is pushed. With the default 2
                            // and L, H1, L, H2, H3 from the top, H2 is found at index 3, and only
                            // L, H1, L are kept.
                            if (_currentTopGroup.IsHeavy)
                            {
                                int? heavyItemToBeRemoved = null;
                                var heavyIndex = 0;
                                var allIndex = 0;
                                foreach (var group in UndoGroupsStack)
                                {
                                    if (group.IsHeavy)
                                    {
                                        heavyIndex += 1;
                                        if (heavyIndex == _heavyOperationMaxCount)
                                        {
                                            heavyItemToBeRemoved = allIndex;
                                            break;
                                        }
                                    }
                                    allIndex += 1;
                                }
                                if (heavyItemToBeRemoved.HasValue)
                                {
                                    var newItems = new UndoGroup[heavyItemToBeRemoved.Value];
                                    // ToArray lists the stack from the top, so the first n items
                                    // are the newest. Pushing them back in reverse rebuilds the
                                    // same order.
                                    Array.Copy(UndoGroupsStack.ToArray(), newItems, heavyItemToBeRemoved.Value);

                                    UndoGroupsStack.Clear();
                                    foreach (var g in newItems.Reverse())
                                    {
                                        UndoGroupsStack.Push(g);
                                    }
                                }
                            }
                        }
                        // The group records whether the state before it was the saved one, and
                        // afterwards the current state counts as unsaved. While undoing, the
                        // finished group holds inverses and goes to the redo stack; otherwise,
                        // including during redo, it goes to the undo stack.
                        _currentTopGroup.IsSaved = IsCurrentStateSaved;
                        IsCurrentStateSaved = false;
                        (IsUndoing ? RedoGroupsStack : UndoGroupsStack).Push(_currentTopGroup);
                    }
                    LastOperationTime = now;
                    PropertyDidChangeForKey("UndoMenuTitle");
                    PropertyDidChangeForKey("CanUndo");
                    PropertyDidChangeForKey("RedoMenuTitle");
                    PropertyDidChangeForKey("CanRedo");
                    StackChanged?.Invoke();
                }
                _currentTopGroup = null;
                _currentLevel = 0;
            } else {
                _currentLevel--;
            }
        }

        public void Undo()
        {
            if (_currentLevel > 0)
            {
                throw new Exception("Undo while editing undo manager.");
            }
            if (UndoGroupsStack.Count > 0)
            {
                // IsUndoing routes the group below to the redo stack. It also stops that group
                // from clearing redo history, merging or limiting heavy groups.
                IsUndoing = true;
               
                var group = UndoGroupsStack.Pop();
                BeginGrouping(group.Name);
                // A stack enumerates from the top, so operations are undone newest first.
                foreach (var operation in group.Operations)
                {
                    operation.Perform();
                }
                EndGrouping();
                // Going back to the state before a group that was recorded as saved marks the
                // document saved again: save, edit, undo leaves IsCurrentStateSaved true.
                if (group.IsSaved)
                {
                    IsCurrentStateSaved = true;
                }
                // Clearing the time keeps the next edit from merging into a step that was on the
                // stack before this undo.
                LastOperationTime = null;
                IsUndoing = false;
            }
        }
        public void Redo()
        {
            if (_currentLevel > 0)
            {
                throw new Exception("Redo while editing undo manager.");
            }
            if (RedoGroupsStack.Count > 0)
            {
                IsRedoing = true;

                var group = RedoGroupsStack.Pop();
                BeginGrouping(group.Name);
                // Replaying bottom first repeats the edits in their original order.
                foreach (var operation in group.Operations.ToArray().Reverse())
                {
                    operation.Perform();
                }
                EndGrouping();
                if (group.IsSaved)
                {
                    IsCurrentStateSaved = true;
                }
                LastOperationTime = null;
                IsRedoing = false;
            }
        }

        /// <summary>
        /// Empties both histories and leaves the saved flag as it is.
        /// </summary>
        public void ClearAllOperations()
        {
            if (_currentLevel > 0)
            {
                throw new Exception("Clear while editing undo manager.");
            }
            UndoGroupsStack.Clear();
            PropertyDidChangeForKey("UndoMenuTitle");
            PropertyDidChangeForKey("CanUndo");
            RedoGroupsStack.Clear();
            PropertyDidChangeForKey("RedoMenuTitle");
            PropertyDidChangeForKey("CanRedo");
            LastOperationTime = null;
        }

        /// <summary>
        /// Makes the current state the saved one and clears every group's flag, so only steps
        /// recorded from now on can lead back to it.
        /// </summary>
        public void MarkCurrentStateAsSaved()
        {
            IsCurrentStateSaved = true;
            foreach (var g in UndoGroupsStack)
            {
                g.IsSaved = false;
            }
            foreach (var g in RedoGroupsStack)
            {
                g.IsSaved = false;
            }
        }

        public bool IsUndoing {
            get; private set;
        }
        public bool IsRedoing
        {
            get; private set;
        }
        public bool CanUndo
        {
            get
            {
                return UndoGroupsStack.Count > 0;
            }
        }
        public bool CanRedo
        {
            get
            {
                return RedoGroupsStack.Count > 0;
            }
        }
        public bool IsCurrentStateSaved {
            get {
                return _isCurrentStateSaved;
            }
            private set {
                _isCurrentStateSaved = value;
                PropertyDidChangeForKey("IsCurrentStateSaved");
            }
        }
        bool _isCurrentStateSaved = true;
        public static string DefaultUndoMenuTitle => LocalizableTable.DocumentKit["UndoManager.UndoMenuTitle.Default"];
        public static string DefaultRedoMenuTitle => LocalizableTable.DocumentKit["UndoManager.RedoMenuTitle.Default"];
        /// <summary>
        /// Puts the top undo group's name into a localized format. It falls back to the default
        /// title when the stack is empty or the group has no name.
        /// </summary>
        public string UndoMenuTitle {
            get {
                if (UndoGroupsStack.Count == 0) {
                    return DefaultUndoMenuTitle;
                }
                var name = UndoGroupsStack.Peek().Name;
                if (name == null) {
                    return DefaultUndoMenuTitle;
                } else {
                    return String.Format(LocalizableTable.DocumentKit["UndoManager.UndoMenuTitle.Format"], name);
                }
            }
        }
        /// <summary>
        /// Same rule, applied to the top redo group.
        /// </summary>
        public string RedoMenuTitle {
            get {
                if (RedoGroupsStack.Count == 0) {
                    return DefaultRedoMenuTitle;
                }
                var name = RedoGroupsStack.Peek().Name;
                if (name == null) {
                    return DefaultRedoMenuTitle;
                } else {
                    return String.Format(LocalizableTable.DocumentKit["UndoManager.RedoMenuTitle.Format"], name);
                }
            }
        }
        public static string DefaultUndoToolTip => LocalizableTable.DocumentKit["UndoManager.UndoToolTip.Default"];
        public static string DefaultRedoToolTip => LocalizableTable.DocumentKit["UndoManager.RedoToolTip.Default"];
        /// <summary>
        /// The tooltip reads the same stack top as the menu title, so it is listed as depending on
        /// it.
        /// </summary>
        protected string[] KeysForValuesAffectingUndoToolTip => new string[] { "UndoMenuTitle" };
        public string UndoToolTip {
            get {
                if (UndoGroupsStack.Count == 0) {
                    return DefaultUndoToolTip;
                }
                var name = UndoGroupsStack.Peek().Name;
                if (name == null) {
                    return DefaultUndoToolTip;
                } else {
                    return String.Format(LocalizableTable.DocumentKit["UndoManager.UndoToolTip.Format"], name);
                }
            }
        }
        protected string[] KeysForValuesAffectingRedoToolTip => new string[] { "RedoMenuTitle" };
        public string RedoToolTip {
            get {
                if (RedoGroupsStack.Count == 0) {
                    return DefaultRedoToolTip;
                }
                var name = RedoGroupsStack.Peek().Name;
                if (name == null) {
                    return DefaultRedoToolTip;
                } else {
                    return String.Format(LocalizableTable.DocumentKit["UndoManager.RedoToolTip.Format"], name);
                }
            }
        }


        /// <summary>
        /// The top of each stack is the step Undo or Redo applies next.
        /// </summary>
        Stack<UndoGroup> UndoGroupsStack = new Stack<UndoGroup>();
        Stack<UndoGroup> RedoGroupsStack = new Stack<UndoGroup>();

  
        /// <summary>
        /// Step names used for each kind of collection change.
        /// </summary>
        public struct CollectionChangedUndoNames
        {
            public string Add;
            public string Move;
            public string Remove;
            public string Replace;
        }

        /// <summary>
        /// Close time of the last non-empty outermost group. It is null after undo, redo or
        /// clearing, so no merge reaches across them.
        /// </summary>
        DateTime? LastOperationTime = null;
        /// <summary>
        /// Turns every change to the collection into its own undo step. Performing that undo
        /// changes the collection again, and that change is recorded as the redo step in the same
        /// way.
        /// </summary>
        public void AddObservableCollection<CollectionType>(ObservableCollection<CollectionType> collection, CollectionChangedUndoNames undoNames)
        {
            collection.CollectionChanged += (sender, e) => {
                HandleCollectionChangedEvent<CollectionType>(collection, e, undoNames);
            };
        }
        public void HandleCollectionChangedEvent<CollectionType>(ObservableCollection<CollectionType> collection, NotifyCollectionChangedEventArgs e, CollectionChangedUndoNames undoNames)
        {
            var newIndex = e.NewStartingIndex;
            var oldIndex = e.OldStartingIndex;
            // Items are copied into arrays so the undo actions keep them after the event.
            var newItems = (e.NewItems?.Cast<CollectionType>())?.ToArray() ?? new CollectionType[] { };
            var newItemsDescription = string.Join(", ", newItems.Select(item => item.ToString()));
            var oldItems = (e.OldItems?.Cast<CollectionType>())?.ToArray() ?? new CollectionType[] { };
            var oldItemsDescription = string.Join(", ", oldItems.Select(item => item.ToString()));

            // A Reset registers nothing.
            switch (e.Action) {
                case NotifyCollectionChangedAction.Add:
                    // Undo removes each added item by value, which takes the first equal element.
                    RegisterSingleUndoOperation(undoNames.Add, () =>
                    {
                        foreach (var item in newItems)
                        {
                            collection.Remove(item);
                        }
                    }, false);
                    break;
                case NotifyCollectionChangedAction.Move:
                    // Undo moves the item back from its new index to its old one. A move of
                    // several items throws.
                    if (oldItems.Length == 1) {
                        RegisterSingleUndoOperation(undoNames.Move, () => {
                            collection.Move(newIndex, oldIndex);
                        }, false);
                    } else {
                        throw new Exception("Moving multiple objects is not supported yet.");
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Items go back in at the old index last first, so they return in their
                    // original order: removing a, b from index 3 inserts b, then a, at 3.
                    RegisterSingleUndoOperation(undoNames.Remove, () =>
                    {
                        foreach (var item in oldItems.Reverse())
                        {
                            collection.Insert(oldIndex, item);
                        }
                    }, false);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    // For one replaced item, undo removes the new item at that index and inserts
                    // the old one there.
                    RegisterSingleUndoOperation(undoNames.Replace, () =>
                    {
                        for (var i = oldIndex; i < oldIndex + newItems.Length; i++)
                        {
                            collection.RemoveAt(oldIndex);
                        }
                        foreach (var item in oldItems.Reverse())
                        {
                            collection.Insert(oldIndex, item);
                        }
                    }, false);
                    break;
            }
        }
    }
}
