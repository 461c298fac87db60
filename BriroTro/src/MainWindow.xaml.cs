/*
 * Main window that ties the toolbar commands to the current print document and to modal dialogs.
 * The constructor takes the title, icon, tab-bar behaviour and auto-import setting from the
 * current application type. It also builds observers on CurrentDocument so that image changes
 * refresh command availability and device changes rebuild the inspector pages. When auto-import is
 * on, a 700 ms timer polls a temp folder, loads the first file found into the current document and
 * prints it if the file name asks for that. Confirming the user-enter box saves the user info and
 * replaces this window with a fresh one at the same position.
 */
using DocumentKit;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Essential;
using Print;
using Print.UI;

using Properties = BriroTro.Properties.Settings;
using System.Collections.Generic;
using BriroTro.Help;
using System.Threading.Tasks;
using System.IO;
using Print.UI.ModelBox;
using System.Windows.Threading;
using System.Windows.Controls;
using DocumentKit.Inspector;
using DocumentKit.AboutBox;
using BriroTro.Inspector;
using Print.UI.UserInfoBox;
using Print.UI.UserEnterBox;
using MaintenanceBox = Print.UI.MaintenanceBox.MaintenanceBox;

namespace BriroTro;

/// <summary>
/// Each property looks up its string in LocalizableTable.Interface on every read, so the value
/// follows whatever the table returns at that moment.
/// </summary>
public static class MainWindowLocalize
{
    public static string CommandName_NewWorkspace => LocalizableTable.Interface["Command.NewWorkspace"];
    public static string CommandName_OpenWorkspace => LocalizableTable.Interface["Command.OpenWorkspace"];
    public static string CommandName_SaveWorkspace => LocalizableTable.Interface["Command.SaveWorkspace"];
    public static string CommandName_SaveWorkspaceAs => LocalizableTable.Interface["Command.SaveWorkspaceAs"];
    public static string CommandName_CloseWorkspace => LocalizableTable.Interface["Command.CloseWorkspace"];
    public static string CommandName_Exit => LocalizableTable.Interface["Command.Exit"];
    public static string MenuName_File => LocalizableTable.Interface["Menu.File"];
    public static string MenuName_Edit => LocalizableTable.Interface["Menu.Edit"];
    public static string MenuName_Help => LocalizableTable.Interface["Menu.Help"];

    public static string MenuButton_ToolTip => LocalizableTable.Interface["MainWindow.MenuButton.ToolTip"];
    public static string HelpButton_ToolTip => LocalizableTable.Interface["MainWindow.HelpButton.ToolTip"];
    public static string MaintenanceButton_Title => LocalizableTable.Interface["MainWindow.MaintenanceButton.Title"];
    public static string MaintenanceButton_ToolTip => LocalizableTable.Interface["MainWindow.MaintenanceButton.ToolTip"];
    public static string PrinterLabel_Header => LocalizableTable.Interface["MainWindow.PrinterLabel.Header"];
    public static string ToggleInspectorButton_ToolTip => LocalizableTable.Interface["MainWindow.ToggleInspectorButton.ToolTip"];
    public static string DeviceComboBox_ToolTip => LocalizableTable.Interface["MainWindow.DeviceComboBox.ToolTip"];
}

public static class MainWindowCommands
{
    /// <summary>
    /// The text is formatted with the application name once, when the static class is initialized.
    /// </summary>
    public static RoutedUICommand About { get; } = new RoutedUICommand(string.Format(LocalizableTable.Interface["Command.ShowAboutPanel.Format"], ApplicationType.Current.Name), "About", typeof(MainWindowCommands));
    public static RoutedUICommand ShowUserInfoBox { get; } = new RoutedUICommand(LocalizableTable.Interface["Command.ShowUserInfoBox.Text"], "ShowUserInfoBox", typeof(MainWindowCommands));

    /// <summary>
    /// Unlike the other commands, its text is a fixed English string rather than a table lookup.
    /// </summary>
    public static RoutedUICommand DebugMultiplePrint { get; } = new RoutedUICommand("Debug Multiple Print", "DebugMultiplePrint", typeof(MainWindowCommands));
}

