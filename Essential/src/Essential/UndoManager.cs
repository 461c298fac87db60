using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Essential.UndoManager_private;

namespace Essential;

#region UndoManager

public delegate void StackChangedHandler();

/// <summary>
/// <para>Basic operation: To register undo (and redo) operations, begin by calling <see cref="GroupAndRegister"/>,
/// passing a name that will be used in the Edit menu for the operation and an <see cref="T:Action"/> that performs the various registrations.
/// Inside the <see cref="T:Action"/>, if a callback is needed on completion (undo or redo) then call
/// <see cref="RegisterUndoOperation(Action, bool)"/>, passing an <see cref="T:Action"/> to be performed at that time.   
/// To register undo operation for property, you don't have to make an Action. 
/// <see cref="RegisterUndoOperation{Target}(Target, string, bool)"/> handles it. </para>
/// <para>Exemplary call:
/// </para>
/// <para>void AddSomethingNow(int thing)</para>
/// <para>{</para>
/// <para>    GroupAndRegister("Add Something", new Action(() =></para>
/// <para>    {</para>
/// <para>        AddSomething(thing); RegisterUndoOperation(new Action(() =></para>
/// <para>        {</para>
/// <para>            RemoveSomething(thing);</para>
/// <para>        }));</para>
/// <para>    }));</para>
/// <para>}</para>
/// <para>AddSomethingNow adds a thing inside a group and registers RemoveSomething as the operation that undoes it.</para>
/// <para>If you call multiple heavy undo operation consecutively, older ones are removed.</para>
/// </summary>
public class UndoManager : INotifyPropertyChanged_Plus
{
	#region Private Fields
	private int _currentLevel;
	private UndoGroup? _currentTopGroup;
	private int disableLevel;
	private DateTime? LastOperationTime;
	private Stack<UndoGroup> UndoGroupsStack = new Stack<UndoGroup>();
	private Stack<UndoGroup> RedoGroupsStack = new Stack<UndoGroup>();
	#endregion

	#region Instance Construction
	public UndoManager()
	{
		UndoCommand = new WeakTargetCommand<UndoManager>(this, undoManager =>
		{
			undoManager.Undo();
		}, undoManager =>
		{
			return undoManager.CanUndo;
		});
		RedoCommand = new WeakTargetCommand<UndoManager>(this, undoManager =>
		{
			undoManager.Redo();
		}, undoManager =>
		{
			return undoManager.CanRedo;
		});
	}
	#endregion

	#region Public Events
	public event StackChangedHandler StackChanged;
	#endregion

	#region Public Properties
	public ICommand UndoCommand { get; }
	public ICommand RedoCommand { get; }
	#endregion

	#region Public Methods
	/// <summary>
	/// Register undo operation for property as a group of its own.
	/// </summary>
	/// <param name="name">Name of the undo and redo group.</param>
	/// <param name="target">target owner, for example, "this"</param>
	/// <param name="propertyKey">property key, for example, "FirstName".</param>
	public void RegisterSingleUndoOperation<Target>(string name, Target target, string propertyKey, bool isHeavy = false) where Target : class
	{
		GroupAndRegister(name, () =>
		{
			RegisterUndoOperation(target, propertyKey, isHeavy);
		});
	}

	/// <summary>
	/// Register undo operation as a group of its own.
	/// </summary>
	/// <param name="name">Name of the undo and redo group.</param>
	/// <param name="reverseAction">This action is performed when undo or redo happens.</param>
	public void RegisterSingleUndoOperation(string name, Action reverseAction, bool isHeavy = false)
	{
		GroupAndRegister(name, () =>
		{
			RegisterUndoOperation(reverseAction, isHeavy);
		});
	}

	/// <summary>
	/// Register undo operation for property.
	/// This function adds a PropertyUndoOperation to the top UndoGroup.
	/// </summary>
	/// <typeparam name="Target">target owner class</typeparam>
	/// <param name="target">target owner, for example, "this"</param>
	/// <param name="propertyKey">property key, for example, "FirstName".</param>
	public void RegisterUndoOperation<Target>(Target target, string propertyKey, bool isHeavy = false) where Target : class
	{
		if (disableLevel <= 0)
		{
			if (_currentLevel == 0)
			{
				throw new Exception("No group for register undo operation.");
			}

			if (_currentTopGroup.Operations.Count > 0)
			{
				if (_currentTopGroup?.Operations.Peek() is IPropertyUndoOperation<Target> operation)
				{
					if (operation.Target == target && operation.PropertyKey == propertyKey)
					{
						return;
					}
				}
			}

			var undoOperation = new PropertyUndoOperation<Target>(target, propertyKey, isHeavy);
			if (IsUndoing)
			{
				var currentOperations = _currentTopGroup.Operations.ToArray();
				_currentTopGroup.Operations.Clear();
				_currentTopGroup.Operations.Push(undoOperation);
				foreach (var operation in currentOperations.Reverse())
				{
					_currentTopGroup.Operations.Push(operation);
				}
			}
			else
			{
				_currentTopGroup.Operations.Push(undoOperation);
			}
		}
	}

