/*
 * Shows whether the game files are ready, with versions and cover, the start buttons, total play
 * time, and a card describing the last run when it ended with a diagnosis. Starting goes through
 * Launcher.Runner.Start, which returns a problem string or null; a problem goes to the window's
 * ShowProblem, otherwise a toast and a rebuild. Build reads the files, stored state and
 * Window.Result again each time the page is shown.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace SakatsukuLauncher
{
    // 홈: 게임 파일이 준비됐는지 보고, 게임을 시작한다. 지난 실행이 어떻게 끝났는지도 보인다.
    public class HomePage : PageBase
    {
        public HomePage(MainWindow window) : base(window) { }

        void Start(bool safe)
        {
            // Null means the game started; any other value is the text to show the user.
            string problem = Launcher.Runner.Start(safe);
            if (problem != null)
            {
                Window.ShowProblem(problem);
                return;
            }
            Window.Toast(safe ? "안전 설정으로 게임을 시작했습니다" : "게임을 시작했습니다");
            // Rebuilding lets the page see Runner.Running and swap the buttons for the running
            // message.
            Window.Refresh();
        }

        // 준비됨/없음 표시 한 조각
        static Border Mark(bool ready, string text)
        {
            return Ui.Chip(ready ? "\uE73E" : "\uE711", text + (ready ? " 준비됨" : " 없음"), Ui.Brush(ready ? "Good" : "Bad"));
        }

        protected override FrameworkElement Build()
        {
            var files = GameFiles.Check(Launcher);
            string problem = Game.Problem(Launcher);

            var about = new StackPanel { Margin = new Thickness(20, 0, 0, 0) };
            about.Children.Add(Ui.Text(files.Title, "H2"));
            about.Children.Add(Ui.Row(Mark(files.Eboot, "EBOOT.ELF"), Mark(files.Disc, "디스크"), Mark(files.Patch, "1.03 패치")));
            // A version that is an empty string is shown as "-".
            about.Children.Add(Ui.Text("디스크 " + (files.DiscVersion.Length > 0 ? files.DiscVersion : "-") +
                " · 패치 " + (files.PatchVersion.Length > 0 ? files.PatchVersion : "-"), "Caption"));
            var game = Ui.Row();
            string cover = files.Cover(Launcher, "ICON0.PNG");
            if (cover != null) game.Children.Add(Ui.Picture(cover, 160));
            game.Children.Add(about);

            var start = new StackPanel();
            // While the game runs, no start buttons are built, so this page cannot start a second
            // run.
            if (Launcher.Runner.Running)
                start.Children.Add(Ui.Text("게임이 실행 중입니다. 게임을 끄면 여기에 결과가 보입니다.", "Body"));
            else
            {
                // The problem text is shown above the buttons, and the buttons are still added.
                if (problem != null)
                {
                    var why = Ui.Text(problem, "Body");
                    why.Foreground = Ui.Brush("Bad");
                    why.Margin = new Thickness(0, 0, 0, 10);
                    start.Children.Add(why);
                }
                start.Children.Add(Ui.Row(
                    Ui.Button("게임 시작", () => Start(false), "AccentButton", "\uE768", new Thickness(0, 0, 8, 0)),
                    Ui.Button("안전 설정으로 시작", () => Start(true), null, "\uE83D")));
            }
            long seconds;
            // A stored value that does not parse leaves seconds at 0.
            long.TryParse(Launcher.State("PlayTimeSeconds", "0"), out seconds);
            var played = TimeSpan.FromSeconds(seconds);
            // TotalHours goes past a day; for example 93784 seconds shows as 26 hours and 3
            // minutes.
            var time = Ui.Text("플레이 시간 " + (int)played.TotalHours + "시간 " + played.Minutes + "분" +
                " · 마지막 실행 " + Launcher.State("LastPlayed", "없음"), "Caption");
            time.Margin = new Thickness(0, 12, 0, 0);
            start.Children.Add(time);

            var cards = new System.Collections.Generic.List<UIElement> { Ui.Card(null, game), Ui.Card("실행", start) };
            RunResult result = Window.Result;
            // Only a run with a diagnosis gets this card; a clean run is reported by a toast in
            // MainWindow.GameFinished.
            if (result != null && result.Diagnosis != null)
            {
                var buttons = Ui.Row();
                buttons.Margin = new Thickness(0, 12, 0, 0);
                // Retrying in safe mode is offered only when the diagnosis says it may help, the
                // last run was not already in safe mode, and the game is not running.
                if (result.Diagnosis.SafeModeHelps && !result.SafeMode && !Launcher.Runner.Running)
                    buttons.Children.Add(Ui.Button("안전 설정으로 다시 시작", () => Start(true), "AccentButton", "\uE72C", new Thickness(0, 0, 8, 0)));
                // 따옴표로 감싸 공백이 있는 경로도 한 인자로 넘긴다.
                buttons.Children.Add(Ui.Button("로그 열기", () => Process.Start("notepad.exe", "\"" + result.LogPath + "\""), null, "\uE8A5"));
                var advice = Ui.Text(result.Diagnosis.Advice, "Caption");
                advice.Margin = new Thickness(0, 6, 0, 0);
                cards.Add(Ui.Card("지난 실행: " + result.Diagnosis.Title, Ui.Text(result.Diagnosis.Detail, "Body"), advice, buttons));
            }
            return Ui.Page("홈", "런처는 run.bat와 같은 폴더에서 게임을 시작하고, 설정을 게임에 넘깁니다.", cards.ToArray());
        }
    }
}