public partial class MainWindow : DocumentsWindow<PrintDocument>
{
    #region フィールド
    /// <summary>
    /// Keeps the constructor's observers referenced for as long as the window lives.
    /// </summary>
    private IPropertyObserver<object>[] Observers;
    private DispatcherTimer? AutoImportTimer;
    /// <summary>
    /// Set while TickAsync is running, so a tick that fires during an awaited load or print is
    /// skipped and the same file is not imported twice.
    /// </summary>
    private bool IsPerformingTick;
    #endregion

    #region パブリックメソッド

    /// <summary>
    /// The parameter must be a WeakReference&lt;UserEnterBox&gt;, or the cast throws. If the box
    /// has already been collected, nothing happens. Otherwise Mail and LKey are saved, the dialog
    /// is dismissed, and a new MainWindow opens at this window's Left/Top before this one closes.
    /// </summary>
    public void CopyDefaultSetting(object sender, ExecutedRoutedEventArgs e)
    {
        if (!((WeakReference<UserEnterBox>)e.Parameter).TryGetTarget(out var box)) return;

        UserInfo.Default.Mail = box.ViewModel.MailAddress;
        UserInfo.Default.LKey = box.ViewModel.LicenseKey;
        UserInfo.Default.Save();
        box.Dialog.Dismiss();

        // Left and Top only take effect because WindowStartupLocation is Manual.
        var newWindow = new MainWindow
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = Left,
            Top = Top,
        };
        newWindow.Show();
        Close();
    }
    #endregion

    #region コンストラクタ
    public MainWindow()
    {
        InitializeComponent();
        // Bound in code so that SOK, executed from the user-enter box, reaches CopyDefaultSetting.
        CommandBindings.Add(new CommandBinding(UserEnterBoxConstants.SOK, CopyDefaultSetting));

        var appType = (BriroTroApplicationType)ApplicationType.Current;
        Title = appType.Name;

        var uri = appType.ApplicationIconUri;
        // Without a URI the window keeps its default icon.
        if (uri != null)
        {
            Icon = BitmapFrame.Create(uri);
        }

        if (appType.EnablesAutoImport)
        {
            AutoImportTimer = new DispatcherTimer();
            AutoImportTimer.Interval = TimeSpan.FromMilliseconds(700);
            AutoImportTimer.Tick += AutoImportTimer_Tick;
            AutoImportTimer.Start();
        }
        // Each pair of property name and callback becomes a PropertyObserver on the path
        // "CurrentDocument.<name>", for example "CurrentDocument.DeviceDescriptor".
        Observers = new (string, PropertyObserver<MainWindow>.PropertyChangedCallback)[]
        {
            (nameof(PrintDocument.OriginalImage), (sender, e) =>
            {
                // Print and DebugMultiplePrint check OriginalImage in CanExecute, so they must be
                // requeried when it changes.
                CommandManager.InvalidateRequerySuggested();
            }),
            (nameof(PrintDocument.DeviceDescriptor), (sender, e) =>
            {
                // A new device can support different panes, so the inspector pages are rebuilt.
                sender.UpdateInspector();
            }),
        }
        .Select((info) => new PropertyObserver<MainWindow>(this, $"{nameof(CurrentDocument)}.{info.Item1}", (sender, e) =>
        {
            info.Item2(sender, e);
        })).ToArray();

        DocumentsTabBar.HidesWhenOneDocument = appType.HidesTabBarWhenOneDocument;

        // The sequence preview shows while the inspector shows its advanced page.
        Observers = Observers.Append(new PropertyObserver<DocumentKit.Inspector.Inspector>(Inspector, DocumentKit.Inspector.Inspector.CurrentPageIdentifierProperty, (sender, e) =>
        {
            PreviewContainerView.ShowsSequences = (e.NewValue as string) == "advanced";
        })).ToArray();
        Loaded += PresentUserEnterBoxIfNeeded;
        // A closed window must stop polling: CopyDefaultSetting replaces this window with another.
        Closed += (sender, e) => AutoImportTimer?.Stop();
    }
    #endregion

    #region デストラクタ
    ~MainWindow()
    {
        // Stops the timer and removes the Tick handler, so AutoImportTimer_Tick is no longer
        // called on this instance.
        AutoImportTimer?.Stop();
        if (AutoImportTimer != null)
        {
            AutoImportTimer.Tick -= AutoImportTimer_Tick;
        }
    }
    #endregion

    #region プライベートメソッド
    /// <summary>
    /// Returns without changes when there is no document or descriptor, which leaves the previous
    /// pages in place. An advanced page is built only if some parameter belongs to the
    /// "PrinterOptions" pane. Example: a monochrome device with such parameters gets general =
    /// Image, ImagePlace, ImageRepeat and advanced = Bitmap, optionally ImageSplitX, then
    /// PrinterOptions.
    /// </summary>
    void UpdateInspector()
    {
        var deviceDescriptor = CurrentDocument?.DeviceDescriptor;
        if (deviceDescriptor == null) return;

        InspectorPageDescriptor? advancedPageDescriptor = null;
        if (deviceDescriptor.ParameterProperties.Any((value) => value.PaneIdentifier == "PrinterOptions"))
        {
            advancedPageDescriptor = new InspectorPageDescriptor
            {
                Identifier = "advanced",
                Title = LocalizableTable.Interface["Inspector.Pages.Advanced.Title"],
                ScrollablePaneDescriptors = InspectorPaneDescriptors().ToArray(),
                BottomPaneDescriptors = [new InspectorPaneDescriptor<Inspector_Print>()],
            };
        }

        var panes = new List<IInspectorPaneDescriptor>();
        // The Rolling pane appears only for devices that carry RollingAdditionalInfo. The Print
        // pane always comes last at the bottom.
        if (deviceDescriptor.AdditionalInfos.GetValue<RollingAdditionalInfo>() != null)
        {
            panes.Add(new InspectorPaneDescriptor<Inspector_Rolling>());
        }
        panes.Add(new InspectorPaneDescriptor<Inspector_Print>());

        var generalPageDescriptor = new InspectorPageDescriptor
        {
            Identifier = "general",
            Title = LocalizableTable.Interface["Inspector.Pages.General.Title"],
            BottomPaneDescriptors = panes.ToArray(),
        };

        var scrollablePaneDescriptors = new List<IInspectorPaneDescriptor>
        {
            new InspectorPaneDescriptor<Inspector_Image>(),
        };
        // Bitmap goes on the general page only when there is no advanced page, because the
        // advanced page already yields it for monochrome devices. This keeps it from appearing
        // twice.
        if (advancedPageDescriptor == null && deviceDescriptor.ColorAbility == ColorAbility.BlackWhite)
        {
            scrollablePaneDescriptors.Add(new InspectorPaneDescriptor<Inspector_Bitmap>());
        }
        scrollablePaneDescriptors.Add(new InspectorPaneDescriptor<Inspector_ImagePlace>());
        scrollablePaneDescriptors.Add(new InspectorPaneDescriptor<Inspector_ImageRepeat>());
        generalPageDescriptor.ScrollablePaneDescriptors = scrollablePaneDescriptors.ToArray();

        var pageDescriptors = new List<InspectorPageDescriptor>
        {
            generalPageDescriptor,
        };
        if (advancedPageDescriptor != null)
        {
            pageDescriptors.Add((InspectorPageDescriptor)advancedPageDescriptor);
        }
        Inspector.PageDescriptors = pageDescriptors.ToArray();

        // A lazy local iterator that runs when ToArray is called during page construction. Because
        // it is only called once a PrinterOptions parameter exists, the Length check always passes
        // there.
        System.Collections.Generic.IEnumerable<IInspectorPaneDescriptor> InspectorPaneDescriptors()
        {
            if (deviceDescriptor.ColorAbility == ColorAbility.BlackWhite)
            {
                yield return new InspectorPaneDescriptor<Inspector_Bitmap>();
            }
            // The split pane is added only when the device's split info reports support for
            // multiple sequences.
            if (deviceDescriptor.AdditionalInfos.GetValueOrDefault<ImageSplitDeviceInfo>().supportsMultipleSequences)
            {
                yield return new InspectorPaneDescriptor<Inspector_ImageSplitX>();
            }
            if (deviceDescriptor.ParameterProperties.Length > 0)
            {
                yield return new InspectorPaneDescriptor<Inspector_PrinterOptions>();
            }
        }
    }

    /// <summary>
    /// Does nothing while the window refuses commands. Only the first file in the folder is handled
    /// per tick, so several dropped files are imported one tick apart. The document is captured up
    /// front, so a tab change during the awaits does not redirect the work.
    /// </summary>
    async Task TickAsync()
    {
        if (!AcceptsCommands) return;
        IsPerformingTick = true;
        var document = base.CurrentDocument;

        // The strings are joined directly, which relies on the temp path ending with a separator.
        var directoryPath = DocumentApp.GetAppTempDirectoryPath() + @"AutoImport\";
        if (Directory.Exists(directoryPath))
        {
            var filePath = Directory.GetFiles(directoryPath).FirstOrDefault();
            if (filePath != null)
            {
                // "photo_autoprint.png" gives "photo_autoprint", which matches, so the file is
                // loaded and one copy is printed. "photo.png" is only loaded. The comparison is
                // case-sensitive.
                var startsPrintAutomatically = Path.GetFileNameWithoutExtension(filePath).EndsWith("_autoprint");
                try
                {
                    // LoadImageFromFile presents its own error and does not throw, so a file that
                    // fails to load is deleted too. Any other error is presented here; a file that
                    // cannot be deleted stays for the next tick.
                    await document.LoadImageFromFile(filePath, FileAccess.ReadWrite);
                    File.Delete(filePath);

                    if (startsPrintAutomatically)
                    {
                        await document.Print(1);
                    }
                }
                catch (Exception error)
                {
                    if (document != null) await document.PresentError(error);
                }
            }
        }
        // Cleared on the normal path so later ticks can run again.
        IsPerformingTick = false;
    }

    void AutoImportTimer_Tick(object? sender, EventArgs e)
    {
        if (IsPerformingTick) return;
        // The ContinueWith task discards the outcome of TickAsync, and the timer handler does not
        // wait for it.
        _ = TickAsync().ContinueWith((_) => { });
    }

    #endregion
}

