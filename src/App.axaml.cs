using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Galvanor.Services;
using Galvanor.Views;

namespace Galvanor
{
    public partial class App : Avalonia.Application
    {
        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Closing the main window ends the app. That window is the notice in a second copy
                // or after a startup failure.
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                if (!Program.First)
                {
                    desktop.MainWindow = new NoticeWindow("Galvanor VPN is already open. Use its existing window to manage your connection.", "Galvanor VPN");
                }
                else
                {
                    Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, args) =>
                    {
                        // Marking the error handled keeps the app running, so the user can still
                        // reach Restore internet settings from the open window.
                        args.Handled = true;
                        new NoticeWindow("Galvanor encountered a problem. If internet access is blocked, use Restore internet settings before closing the app.", "Galvanor VPN").Show();
                    };

                    // Records the step that was running when an exception is thrown, so the notice
                    // can say whether configuration or the window failed.
                    string startupStage = "config";
                    try
                    {
                        var config = RuntimeConfig.Load();
                        startupStage = "window";
                        var window = new MainWindow(config, new SecureStore(), Program.RestoreInternet);
                        desktop.MainWindow = window;

                        // Optional tray icon. It is best-effort and never blocks the window.
                        try
                        {
                            var tray = new Tray(window);
                            // Releases the tray icon when the app exits.
                            desktop.Exit += (_, _) => tray.Dispose();
                        }
                        catch
                        {
                        }

                        // Post queues Surface onto the UI thread, whatever thread raises Asked.
                        Program.Asked += (restore) =>
                            Avalonia.Threading.Dispatcher.UIThread.Post(() => window.Surface(restore));
                    }
                    catch (System.Exception ex)
                    {
                        string diagnostic = DescribeStartupError(startupStage, ex);
                        string detail = startupStage == "config"
                            ? "Galvanor could not load its configuration."
                            : "Galvanor could not open its window.";
                        desktop.MainWindow = new NoticeWindow(
                            $"{detail} Reinstall the Galvanor VPN package. "
                            + $"If internet access is blocked, open Restore internet from the applications menu.\n\n({diagnostic})",
                            "Galvanor VPN");
                    }
                }
            }
            base.OnFrameworkInitializationCompleted();
        }

        private static string DescribeStartupError(string stage, System.Exception error)
        {
            var parts = new System.Collections.Generic.List<string>();
            // Lists at most four exception type names, outermost first; a six-level chain shows
            // only the first four.
            for (var current = error; current != null && parts.Count < 4; current = current.InnerException)
            {
                parts.Add(current.GetType().Name);
            }
            return stage + ": " + string.Join(" > ", parts);
        }
    }
}
