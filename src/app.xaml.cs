using System;
using System.IO;
using System.Threading;
using System.Windows;
using FreeAutoClicker.App.Models;
using FreeAutoClicker.App.Services;
using System.Linq;

namespace FreeAutoClicker.App
{
    public partial class App : Application
    {
        private const string SingleInstanceProductId = "FreeAutoClicker.8.0";
        private SingleInstanceCoordinator? _singleInstance;
        private int _pendingActivation;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Help, version and invalid arguments skip the single-instance check, so they never
            // hand off to or block a running copy; Application_Startup reports them and exits.
            if (IsAuxiliaryOrNonInteractiveInvocation(e.Args))
            {
                base.OnStartup(e);
                return;
            }

            try
            {
                _singleInstance = new SingleInstanceCoordinator(SingleInstanceProductId);

                if (!_singleInstance.IsPrimary)
                {
                    // A second copy must exit whether or not the hand-off reached the first one;
                    // exit code 0 means the signal was delivered, 1 that it was not.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    bool handedOff = _singleInstance.SignalPrimary();
                    Shutdown(handedOff ? 0 : 1);
                    return;
                }

                // The callback runs off the UI thread, so it records the request with Interlocked
                // and marshals activation to the dispatcher.
                _singleInstance.StartListening(() =>
                {
                    Interlocked.Exchange(ref _pendingActivation, 1);
                    Dispatcher.BeginInvoke(new Action(ActivatePrimaryWindow));
                });
            }
            catch
            {
                Shutdown(1);
                return;
            }

            base.OnStartup(e);
            // The listener may fire before the main window exists; ActivatePrimaryWindow then only
            // leaves the flag set, so it is checked again once startup has run.
            if (Interlocked.Exchange(ref _pendingActivation, 0) != 0)
            {
                ActivatePrimaryWindow();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _singleInstance?.Dispose();
            _singleInstance = null;
            base.OnExit(e);
        }

        private void ActivatePrimaryWindow()
        {
            // Before MainWindow is assigned the request is kept pending instead of being dropped.
            if (MainWindow is not MainWindow window)
            {
                Interlocked.Exchange(ref _pendingActivation, 1);
                return;
            }

            Interlocked.Exchange(ref _pendingActivation, 0);
            window.Show();
            window.WindowState = WindowState.Normal;
            window.Activate();
            // Toggling Topmost on and off brings the window to the front without leaving it pinned
            // above other windows.
            window.Topmost = true;
            window.Topmost = false;
            window.Focus();
        }

        private static bool IsAuxiliaryOrNonInteractiveInvocation(string[] args)
        {
            CommandLineMode mode = CommandLineOptions.Parse(args).Mode;
            return mode is CommandLineMode.Help
                or CommandLineMode.Version
                or CommandLineMode.Invalid;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // These switches are refused in an interactive launch and exit with code 1.
            if (e.Args.Any(static value => value.Equals("--render-ui", StringComparison.OrdinalIgnoreCase)
                || value.Equals("--render-picker", StringComparison.OrdinalIgnoreCase)
                || value.Equals("--verify-product-e2e", StringComparison.OrdinalIgnoreCase)))
            {
                Shutdown(1);
                return;
            }

            CommandLineOptions options = CommandLineOptions.Parse(e.Args);
            if (options.Mode == CommandLineMode.Invalid)
            {
                // Exit code 64 marks unusable command-line arguments.
                Shutdown(64);
                return;
            }

            if (options.Mode == CommandLineMode.Help)
            {
                MessageBox.Show(
                    LocalizationService.Get("CommandLineHelp"),
                    "Free Auto Clicker 8.0.0",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown(0);
                return;
            }

            if (options.Mode == CommandLineMode.Version)
            {
                MessageBox.Show(
                    "Free Auto Clicker 8.0.0",
                    "Free Auto Clicker",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Shutdown(0);
                return;
            }

            // The data directory is made absolute here, so a relative argument resolves against
            // the launch working directory.
            var dataDirectory = string.IsNullOrWhiteSpace(options.DataDirectory)
                ? null
                : System.IO.Path.GetFullPath(options.DataDirectory);
            var mainWindow = new MainWindow(dataDirectory);
            MainWindow = mainWindow;

            string? importPath = options.ImportProfile;
            if (!string.IsNullOrWhiteSpace(importPath))
            {
                try
                {
                    mainWindow.ImportProfileFromCommandLine(System.IO.Path.GetFullPath(importPath));
                }
                catch (Exception ex)
                {
                    var message = ex is UserFacingException user
                        ? LocalizationService.Format(user.ResourceKey, user.Values)
                        : LocalizationService.Get("ProfileInvalid");
                    MessageBox.Show(message, LocalizationService.Get("Import"), MessageBoxButton.OK, MessageBoxImage.Error);
                    // Closing the only window would otherwise shut down with the default code;
                    // explicit mode lets the import failure exit with code 2.
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    mainWindow.Close();
                    Shutdown(2);
                    return;
                }
            }

            mainWindow.Show();
        }

        private static void SaveWindowImage(Window window, string output)
        {
            window.UpdateLayout();
            // Pixel size is the DIP size times the DPI scale; a 400-wide window at 150% renders
            // 600 pixels at 144 dpi.
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(window);
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(window.ActualWidth * dpi.DpiScaleX),
                (int)(window.ActualHeight * dpi.DpiScaleY),
                96d * dpi.DpiScaleX,
                96d * dpi.DpiScaleY,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(window);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(output)!);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var stream = File.Create(output);
            encoder.Save(stream);
        }
    }
}
