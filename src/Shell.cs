/*
 * Starts the launcher application by setting up WPF with the embedded theme. It then does one of
 * three things: renders every page to PNG files (--shot dir), launches the game straight away
 * (--play), or opens the main window. The application shuts down only through explicit calls: when
 * the window closes, when a --play run ends with no diagnosis and no window shown, or when the
 * screenshot pass ends.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace SakatsukuLauncher
{
    static class Program
    {
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        [STAThread]
        static int Main(string[] args)
        {
            // A failure of the DPI call is ignored and startup continues.
            try { SetProcessDPIAware(); } catch { }

            // Explicit shutdown keeps the app alive in --play mode while no window is open.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            using (Stream theme = typeof(Program).Assembly.GetManifestResourceStream("Theme.xaml"))
                app.Resources = (ResourceDictionary)XamlReader.Load(theme);

            var launcher = new Launcher(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'));

            int shot = Array.FindIndex(args, a => a.Equals("--shot", StringComparison.OrdinalIgnoreCase));
            // A "--shot" given as the last argument has no folder after it and is ignored, so
            // normal startup follows.
            if (shot >= 0 && shot + 1 < args.Length)
                return Shots.Run(app, launcher, args[shot + 1]);

            bool playNow = args.Any(a => a.Equals("--play", StringComparison.OrdinalIgnoreCase));
            MainWindow window = null;
            // At most one window is created; later calls show and activate the same one.
            Func<MainWindow> showWindow = delegate
            {
                if (window == null)
                {
                    window = new MainWindow(launcher);
                    window.Closed += delegate { app.Shutdown(); };
                }
                window.Show();
                window.Activate();
                return window;
            };

            launcher.Runner.Finished += delegate(RunResult result)
            {
                // With --play and no window opened, a run whose Diagnosis is null ends the app;
                // otherwise the window opens and receives the result.
                if (window == null && result.Diagnosis == null) { app.Shutdown(); return; }
                showWindow().GameFinished(result);
            };
            if (playNow)
            {
                string problem = launcher.Runner.Start(false);
                // A refused --play start opens the window showing the reason.
                if (problem != null) showWindow().ShowProblem(problem);
            }
            else
                showWindow();

            return app.Run();
        }
    }

    public static class Shots
    {
        /// <summary>Renders every page of the real window to PNGs in dir. LAUNCHER_SHOT_HEIGHT, when
        /// set, gives the window's height.</summary>
        public static int Run(Application app, Launcher launcher, string dir)
        {
            Directory.CreateDirectory(dir);
            // The window sits far off-screen and is never activated, so the capture does not
            // appear on the desktop.
            var window = new MainWindow(launcher)
            {
                WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = 0,
                ShowActivated = false, ShowInTaskbar = false
            };
            int height;
            if (int.TryParse(Environment.GetEnvironmentVariable("LAUNCHER_SHOT_HEIGHT"), out height) && height > 0)
                window.Height = height;
            window.Show();

            string[] keys = { "home", "settings", "controllers", "saves", "cheats", "players", "lists", "logs", "tools" };
            int i = 0;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            timer.Tick += delegate
            {
                // Each tick saves the page navigated to on the previous tick, giving it 800 ms to
                // render; nine pages take ten ticks, and the last tick only saves.
                if (i > 0) Save(window, Path.Combine(dir, keys[i - 1] + ".png"));
                if (i == keys.Length)
                {
                    timer.Stop();
                    app.Shutdown();
                    return;
                }
                window.Navigate(keys[i++]);
            };
            timer.Start();
            return app.Run();
        }

        static void Save(Window window, string path)
        {
            var content = (FrameworkElement)window.Content;
            int w = (int)content.ActualWidth, h = (int)content.ActualHeight;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The window background is drawn first so that transparent parts of the content
                // are filled with it in the PNG.
                dc.DrawRectangle(window.Background, null, new Rect(0, 0, w, h));
                dc.DrawRectangle(new VisualBrush(content), null, new Rect(0, 0, w, h));
            }
            // At 96 DPI, one pixel equals one device-independent unit of the content's measured
            // size.
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var file = File.Create(path)) enc.Save(file);
        }
    }
}
