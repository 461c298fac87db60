/*
 * Application base class that keeps one running instance per process name. On startup it clears a
 * corrupt per-user configuration file, reads a culture option and the file to open from the
 * arguments, and wires the weak command manager to WPF's requery event. A later launch does not
 * open a window. It writes its file path into a text file in a temp folder, calls MakeFront on the
 * running process and shuts down. The running instance polls that folder every 700 ms and on
 * activation, then opens each listed path in the first window that implements IDocumentOpenable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading;
using System.Linq;
using System.Xml.Schema;
using Essential;

namespace DocumentKit;

/// <summary>
/// Key under which the startup file path is stored in Application.Properties.
/// </summary>
public static class StartupKeys {
    public static string StartupDoubleClickedDocumentFilePath = "StartupDoubleClickedDocumentFilePath";
}

public class DocumentApp : Application {
    /// <summary>
    /// Created only in the first instance, where it polls for paths handed over by later launches.
    /// </summary>
    DispatcherTimer? OpenDoubleClickedFileTimer;

    public static string GetAppTempDirectoryPath() {
        return GetAppTempDirectoryPath(appName: Process.GetCurrentProcess().ProcessName);
    }

    /// <summary>
    /// Builds the per-app folder inside the system temp path, which already ends in a separator.
    /// </summary>
    public static string GetAppTempDirectoryPath(string appName) {
        return Path.GetTempPath() + appName + "\\";
    }

    /// <summary>
    /// Folder through which later instances pass file paths to the running one, one text file per
    /// request.
    /// </summary>
    public static string GetDoubleClickedDirectoryPath() {
        return GetAppTempDirectoryPath() + "DoubleClicked\\";
    }


    /// <summary>
    /// Runs before any settings are read, so a broken configuration file is gone before it can fail
    /// a load.
    /// </summary>
    public DocumentApp() : base() {
        DeleteConfigurationIfNeeded();
    }

    void DeleteConfigurationIfNeeded() {
        // Workaround: https://stackoverflow.com/questions/30159221/configurationerrorsexception-while-loading-settings
        try {
            ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
        } catch (ConfigurationErrorsException ex) {
            // The file name may sit on the exception itself or on an inner configuration
            // exception.
            string? configurationFilepath = ex.Filename;
            if (string.IsNullOrEmpty(configurationFilepath)) {
                configurationFilepath = (ex.InnerException as ConfigurationErrorsException)?.Filename;
            }
            if (!string.IsNullOrEmpty(configurationFilepath) && File.Exists(configurationFilepath)) {
                try {
                    File.Delete(configurationFilepath);
                    // Waits in 200 ms steps until the file is gone, giving up once the total
                    // exceeds 3000 ms, which is after 16 sleeps or 3200 ms.
                    int maxMilliseconds = 3000;
                    int deltaMilliseconds = 200;
                    int waitingMilliseconds = 0;
                    while (File.Exists(configurationFilepath)) {
                        Thread.Sleep(deltaMilliseconds); // NOTE: It is necessary.
                        waitingMilliseconds += deltaMilliseconds;
                        if (waitingMilliseconds > maxMilliseconds) {
                            break;
                        }
                    }
                } catch {

                }
            }
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        var arguments = e.Args;
        // Lets WeakTargetCommandManager subscribe and unsubscribe handlers on
        // CommandManager.RequerySuggested.
        WeakTargetCommandManager.AddCanExecuteChanged = (EventHandler eventHandler) => {
            CommandManager.RequerySuggested += eventHandler;
        };
        WeakTargetCommandManager.RemoveCanExecuteChanged = (EventHandler eventHandler) => {
            CommandManager.RequerySuggested -= eventHandler;
        };
        var currentProcess = Process.GetCurrentProcess();
        // Any other process with the same name counts as a running instance, so this launch
        // becomes a forwarder.
        var firstProcessWithCurrentProcessName = Process.GetProcessesByName(currentProcess.ProcessName)?.FirstOrDefault((Process process) => process.Id != currentProcess.Id);
        if (firstProcessWithCurrentProcessName == null) {
            for (var i = 0; i < arguments.Length; i++) {
                var argument = arguments[i];
                // "/culture" takes the next argument as a culture name. Unknown names are ignored,
                // and a trailing "/culture" with no value is skipped.
                if (argument == "/culture") {
                    i += 1;
                    if (i != arguments.Length) {
                        argument = arguments[i];
                        try {
                            var culture = System.Globalization.CultureInfo.GetCultureInfo(argument);
                            Thread.CurrentThread.CurrentCulture = culture;
                            Thread.CurrentThread.CurrentUICulture = culture;
                        } catch {

                        }
                    }
                } else {
                    // Every argument that names an existing file is stored, so the last such file
                    // wins.
                    if (File.Exists(argument)) {
                        Properties[StartupKeys.StartupDoubleClickedDocumentFilePath] = argument;
                    }
                }
            }
            // Must call base.OnStartup AFTER setting Properties[StartupKeys.StartupDoubleClickedDocumentFilePath],
            // otherwise MainWindowDidLoadCommand.CanExecute will be called while `IsStartupDoubleClickedDocument == false`,
            // resulting in closing app during start up.
            base.OnStartup(e);
            try {
                var doubleClickedDirectoryPath = GetDoubleClickedDirectoryPath();
                // Requests left over from an earlier session are deleted before polling starts, so
                // they are not opened now.
                if (Directory.Exists(doubleClickedDirectoryPath)) {
                    foreach (var filePath in Directory.GetFiles(doubleClickedDirectoryPath)) {
                        File.Delete(filePath);
                    }
                }
                OpenDoubleClickedFileTimer = new DispatcherTimer();
                OpenDoubleClickedFileTimer.Interval = TimeSpan.FromMilliseconds(700);
                OpenDoubleClickedFileTimer.Tick += OpenDoubleClickedFileTimer_Tick;
                OpenDoubleClickedFileTimer.Start();
            } catch {

            }
        } else {
            try {
                var arg = arguments.FirstOrDefault();
                // Only the first argument is forwarded, and only when it is not an option and the
                // file exists. A unique file name keeps concurrent launches from overwriting each
                // other.
                if (arg != null && !arg.StartsWith("/") && File.Exists(arg)) {
                    var doubleClickedDirectoryPath = GetDoubleClickedDirectoryPath();
                    Directory.CreateDirectory(doubleClickedDirectoryPath);
                    File.WriteAllText(doubleClickedDirectoryPath + Guid.NewGuid().ToString() + ".txt", arg);
                }
            } catch {

            }
            firstProcessWithCurrentProcessName.MakeFront();
            Shutdown();
        }
    }

    /// <summary>
    /// Checking on activation picks up a forwarded file as soon as this instance comes to the
    /// front, without waiting for the next timer tick.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        OpenDoubleClickedFileTimer_Tick(null, e);
    }

    /// <summary>
    /// Each request file is deleted before its path is opened, so a request is handled at most
    /// once. Paths that no longer exist are dropped. Any failure ends this pass silently, and the
    /// next tick tries again.
    /// </summary>
    private void OpenDoubleClickedFileTimer_Tick(object? sender, EventArgs e) {
        try {
            var path = GetDoubleClickedDirectoryPath();
            if (Directory.Exists(path)) {
                foreach (var filePath in Directory.GetFiles(path)) {
                    var text = File.ReadAllText(filePath);
                    File.Delete(filePath);
                    if (File.Exists(text)) {
                        (Windows.OfType<IDocumentOpenable>().FirstOrDefault())?.OpenFiles(new[] { text });
                    }
                }
            }
        } catch {

        }
    }
}