	/// <summary>
	/// Register undo operation.
	/// This function adds an ActionUndoOperation to the top UndoGroup.
	/// </summary>
	/// <param name="reverseAction">This action is performed when undo or redo happens.</param>
	public void RegisterUndoOperation(Action reverseAction, bool isHeavy = false)
	{
		if (disableLevel <= 0)
		{
			if (_currentLevel == 0)
			{
				throw new Exception("No group for register undo operation.");
			}

			var undoOperation = new ActionUndoOperation(reverseAction, isHeavy);
			if (IsUndoing)
			{
				var currentOperations = _currentTopGroup.Operations.ToArray();
				_currentTopGroup.Operations.Clear();
				_currentTopGroup.Operations.Push(undoOperation);
				foreach (var operation in currentOperations.Reverse())
				{
					_currentTopGroup.Operations.Push(operation);
				}
			}
			else
			{
				_currentTopGroup.Operations.Push(undoOperation);
			}
		}
	}

	public void DisableRegistrationAndPerform(Action handler)
	{
		disableLevel = disableLevel + 1;
		handler.Invoke();
		disableLevel = disableLevel - 1;
	}

	/// <summary>
	/// If undo and redo operation can be grouped, create a single group that contains all of them.
	/// You can include other GroupAndRegister calls.
	/// </summary>
	/// <param name="name">This string will be used as undo and redo name.</param>
	/// <param name="handler">In this action, you should write everything that should be in the undo/redo group.</param>
	public void GroupAndRegister(string name, Action handler)
	{
		BeginGrouping(name);
		handler.Invoke();
		EndGrouping();
	}
	#endregion

	#region Undo/Redo
	private void BeginGrouping(string name)
	{
		if (_currentLevel == 0)
		{
			if (IsUndoing == false && IsRedoing == false)
			{
				RedoGroupsStack.Clear();
				PropertyDidChangeForKey("RedoMenuTitle");
				PropertyDidChangeForKey("CanRedo");
			}
			_currentTopGroup = new UndoGroup(name);
			_currentLevel = 1;
		}
		else
		{
			_currentLevel = _currentLevel + 1;
			if (_currentTopGroup?.Name == null)
			{
				_currentTopGroup.Name = name;
			}
		}
	}

	private int _heavyOperationMaxCount = 2;

	public int HeavyOperationMaxCount
	{
		get
		{
			return _heavyOperationMaxCount;
		}
		set
		{
			if (value < 1)
			{
				value = 1;
			}
			if (_heavyOperationMaxCount != value)
			{
				_heavyOperationMaxCount = value;
			}
		}
	}

	private record struct PropertyPair(object Target, string PropertyKey)
	{
		public override string ToString()
		{
			return $"({Target}, {PropertyKey})";
		}
	}

	private PropertyPair[] GetGroupPropertyPairs(IEnumerable<IPropertyUndoOperation<object>> operations)
	{
		return
			operations
				.Select(operation => new PropertyPair(operation.Target, operation.PropertyKey))
				.OrderBy(pair => pair.Target.GetHashCode())
				.ThenBy(pair => pair.PropertyKey)
				.ToArray();
	}

