/*
 * Tests the Essential UndoManager through two small models. Sheet's setters register undo by
 * property name. SettingsOwner's dotted key paths reach a key-value store. Together they check
 * undo and redo with menu titles and commands, merging of quick changes to one property, the limit
 * on heavy groups, the saved-state mark, transitive change notices and key paths through null.
 */
using Essential;
using Xunit;

namespace Tests.Essential;

/// <summary>An observable model that registers its own undo, as the app's documents do.</summary>
class Sheet : INotifyPropertyChanged_Plus
{
	public UndoManager UndoManager { get; } = new();
	string _title = "";
	public string Title {
		get => _title;
		set {
			// Registration comes before the assignment, while the old value is still in the field.
			// The tests show that undo restores that prior value.
			UndoManager.RegisterSingleUndoOperation("Title", this, nameof(Title));
			_title = value;
			CurrentPropertyDidChange();
		}
	}
	int _image;
	public int Image {
		get => _image;
		private set {
			// isHeavy limits how many such groups are kept. After loads of 1, 2 and 3, only two
			// undos remain, so the group that set 1 is dropped.
			UndoManager.RegisterSingleUndoOperation("Image", this, nameof(Image), isHeavy: true);
			_image = value;
			CurrentPropertyDidChange();
		}
	}
	public void LoadImage(int image) => Image = image;
	/// <summary>
	/// KeysForValuesAffecting&lt;Name&gt; declares dependencies. A Title change is also reported as
	/// Headline, and Headline's in turn as Banner, though no Banner property exists.
	/// </summary>
	protected string[] KeysForValuesAffectingHeadline => new[] { nameof(Title) };
	public string Headline => Title.ToUpperInvariant();
	protected string[] KeysForValuesAffectingBanner => new[] { nameof(Headline) };
}

public class UndoManagerTests
{
	[Fact]
	public void UndoAndRedoRestorePropertyValuesWithTheirMenuTitles()
	{
		var sheet = new Sheet();
		sheet.Title = "a";
		// Quick changes to one property merge into a single group. The pause keeps "a" and "b" as
		// two undo steps, which the merging test shows by contrast.
		Thread.Sleep(600);
		sheet.Title = "b";
		Assert.Equal("Undo Title", sheet.UndoManager.UndoMenuTitle);
		// With nothing to redo, the title is plain "Redo". Once a group can be redone, the title
		// carries that group's name.
		Assert.Equal("Redo", sheet.UndoManager.RedoMenuTitle);

		sheet.UndoManager.Undo();
		Assert.Equal("a", sheet.Title);
		Assert.Equal("Redo Title", sheet.UndoManager.RedoMenuTitle);
		sheet.UndoManager.Undo();
		Assert.Equal("", sheet.Title);
		Assert.False(sheet.UndoManager.CanUndo);

		sheet.UndoManager.Redo();
		sheet.UndoManager.Redo();
		Assert.Equal("b", sheet.Title);
		Assert.False(sheet.UndoManager.CanRedo);
	}

	[Fact]
	public void TheUndoCommandUndoesWhenThereIsSomethingToUndo()
	{
		var sheet = new Sheet();
		var undoCommand = sheet.UndoManager.UndoCommand;
		undoCommand.CanExecuteChanged += (_, _) => { };
		// CanExecute is false on a fresh manager and turns true after the first change.
		Assert.False(undoCommand.CanExecute(null));
		sheet.Title = "a";
		Assert.True(undoCommand.CanExecute(null));
		undoCommand.Execute(null);
		Assert.Equal("", sheet.Title);
		Assert.True(sheet.UndoManager.RedoCommand.CanExecute(null));
	}

	[Fact]
	public void QuickChangesOfTheSamePropertyMergeIntoOneGroup()
	{
		var sheet = new Sheet();
		sheet.Title = "a";
		// With no pause, both sets merge into one group, so a single Undo goes back to the empty
		// title.
		sheet.Title = "ab";
		sheet.UndoManager.Undo();
		Assert.Equal("", sheet.Title);
		Assert.False(sheet.UndoManager.CanUndo);

		// A group that also holds an action is kept apart, so its action is undone too.
		var actionUndone = false;
		sheet.Title = "a";
		sheet.UndoManager.GroupAndRegister("Title", () => {
			sheet.Title = "ab";
			// RegisterUndoOperation adds an arbitrary action to the open group, and undoing the
			// group runs it.
			sheet.UndoManager.RegisterUndoOperation(() => actionUndone = true);
		});
		sheet.UndoManager.Undo();
		Assert.Equal("a", sheet.Title);
		Assert.True(actionUndone);
	}

