/*
 * Window base class of a document-based app. It keeps the open documents in the tab bar it finds
 * among its descendants and shows one of them as CurrentDocument, which is also its DataContext,
 * so the panes bind to the current document. It handles New, Open, Save, Save As, Close, Undo and
 * Redo for the document class's file types, asks whether to save a document with unsaved changes
 * before closing it or the window, and opens files given at start (DocumentApp's StartupKeys),
 * forwarded by a later launch or dropped on it. It adds the current document's progress and
 * alerts to what AdvancedWindow shows, and accepts commands only while none of these and no
 * dialog is frontmost. The window always has a document: a new one replaces the last one closed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Essential;
using Microsoft.Win32;

namespace DocumentKit;

public interface IDocumentOpenable {
    /// <summary>
    /// Files whose extension is not one of the document class's are ignored.
    /// </summary>
    void OpenFiles(string[] filePaths);
}

public class DocumentsWindow<T> : AdvancedWindow, IDocumentOpenable where T : Document, new() {
    public static readonly DependencyProperty CurrentDocumentProperty = DependencyProperty.Register(
        "CurrentDocument",
        typeof(T),
        typeof(DocumentsWindow<T>),
        new PropertyMetadata(null, (DependencyObject sender, DependencyPropertyChangedEventArgs e) => {
            ((DocumentsWindow<T>)sender).DataContext = e.NewValue;
            CommandManager.InvalidateRequerySuggested();
        })
    );
    public T CurrentDocument {
        get {
            return (T)(GetValue(CurrentDocumentProperty));
        }
        set {
            SetValue(CurrentDocumentProperty, value);
        }
    }

    readonly ObservableCollection<T> Documents = new ObservableCollection<T>();
    bool ClosingIsConfirmed;

    public DocumentsWindow() : base() {
        CommandBindings.Add(new CommandBinding(ApplicationCommands.New, (sender, e) => AddDocument(new T()), CanExecuteWhenAcceptingCommands));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, (sender, e) => Open(), CanExecuteWhenAcceptingCommands));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, async (sender, e) => await Save(CurrentDocument, savesAs: false), CanExecuteWhenAcceptingCommands));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs, async (sender, e) => await Save(CurrentDocument, savesAs: true), CanExecuteWhenAcceptingCommands));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, async (sender, e) => await CloseDocument(CurrentDocument), CanExecuteWhenAcceptingCommands));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (sender, e) => CurrentDocument.UndoManager.UndoCommand.Execute(null), (sender, e) => {
            e.CanExecute = AcceptsCommands && CurrentDocument != null && CurrentDocument.UndoManager.UndoCommand.CanExecute(null);
        }));
        CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, (sender, e) => CurrentDocument.UndoManager.RedoCommand.Execute(null), (sender, e) => {
            e.CanExecute = AcceptsCommands && CurrentDocument != null && CurrentDocument.UndoManager.RedoCommand.CanExecute(null);
        }));
        Loaded += DocumentsWindow_Loaded;
    }

    public override IEnumerable<string> ProgressKeyPaths => base.ProgressKeyPaths.Append("CurrentDocument.Progress");

    /// <summary>
    /// The document's alerts come first, lowest priority, under those of its progress and dialogs.
    /// </summary>
    public override IEnumerable<string> DisplayingAlertInfosKeyPaths => base.DisplayingAlertInfosKeyPaths.Prepend("CurrentDocument.DisplayingAlertInfos");

    public bool AcceptsCommands => FrontmostDialog == null && FrontmostAlert == null && FrontmostProgress == null;

    void CanExecuteWhenAcceptingCommands(object sender, CanExecuteRoutedEventArgs e) {
        e.CanExecute = AcceptsCommands && CurrentDocument != null;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
        base.OnPropertyChanged(e);
        if (e.Property == FrontmostDialogProperty || e.Property == FrontmostAlertProperty) {
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>
    /// Runs once the subclass's content exists: the tab bar shows the documents, the first
    /// document is made, and the file the app was started with is opened.
    /// </summary>
    void DocumentsWindow_Loaded(object sender, RoutedEventArgs e) {
        if (FindDescendant<TabBar>(this) is TabBar tabBar) {
            tabBar.ItemsControl.ItemsSource = Documents;
            tabBar.ItemsControl.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(CurrentDocument)) {
                Source = this,
                Mode = BindingMode.TwoWay,
            });
        }
        if (Documents.Count == 0) {
            AddDocument(new T());
        }
        var properties = Application.Current?.Properties;
        if (properties?[StartupKeys.StartupDoubleClickedDocumentFilePath] is string filePath) {
            // Kept: a window that replaces this one at start (MainWindow.CopyDefaultSetting) opens it again.
            OpenFiles(new[] { filePath });
        }
    }

    static TElement? FindDescendant<TElement>(DependencyObject element) where TElement : DependencyObject {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++) {
            var child = VisualTreeHelper.GetChild(element, i);
            if ((child as TElement ?? FindDescendant<TElement>(child)) is TElement found) {
                return found;
            }
        }
        return null;
    }

    void AddDocument(T document) {
        Documents.Add(document);
        CurrentDocument = document;
    }

    /// <summary>
    /// For example "Print document|*.brt".
    /// </summary>
    static string FileDialogFilter => string.Join("|", DocumentClassProperties<T>.FileTypeInfos.Select((FileTypeInfo info) => $"{info.DisplayName}|*.{info.Extension}"));

    void Open() {
        var dialog = new OpenFileDialog {
            Filter = FileDialogFilter,
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) == true) {
            OpenFiles(dialog.FileNames);
        }
    }

    /// <summary>
    /// A file that is already open is only shown. A file that cannot be read is reported on the
    /// current document. An untouched new current document is replaced by the opened one.
    /// </summary>
    public void OpenFiles(string[] filePaths) {
        foreach (var filePath in filePaths) {
            var extension = Path.GetExtension(filePath).TrimStart('.').ToLower();
            if (!DocumentClassProperties<T>.FileTypeInfos.Any((FileTypeInfo info) => info.Extension == extension)) {
                continue;
            }
            var fullPath = Path.GetFullPath(filePath);
            if (Documents.FirstOrDefault((T document) => document.FilePath != null && string.Equals(Path.GetFullPath(document.FilePath), fullPath, StringComparison.OrdinalIgnoreCase)) is T openDocument) {
                CurrentDocument = openDocument;
                continue;
            }
            var newDocument = new T();
            try {
                newDocument.Read(fullPath);
            } catch (Exception error) {
                _ = CurrentDocument?.PresentError(error);
                continue;
            }
            var untouchedDocument = (CurrentDocument is T current && current.FilePath == null && !current.HasUnsavedChanges) ? current : null;
            AddDocument(newDocument);
            if (untouchedDocument != null) {
                Documents.Remove(untouchedDocument);
            }
        }
    }

    /// <summary>
    /// Asks for a path when the document has none or savesAs is true; returns whether it was saved.
    /// </summary>
    async Task<bool> Save(T document, bool savesAs) {
        var filePath = document.FilePath;
        if (savesAs || filePath == null) {
            var dialog = new SaveFileDialog {
                Filter = FileDialogFilter,
                DefaultExt = DocumentClassProperties<T>.FileTypeInfos.FirstOrDefault()?.Extension ?? "",
                FileName = document.DisplayName,
            };
            if (dialog.ShowDialog(this) != true) {
                return false;
            }
            filePath = dialog.FileName;
        }
        try {
            document.Write(filePath);
            return true;
        } catch (Exception error) {
            await document.PresentError(error);
            return false;
        }
    }

    /// <summary>
    /// Returns true when the document may close: it has no unsaved changes, the user saved it or
    /// chose not to save.
    /// </summary>
    async Task<bool> ReviewUnsavedChanges(T document) {
        if (!document.HasUnsavedChanges) {
            return true;
        }
        CurrentDocument = document;
        var table = DocumentKitAssets.LocalizableTable;
        var saveButton = new Alert.Button {
            Identifier = "save",
            Header = table["DocumentsWindow.SaveChangesAlert.Button.Save"],
            IsDefault = true,
        };
        var dontSaveButton = new Alert.Button {
            Identifier = "dontSave",
            Header = table["DocumentsWindow.SaveChangesAlert.Button.DontSave"],
        };
        var alert = new Alert(
            string.Format(table["DocumentsWindow.SaveChangesAlert.Message.Format"], document.DisplayName),
            table["DocumentsWindow.SaveChangesAlert.AdditionalMessage"]
        ) {
            Buttons = new[] { saveButton, dontSaveButton, Alert.Button.CancelButton },
        };
        var button = await document.PresentAlert(alert);
        if (button == saveButton) {
            return await Save(document, savesAs: false);
        }
        return button == dontSaveButton;
    }

    async Task CloseDocument(T document) {
        if (!await ReviewUnsavedChanges(document)) {
            return;
        }
        if (Documents.Count == 1) {
            AddDocument(new T());
        } else if (CurrentDocument == document) {
            var index = Documents.IndexOf(document);
            CurrentDocument = Documents[index == 0 ? 1 : index - 1];
        }
        Documents.Remove(document);
    }

    /// <summary>
    /// With unsaved changes the window stays open while each document is reviewed, and closes
    /// when none was cancelled.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e) {
        base.OnClosing(e);
        if (e.Cancel || ClosingIsConfirmed || !Documents.Any((T document) => document.HasUnsavedChanges)) {
            return;
        }
        e.Cancel = true;
        _ = ReviewAllAndClose();
    }

    async Task ReviewAllAndClose() {
        foreach (var document in Documents.ToArray()) {
            if (!await ReviewUnsavedChanges(document)) {
                return;
            }
        }
        ClosingIsConfirmed = true;
        Close();
    }
}