	private void EndGrouping()
	{
		if (_currentLevel == 0)
		{
			throw new Exception("UndoManager: Too many close operations!");
		}

		if (_currentLevel == 1)
		{
			if (_currentTopGroup.Operations.Count > 0)
			{
				var currentTime = DateTime.Now;
				var merged = false;
				if (IsUndoing == false && IsRedoing == false && IsCurrentStateSaved == false && LastOperationTime is not null)
				{
					// Property changes of the same targets and keys that follow each other within a short interval,
					// such as repeated arrow key moves, are merged into the previous group, unless a save came between
					// them or the group holds more than property changes.
					var maxInterval = 0.5;
					var currentTopGroup = _currentTopGroup;

					if ((currentTime - LastOperationTime.Value).TotalSeconds < maxInterval &&
					    UndoGroupsStack.Count > 0 &&
					    UndoGroupsStack.Peek() is { } topStackGroup &&
					    topStackGroup.Operations.ToArray() is { } topGroupOperations &&
					    topGroupOperations.OfType<IPropertyUndoOperation<object>>().ToArray() is { } topPropertyGroupOperations &&
					    topPropertyGroupOperations.Any() &&
					    topPropertyGroupOperations.Length == topGroupOperations.Length &&
					    currentTopGroup.Operations.ToArray().OfType<IPropertyUndoOperation<object>>().ToArray() is { } currentPropertyOperations &&
					    currentPropertyOperations.Length == currentTopGroup.Operations.Count)
					{
						// Each operation can represent a property change of the same node.
						var groupPropertyPair = GetGroupPropertyPairs(topPropertyGroupOperations);
						var currentPropertyGroupPair = GetGroupPropertyPairs(currentPropertyOperations);
						if (groupPropertyPair.SequenceEqual(currentPropertyGroupPair))
						{
							merged = true;
						}
					}
				}
				if (merged == false)
				{
					_currentTopGroup.CloseGroup();
					if (IsUndoing == false && IsRedoing == false && _currentTopGroup.IsHeavy)
					{
						// Drop older groups so that at most HeavyOperationMaxCount heavy groups are kept.
						int? index = null;
						var heavyCount = 0;
						var idx = 0;
						foreach (var operation in UndoGroupsStack)
						{
							if (operation.IsHeavy)
							{
								heavyCount = heavyCount + 1;
								if (heavyCount == _heavyOperationMaxCount)
								{
									index = idx;
									break;
								}
							}
							idx = idx + 1;
						}
						if (index is not null)
						{
							var operations = new UndoGroup[index.Value];
							Array.Copy(UndoGroupsStack.ToArray(), operations, index.Value);
							UndoGroupsStack.Clear();
							foreach (var op in operations.Reverse()) UndoGroupsStack.Push(op);
						}
					}
					_currentTopGroup.IsSaved = IsCurrentStateSaved;
					IsCurrentStateSaved = false;
					(IsUndoing ? RedoGroupsStack : UndoGroupsStack).Push(_currentTopGroup);
				}
				LastOperationTime = currentTime;
				PropertyDidChangeForKey("UndoMenuTitle");
				PropertyDidChangeForKey("CanUndo");
				PropertyDidChangeForKey("RedoMenuTitle");
				PropertyDidChangeForKey("CanRedo");
				StackChanged?.Invoke();
			}
			_currentTopGroup = null;
			_currentLevel = 0;
		}
		else
		{
			_currentLevel = _currentLevel - 1;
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
			IsUndoing = true;
			var topGroup = UndoGroupsStack.Pop();
			BeginGrouping(topGroup.Name);
			foreach (var operation in topGroup.Operations)
			{
				operation.Perform();
			}
			EndGrouping();
			if (topGroup.IsSaved)
			{
				IsCurrentStateSaved = true;
			}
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
			var topGroup = RedoGroupsStack.Pop();
			BeginGrouping(topGroup.Name);
			foreach (var operation in topGroup.Operations.ToArray().Reverse())
			{
				operation.Perform();
			}
			EndGrouping();
			if (topGroup.IsSaved)
			{
				IsCurrentStateSaved = true;
			}
			LastOperationTime = null;
			IsRedoing = false;
		}
	}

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
	#endregion

	#region Dirty Stack
	public bool IsUndoing { get; private set; } = false;
	public bool IsRedoing { get; private set; } = false;
	public bool CanUndo => UndoGroupsStack.Count > 0;
	public bool CanRedo => RedoGroupsStack.Count > 0;
	private bool _isCurrentStateSaved = true;

	public bool IsCurrentStateSaved
	{
		get
		{
			return _isCurrentStateSaved;
		}
		private set
		{
			_isCurrentStateSaved = value;
			PropertyDidChangeForKey("IsCurrentStateSaved");
		}
	}

	public void MarkCurrentStateAsSaved()
	{
		IsCurrentStateSaved = true;
		foreach (var group in UndoGroupsStack)
		{
			group.IsSaved = false;
		}
		foreach (var group in RedoGroupsStack)
		{
			group.IsSaved = false;
		}
	}
	#endregion

	#region  Dependant UI Support
	public static string DefaultUndoMenuTitle => EssentialAssets.LocalizableTable["UndoManager.UndoMenuTitle.Default"];