	[Fact]
	public void OnlyTheNewestHeavyGroupsAreKept()
	{
		var sheet = new Sheet();
		foreach (var image in new[] { 1, 2, 3 }) {
			sheet.LoadImage(image);
			Thread.Sleep(600);
		}
		sheet.UndoManager.Undo();
		sheet.UndoManager.Undo();
		Assert.Equal(1, sheet.Image);
		Assert.False(sheet.UndoManager.CanUndo);
	}

	[Fact]
	public void SavedStateFollowsUndoAndRedo()
	{
		var sheet = new Sheet();
		sheet.Title = "a";
		// The current undo position is recorded. IsCurrentStateSaved is true only while undo or
		// redo stands at that position.
		sheet.UndoManager.MarkCurrentStateAsSaved();
		Thread.Sleep(600);
		sheet.Title = "b";
		Assert.False(sheet.UndoManager.IsCurrentStateSaved);
		sheet.UndoManager.Undo();
		Assert.True(sheet.UndoManager.IsCurrentStateSaved);
		sheet.UndoManager.Redo();
		Assert.False(sheet.UndoManager.IsCurrentStateSaved);

		// A quick change after a save is not merged into the saved state.
		sheet.Title = "c";
		sheet.UndoManager.MarkCurrentStateAsSaved();
		// Though quick, "cd" forms its own group because a save lies between it and "c". One Undo
		// therefore returns exactly to the saved "c".
		sheet.Title = "cd";
		Assert.False(sheet.UndoManager.IsCurrentStateSaved);
		sheet.UndoManager.Undo();
		Assert.True(sheet.UndoManager.IsCurrentStateSaved);
	}

	[Fact]
	public void ChangingAKeyRaisesItsDependentKeysTransitively()
	{
		var sheet = new Sheet();
		var raised = new List<string?>();
		sheet.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
		sheet.Title = "x";
		// Title comes first, then its dependents in chain order.
		Assert.Equal(new[] { "Title", "Headline", "Banner" }, raised);
	}
}

/// <summary>A value store reached by key, like the device settings behind a document.</summary>
class Settings : IKeyValueCodable
{
	readonly Dictionary<string, object> Values = new();
	/// <summary>
	/// A missing key reads as null, the default of GetValueOrDefault. The null-forgiving operator
	/// only quiets the nullable checker.
	/// </summary>
	public object GetValue(string key) => Values.GetValueOrDefault(key)!;
	public void SetValue(string key, object value) => Values[key] = value;
	public void WillSetObjectForKeyPath(string keyPath, object value) { }
	public void DidSetObjectForKeyPath(string keyPath, object value) { }
}

class SettingsOwner : IKeyValueSetNotified
{
	public UndoManager UndoManager { get; } = new();
	public Settings CurrentSetting { get; } = new();
	public void Set(string key, object value)
	{
		// The undo target is the dotted path "CurrentSetting.speed". The test shows that undo and
		// redo reach the store's values through it.
		UndoManager.RegisterSingleUndoOperation("Setting", this, $"CurrentSetting.{key}");
		CurrentSetting.SetValue(key, value);
	}
	public void WillSetObjectForKeyPath(string keyPath, object value) =>
		UndoManager.RegisterSingleUndoOperation("Setting", this, keyPath);
	public void DidSetObjectForKeyPath(string keyPath, object value) { }
}

public class KeyPathUndoTests
{
	[Fact]
	public void ADottedKeyPathIsUndoneAndRedoneThroughTheKeyValueStore()
	{
		var owner = new SettingsOwner();
		owner.Set("speed", 1.0);
		// The pause keeps the two sets as separate groups. Undo thus returns to 1.0 rather than to
		// the unset start.
		Thread.Sleep(600);
		owner.Set("speed", 2.0);
		owner.UndoManager.Undo();
		Assert.Equal(1.0, owner.CurrentSetting.GetValue("speed"));
		owner.UndoManager.Redo();
		Assert.Equal(2.0, owner.CurrentSetting.GetValue("speed"));
	}

	[Fact]
	public void AKeyPathThroughANullReadsAsNull()
	{
		// A null partway along the path ends the walk with null instead of throwing. A non-null
		// string gives its Length, 3.
		Assert.Null(ReflectorUtil.GetObjectForKeyPath(new { Inner = (string?)null }, "Inner.Length"));
		Assert.Equal(3, ReflectorUtil.GetObjectForKeyPath(new { Inner = "abc" }, "Inner.Length"));
	}
}
