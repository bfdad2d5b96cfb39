/*
 * Builds the window as a grid with a 200-pixel side bar and a content column, with the toast laid
 * over the bottom of the content column. Pages are registered once, in side bar order, and
 * Navigate is the single path for switching: it hides the old page, puts the new page's View into
 * the shared content control, calls Shown to rebuild it and redraws the side bar. Toasts reuse one
 * border and a three-second timer that restarts on each new message. ShowProblem and a diagnosed
 * GameFinished both route to home, and closing the window calls Hidden on the current page.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SakatsukuLauncher
{
    /// <summary>
    /// The launcher's one window: a side bar of the pages and the current page's view beside it.
    /// Pages call back into it for navigation, toasts and dialogs.
    /// </summary>
    public class MainWindow : Window
    {
        public readonly Launcher Launcher;

        /// <summary>How the last run of the game ended, kept for the home page; null before one.</summary>
        public RunResult Result;

        // 옆 막대 차례대로: 키, 보일 이름, 아이콘 (Shots.Run과 같은 순서)
        readonly List<string[]> tabs = new List<string[]>();
        readonly Dictionary<string, IPage> pages = new Dictionary<string, IPage>();
        readonly StackPanel side = new StackPanel { Margin = new Thickness(12, 16, 12, 16) };
        readonly ContentControl content = new ContentControl();
        readonly TextBlock toastText = new TextBlock { Foreground = System.Windows.Media.Brushes.White, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Assigned once in the constructor because its Child needs toastText.
        /// </summary>
        readonly Border toast;
        readonly DispatcherTimer toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Null until the first Navigate; Refresh and Closed check for that.
        /// </summary>
        string current;

        public MainWindow(Launcher launcher)
        {
            Launcher = launcher;
            Title = "사카츠쿠 런처";
            Width = 1200;
            Height = 820;
            MinWidth = 900;
            MinHeight = 560;
            Background = Ui.Brush("WindowBackground");
            // The order of these calls is the side bar order.
            Add("home", "홈", "\uE80F", new HomePage(this));
            Add("settings", "설정", "\uE713", new SettingsPage(this));
            Add("controllers", "컨트롤러", "\uE7FC", new ControllerPage(this));
            Add("saves", "세이브", "\uE74E", new SavesPage(this));
            Add("cheats", "치트", "\uE945", new CheatsPage(this));
            Add("players", "선수", "\uE716", new PlayersPage(this));
            Add("lists", "목록", "\uE8FD", new ListsPage(this));
            Add("logs", "로그", "\uE9F9", new LogsPage(this));
            Add("tools", "도구", "\uE90F", new ToolsPage(this));

            // 잠깐 보였다가 저절로 사라지는 알림
            toast = new Border
            {
                Background = Ui.Brush("Text"), CornerRadius = new CornerRadius(8), Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(0, 0, 0, 24), MaxWidth = 640, Child = toastText,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Visibility = Visibility.Collapsed,
            };
            // Stopping in the tick makes the timer fire once per toast.
            toastTimer.Tick += delegate { toastTimer.Stop(); toast.Visibility = Visibility.Collapsed; };

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            root.ColumnDefinitions.Add(new ColumnDefinition());
            root.Children.Add(new Border { Background = Ui.Brush("AccentSoft"), Child = side });
            Grid.SetColumn(content, 1);
            root.Children.Add(content);
            // Same cell as content and added after it, so the toast is drawn on top at the bottom
            // center.
            Grid.SetColumn(toast, 1);
            root.Children.Add(toast);
            Content = root;
            Closed += delegate { if (current != null) pages[current].Hidden(); };

            // Called last, once the layout is built, so the home page and the side bar appear on
            // open.
            Navigate("home");
        }

        void Add(string key, string label, string glyph, IPage page)
        {
            tabs.Add(new[] { key, label, glyph });
            pages[key] = page;
        }

        void DrawSide()
        {
            side.Children.Clear();
            foreach (var tab in tabs)
            {
                string key = tab[0];
                // Each button's handler holds its own key copy.
                var button = Ui.Button(tab[1], () => Navigate(key), key == current ? "AccentButton" : null, tab[2], new Thickness(0, 0, 0, 6));
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                side.Children.Add(button);
            }
        }

        /// <summary>Hides the current page and shows the one under key; an unknown key does nothing.</summary>
        public void Navigate(string key)
        {
            IPage page;
            // An unknown key returns before the current page is hidden.
            if (!pages.TryGetValue(key, out page)) return;
            // Navigating to the key already shown hides it and shows it again, which rebuilds it.
            if (current != null) pages[current].Hidden();
            current = key;
            content.Content = page.View;
            page.Shown();
            // The whole side bar is rebuilt so only the current page's button has the accent
            // style.
            DrawSide();
        }

        /// <summary>Builds the current page again.</summary>
        public void Refresh()
        {
            if (current != null) pages[current].Shown();
        }

        public void Toast(string text)
        {
            toastText.Text = text;
            toast.Visibility = Visibility.Visible;
            // Stopping first restarts the three seconds, so a second toast stays its full time.
            toastTimer.Stop();
            toastTimer.Start();
        }

        /// <summary>A small modal dialog; action runs only when the user picks okLabel.</summary>
        public void Confirm(string title, string message, string okLabel, Action action)
        {
            // Set only by the OK button; closing through cancel or the title bar leaves it false.
            bool ok = false;
            var dialog = new Window
            {
                Owner = this, Title = title, SizeToContent = SizeToContent.WidthAndHeight, MaxWidth = 520,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false, Background = Background,
            };
            var buttons = Ui.Row(
                Ui.Button(okLabel, () => { ok = true; dialog.Close(); }, "AccentButton", null, new Thickness(0, 0, 8, 0)),
                Ui.Button("취소", () => dialog.Close()));
            buttons.Margin = new Thickness(0, 16, 0, 0);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(Ui.Text(title, "H2"));
            panel.Children.Add(Ui.Text(message, "Body"));
            panel.Children.Add(buttons);
            dialog.Content = panel;
            // ShowDialog blocks until the dialog closes, so action runs after it is gone.
            dialog.ShowDialog();
            if (ok) action();
        }

        public void Error(string title, Exception exception)
        {
            MessageBox.Show(this, exception.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>Goes home and shows why the game could not start.</summary>
        public void ShowProblem(string problem)
        {
            // Navigating first puts the home page behind the message box.
            Navigate("home");
            MessageBox.Show(this, problem, "게임을 시작하지 못했습니다", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Keeps the result for the home page and goes home; a clean run only toasts its play
        /// time.
        /// </summary>
        public void GameFinished(RunResult result)
        {
            Result = result;
            // A diagnosed run goes home, where Build shows the last-run card from Result.
            if (result.Diagnosis != null)
            {
                Navigate("home");
                return;
            }
            // For example a run of 1 hour 2 minutes 3 seconds shows 01:02:03.
            Toast("게임을 마쳤습니다 · 플레이 시간 " + result.Ran.ToString(@"hh\:mm\:ss"));
            // A clean run stays on the current page and only rebuilds it.
            Refresh();
        }
    }
}