	public static string DefaultRedoMenuTitle => EssentialAssets.LocalizableTable["UndoManager.RedoMenuTitle.Default"];

	public string UndoMenuTitle
	{
		get
		{
			return UndoGroupsStack.Count == 0 ? DefaultUndoMenuTitle : (UndoGroupsStack.Peek().Name is { } name) ? string.Format(EssentialAssets.LocalizableTable["UndoManager.UndoMenuTitle.Format"], name) : DefaultUndoMenuTitle;
		}
	}

	public string RedoMenuTitle
	{
		get
		{
			return RedoGroupsStack.Count == 0 ? DefaultRedoMenuTitle : (RedoGroupsStack.Peek().Name is { } name) ? string.Format(EssentialAssets.LocalizableTable["UndoManager.RedoMenuTitle.Format"], name) : DefaultRedoMenuTitle;
		}
	}

	public static string DefaultUndoToolTip => EssentialAssets.LocalizableTable["UndoManager.UndoToolTip.Default"];

	public static string DefaultRedoToolTip => EssentialAssets.LocalizableTable["UndoManager.RedoToolTip.Default"];

	protected string[] KeysForValuesAffectingUndoToolTip => new[] { "UndoMenuTitle" };

	public string UndoToolTip
	{
		get
		{
			return UndoGroupsStack.Count == 0 ? DefaultUndoToolTip : (UndoGroupsStack.Peek().Name is { } name) ? string.Format(EssentialAssets.LocalizableTable["UndoManager.UndoToolTip.Format"], name) : DefaultUndoToolTip;
		}
	}

	protected string[] KeysForValuesAffectingRedoToolTip => new[] { "RedoMenuTitle" };

	public string RedoToolTip
	{
		get
		{
			return RedoGroupsStack.Count == 0 ? DefaultRedoToolTip : (RedoGroupsStack.Peek().Name is { } name) ? string.Format(EssentialAssets.LocalizableTable["UndoManager.RedoToolTip.Format"], name) : DefaultRedoToolTip;
		}
	}
	#endregion

	#region 
	public struct CollectionChangedUndoNames
	{
		public string Add;
		public string Move;
		public string Remove;
		public string Replace;
	}
	public void AddObservableCollection<TCollectionValue>(ObservableCollection<TCollectionValue> collection, CollectionChangedUndoNames undoNames)
	{
		collection.CollectionChanged += (sender, e) =>
		{
			if (sender is ObservableCollection<TCollectionValue> collection)
			{
				HandleCollectionChangedEvent(collection, e, undoNames);
			}
		};
	}

	public void HandleCollectionChangedEvent<TCollectionValue>(ObservableCollection<TCollectionValue> collection, NotifyCollectionChangedEventArgs e, CollectionChangedUndoNames undoNames)
	{
		int newStartingIndex = e.NewStartingIndex;
		int oldStartingIndex = e.OldStartingIndex;
		TCollectionValue[] newItems = e.NewItems?.Cast<TCollectionValue>().ToArray() ?? new TCollectionValue[0];
		TCollectionValue[] oldItems = e.OldItems?.Cast<TCollectionValue>().ToArray() ?? new TCollectionValue[0];
		switch (e.Action)
		{
			case NotifyCollectionChangedAction.Add:
				RegisterSingleUndoOperation(undoNames.Add, () =>
				{
					foreach (var value in newItems)
					{
						collection.Remove(value);
					}
				});
				break;
			case NotifyCollectionChangedAction.Move:
				if (oldItems.Length == 1)
				{
					RegisterSingleUndoOperation(undoNames.Move, () =>
					{
						collection.Move(newStartingIndex, oldStartingIndex);
					});
				}
				else
				{
					throw new Exception("Moving multiple objects is not supported yet.");
				}
				break;
			case NotifyCollectionChangedAction.Remove:
				RegisterSingleUndoOperation(undoNames.Remove, () =>
				{
					foreach (var value in oldItems.Reverse())
					{
						collection.Insert(oldStartingIndex, value);
					}
				});
				break;
			case NotifyCollectionChangedAction.Replace:
				RegisterSingleUndoOperation(undoNames.Replace, () =>
				{
					for (var i = oldStartingIndex; i <= oldStartingIndex + newItems.Length - 1; i += 1)
					{
						collection.RemoveAt(oldStartingIndex);
					}
					foreach (var value in oldItems.Reverse())
					{
						collection.Insert(oldStartingIndex, value);
					}
				});
				break;
		}
	}
	#endregion
}
#endregion