public partial class MainWindow
{
    #region UserEnterBox
    /// <summary>
    /// Asks for the mail address and licence key while UserInfo holds none. Its OK runs
    /// CopyDefaultSetting (bound in the constructor) and its Exit quits the app.
    /// </summary>
    [SuppressMessage("Reliability", "CA2012:ValueTasks を正しく使う", Justification = "<保留中>")]
    private void PresentUserEnterBoxIfNeeded(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(UserInfo.Default.Mail) && !string.IsNullOrEmpty(UserInfo.Default.LKey)) return;

        var dialog = new Dialog
        {
            Title = MainWindowCommands.ShowUserInfoBox.Text,
            ShowsCloseButton = false,
        };
        var factory = new FrameworkElementFactory(typeof(UserEnterBox));
        factory.SetValue(UserEnterBox.DialogProperty, dialog);
        dialog.DataTemplate = new DataTemplate
        {
            VisualTree = factory,
        };
        PresentDialog(dialog);
    }
    #endregion

    #region DebugMultiplePrint
    private void DebugMultiplePrint_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Same condition as Print_CanExecute.
        e.CanExecute = AcceptsCommands && CurrentDocument?.OriginalImage != null;
        e.Handled = true;
    }

    /// <summary>
    /// Shows a box that fills a shared model. After the dialog finishes, prints model.Number copies
    /// unless the model reports a cancel.
    /// </summary>
    private async void DebugMultiplePrint_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        e.Handled = true;

        var document = CurrentDocument;
        if (document == null) return;

        var model = new DebugMultiplePrintBox.TModel();
        var dialog = new Dialog
        {
            Title = "Debug Multiple Print",
            ShowsCloseButton = false,
        };
        // The dialog and model are passed as dependency properties, so the box can dismiss its own
        // dialog and write the results the caller reads after the await.
        var factory = new FrameworkElementFactory(typeof(DebugMultiplePrintBox));
        factory.SetValue(DebugMultiplePrintBox.DialogProperty, dialog);
        factory.SetValue(DebugMultiplePrintBox.ModelProperty, model);
        dialog.DataTemplate = new DataTemplate
        {
            VisualTree = factory,
        };
        await PresentDialog(dialog);

        if (!model.HasCancelled)
        {
            await document.Print(model.Number);
        }
    }
    #endregion

    #region Print
    private void Print_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = AcceptsCommands && CurrentDocument?.OriginalImage != null;
        e.Handled = true;
    }

    private void Print_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Prints one copy. The task is not awaited, so the handler returns at once.
        CurrentDocument.Print(1);
        e.Handled = true;
    }
    #endregion

    #region Maintenance
    [SuppressMessage("Reliability", "CA2012:ValueTasks を正しく使う", Justification = "<保留中>")]
    private void Maintenance_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var document = CurrentDocument;
        if (document == null) return;

        var dialog = new Dialog
        {
            Title = MaintenanceBox.Title,
        };
        var factory = new FrameworkElementFactory(typeof(MaintenanceBox));
        // The box receives the device descriptor and transport type as they are when the dialog
        // opens.
        factory.SetValue(MaintenanceBox.DeviceDescriptorProperty, document.DeviceDescriptor);
        factory.SetValue(MaintenanceBox.TransportTypeProperty, document.TransportType);
        factory.SetValue(MaintenanceBox.DialogProperty, dialog);
        dialog.DataTemplate = new DataTemplate
        {
            VisualTree = factory,
        };

        // Not awaited: the handler returns while the dialog is still shown.
        PresentDialog(dialog);
    }
    #endregion

    #region About
    [SuppressMessage("Reliability", "CA2012:ValueTasks を正しく使う", Justification = "<保留中>")]
    private void About_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dialog = new Dialog
        {
            Title = MainWindowCommands.About.Text,
        };
        var factory = new FrameworkElementFactory(typeof(AboutBox));
        factory.SetValue(AboutBox.DialogProperty, dialog);
        if (ApplicationType.Current.Copyright is string copyright)
        {
            factory.SetValue(AboutBox.CopyrightTextProperty, copyright);
        }
        dialog.DataTemplate = new DataTemplate
        {
            VisualTree = factory,
        };
        PresentDialog(dialog);
    }
    #endregion

    #region Help
    [SuppressMessage("Reliability", "CA2012:ValueTasks を正しく使う", Justification = "<保留中>")]
    private void Help_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Modeless, owned by this window and kept out of the taskbar.
        var newWindow = new HelpWindow
        {
            ShowInTaskbar = false,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        newWindow.Show();
    }
    #endregion

    #region SelectModel
    [SuppressMessage("Reliability", "CA2012:ValueTasks を正しく使う", Justification = "<保留中>")]
    private void SelectModel_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var document = CurrentDocument;
        if (document == null) return;

        var dialog = new Dialog
        {
            ShowsCloseButton = false,
            Title = "",
        };
        var factory = new FrameworkElementFactory(typeof(ModelBox));
        factory.SetValue(ModelBox.DialogProperty, dialog);
        // The box gets the document itself. If a model choice changes its DeviceDescriptor, the
        // constructor's observer rebuilds the inspector.
        factory.SetValue(ModelBox.DocumentProperty, document);
        dialog.DataTemplate = new DataTemplate
        {
            VisualTree = factory,
        };
        PresentDialog(dialog);
    }
    #endregion

    #region ShowUserInfoBox
    [SuppressMessage("Reliability", "CA2012:ValueTasks を正しく使う", Justification = "<保留中>")]
    private void ShowUserInfoBox_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // UserInfoBox gets no dialog or data properties, unlike the other boxes. It is closed with
        // the standard close button.
        var dialog = new Dialog
        {
            Title = MainWindowCommands.ShowUserInfoBox.Text,
            ShowsCloseButton = true,
            DataTemplate = new DataTemplate
            {
                VisualTree = new FrameworkElementFactory(typeof(UserInfoBox))
            }
        };
        PresentDialog(dialog);
    }
    #endregion
}
