/*
 * Starts the WinUI application. The constructor routes three unhandled-exception sources into a
 * file logger, then loads settings, theme, equalizer and auth services, each guarded so that one
 * failure does not stop the rest. On launch it captures the UI thread's dispatcher, initializes
 * networking, creates and activates the main window, then starts presence and auto-start services.
 * The static Window and DispatcherQueue stay null until OnLaunched sets them.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppNotifications;
using SoundyNative.Services;

using System.CodeDom.Compiler;
using WinRT;
using System;
using System.Threading.Tasks;
using System.IO;
using Microsoft.UI.Xaml.Markup;

using Windows.Foundation;

namespace SoundyNative;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Microsoft.UI.Xaml.Application, Microsoft.UI.Xaml.Markup.IXamlMetadataProvider
{
    public static Window? Window { get; private set; }
    public static DispatcherQueue? DispatcherQueue { get; private set; }
    public static IntPtr WindowHandle => global::WinRT.Interop.WindowNative.GetWindowHandle(Window);

    /// <summary>
    /// Thread-safe log entry that works from ANY thread (including background threads
    /// where DispatcherQueue.GetForCurrentThread() returns null).
    /// All logging goes to file directly — no dispatcher dependency.
    /// </summary>
    public static void AppLog(string msg)
    {
        // Any logging failure, such as an unwritable path, is swallowed here, so it never reaches
        // the caller's own error handling.
        try
        {
            var logPath = Environment.GetEnvironmentVariable("SOUNDY_DIAGNOSTIC_LOG");
            // A non-blank environment variable wins; an unset, empty or whitespace-only value
            // falls back to the fixed file path.
            if (string.IsNullOrWhiteSpace(logPath))
            {
                logPath = @"C:\Users\example\Desktop\startup_log.txt";
            }
            File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss.fff}] {msg}\r\n");
        }
        catch { }
    }

    public App()
    {
        Services.IntegrityGuard.Initialize();

        AppLog("App() constructor started");

        // Safety net: catch any unhandled exceptions and log them instead of silent crash
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            AppLog($"AppDomain Unhandled: {e.ExceptionObject}");
        };
        TaskScheduler.UnobservedTaskException += (s, e) =>
        {
            AppLog($"TaskScheduler Unobserved: {e.Exception}");
        };
        this.UnhandledException += (s, e) =>
        {
            AppLog($"WinUI Unhandled: {e.Exception?.ToString()} - {e.Message}");
            // Marking the exception as handled keeps the app running after a UI-thread exception
            // instead of letting it terminate.
            e.Handled = true;
        };

        InitializeComponent();
        
        // Settings load before dark mode reads them. Each call has its own try, so later services
        // still start if an earlier one throws.
        try { SettingsService.Load(); } catch { }
        try { SettingsService.Initialize(); } catch { }
        try { DarkModeHelper.ApplyFromSettings(); } catch { }
        try { EqualizerService.Initialize(); } catch { }
        try { AuthService.Load(); } catch { }
        try { Services.VkAuthService.Load(); } catch { }
        // VK auth is reloaded on every user change, so its state follows the active account.
        AuthService.UserChanged += () =>
        {
            try { Services.VkAuthService.Load(); } catch { }
        };
        
        AppLog("App() constructor finished");
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        AppLog("OnLaunched() started");
        try
        {
            DispatcherQueue = DispatcherQueue.GetForCurrentThread();

            // Initialize network after DispatcherQueue is captured.
            try { NetworkService.EnsureInitialized(); }
            catch (Exception netEx) { AppLog("NetworkService init failed: " + netEx.Message); }

            // LaunchMainWindow rethrows its failures, so a window error lands in the outer catch
            // and the Discord and Zapret startups below are skipped.
            LaunchMainWindow();
            
            // Initialize Discord RPC
            try { DiscordRpcService.Initialize(); } catch { }
            try { Services.ZapretService.MaybeAutoStart(); } catch { }
        }
        catch (Exception ex)
        {
            AppLog($"OnLaunched EXCEPTION: {ex}");
        }
    }

	private void LaunchMainWindow()
	{
		AppLog("LaunchMainWindow() started");
		try
		{
			Window = new MainWindow();
			
			// On window close, shut down Discord presence and flush any
			// pending settings save.
			Window.Closed += (s, e) =>
			{
				try { DiscordRpcService.Shutdown(); } catch { }
				// If no MainViewModel instance exists, nothing is flushed.
				try { ViewModels.MainViewModel.Instance?.FlushPendingSaves(); } catch { }
			};

			AppLog("MainWindow instance created successfully");

			Window.Activate();
			AppLog("MainWindow.Activate() called successfully");
		}
		catch (Exception ex)
		{
			AppLog($"LaunchMainWindow EXCEPTION: {ex}");
			// Rethrowing after logging lets OnLaunched see the failure rather than continue as if
			// the window existed.
			throw;
		}
	}
}
