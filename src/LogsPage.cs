/*
 * Lists every launcher log as a button showing start time, safe mode, how the run ended and play
 * time, and shows the tail of the picked one. Clicking a row stores its path in selected and calls
 * Shown, which rebuilds the whole page with that row highlighted and its last 200 lines in the
 * text box.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SakatsukuLauncher
{
    // 로그: 게임을 실행할 때마다 남긴 로그와 각 실행이 어떻게 끝났는지
    public class LogsPage : PageBase
    {
        /// <summary>
        /// The picked log's path; it survives a rebuild. Null picks the newest.
        /// </summary>
        string selected;

        public LogsPage(MainWindow window) : base(window) { }

        static string Ending(LogInfo log)
        {
            // Without an exit code the log cannot tell a run in progress from one that stopped
            // abnormally.
            if (log.ExitCode == null) return "실행 중이거나 비정상 종료";
            if (log.ExitCode == "0") return "정상 종료";
            int code;
            // A code that does not parse leaves 0; "0" itself already returned above, so a 0
            // passed on below comes only from text that is not a number.
            int.TryParse(log.ExitCode, out code);
            // Each row reads the last 300 lines of its own log to diagnose it, on every rebuild.
            Diagnosis diagnosis = Diagnosis.Of(code, Logs.Tail(log.Path, 300));
            return "종료 코드 " + log.ExitCode + (diagnosis != null ? " · " + diagnosis.Title : "");
        }

        protected override FrameworkElement Build()
        {
            var logs = Logs.List(Launcher.LogsDir);
            var open = Ui.Button("로그 폴더 열기", () => Ui.OpenFolder(Launcher.LogsDir), null, "\uE838", new Thickness(0, 0, 0, 12));
            open.HorizontalAlignment = HorizontalAlignment.Left;
            if (logs.Count == 0)
                return Ui.Page("로그", null, Ui.Card(null, open, Ui.Text("아직 로그가 없습니다. 게임을 시작하면 logs\\launcher에 남습니다.", "Caption")));

            // Falls back to the first listed log when nothing is picked yet or the picked file is
            // no longer listed.
            if (selected == null || !logs.Any(l => l.Path == selected)) selected = logs[0].Path;
            var rows = new StackPanel();
            rows.Children.Add(open);
            foreach (LogInfo log in logs)
            {
                string path = log.Path;
                var row = Ui.Button(log.Started.ToString("yyyy-MM-dd HH:mm:ss") + (log.Safe ? " · 안전 설정" : "") + " · " + Ending(log) +
                        (log.PlayTime != null ? " · " + log.PlayTime : ""),
                    () => { selected = path; Shown(); }, path == selected ? "AccentButton" : null);
                row.HorizontalContentAlignment = HorizontalAlignment.Left;
                row.Margin = new Thickness(0, 0, 0, 4);
                rows.Children.Add(row);
            }

            var tail = new TextBox
            {
                Text = Logs.Tail(selected, 200), IsReadOnly = true, FontFamily = Ui.Res<FontFamily>("MonoFont"), FontSize = 12,
                MaxHeight = 520, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            return Ui.Page("로그", "게임을 실행할 때마다 logs\\launcher에 남긴 로그입니다. 고르면 끝부분 200줄이 보입니다.",
                Ui.Card("실행 기록", rows),
                Ui.Card(System.IO.Path.GetFileName(selected), tail));
        }
    }
}
