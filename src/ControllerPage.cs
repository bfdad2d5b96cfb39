/*
 * Shows which of the four XInput pad slots are connected, along with a fixed table that maps PS3
 * buttons to pad and keyboard inputs. The connection state is kept as a four-character string in
 * seen. Shown captures that string and starts a one-second timer that re-checks it while the page
 * is visible. The timer re-runs the base Shown only when the string changes, and Build reads seen
 * to label each slot. Hidden stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SakatsukuLauncher
{
    /// <summary>
    /// What is plugged in, read live, and the button layout in PS3, pad and keyboard terms.
    /// </summary>
    public class ControllerPage : PageBase
    {
        DispatcherTimer poll;
        /// <summary>
        /// Holds one '1' or '0' per slot, for example "1000" when only 1P is connected; it stays
        /// empty until the first Shown, and Build treats empty as all slots disconnected.
        /// </summary>
        string seen = "";

        public ControllerPage(MainWindow window) : base(window) {}

        static string Connections()
        {
            string s = "";
            // Slot i maps to character i, so index 0 is 1P.
            for (uint i = 0; i < 4; i++) s += XInput.Connected(i) ? "1" : "0";
            return s;
        }

        public override void Shown()
        {
            // Hot-plug: re-scan once a second.
            seen = Connections();
            base.Shown();
            // The timer is created once and reused across later Shown and Hidden cycles, so the
            // Tick handler is attached only once.
            if (poll == null)
            {
                poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                poll.Tick += delegate
                {
                    string now = Connections();
                    // Nothing is redone when the connections are unchanged.
                    if (now == seen) return;
                    seen = now;
                    base.Shown();
                };
            }
            poll.Start();
        }

        public override void Hidden() { if (poll != null) poll.Stop(); }

        protected override FrameworkElement Build()
        {
            var pads = new StackPanel();
            for (int i = 0; i < 4; i++)
            {
                // The length check guards against the empty initial value, which would otherwise
                // be indexed out of range.
                bool on = seen.Length == 4 && seen[i] == '1';
                // The keyboard hint appears only on an empty 1P row, and only when the Keyboard
                // setting is on.
                pads.Children.Add(Line((i + 1) + "P", on ? "연결됨 (XInput 패드 " + (i + 1) + ")" : "없음" + (i == 0 && Launcher.On("Keyboard") ? " · 키보드로 조작" : ""),
                    on ? Ui.Brush("Good") : null));
            }
            pads.Children.Add(Ui.Text("Xbox 호환 패드(XInput)를 씁니다. DualShock·DualSense는 Steam 입력이나 DS4Windows로 XInput 패드로 바꿔 연결하세요.", "Caption"));

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            string[,] layout = { { "PS3", "패드 (XInput)", "키보드 (1P, 패드 없을 때)" }, { "×", "A", "Z" }, { "○", "B", "X" },
                { "□", "X", "A" }, { "△", "Y", "S" }, { "L1 / R1", "LB / RB", "Q / W" }, { "L2 / R2", "LT / RT", "1 / 2" },
                { "L3 / R3", "스틱 누르기", "—" }, { "START", "Start (☰)", "Enter" }, { "SELECT", "Back (⧉)", "Tab" },
                { "방향 버튼", "방향 패드", "방향키" }, { "왼쪽 스틱", "왼쪽 스틱", "방향키 (같이 움직임)" },
                { "오른쪽 스틱", "오른쪽 스틱", "—" } };
            // Row 0 is the header row in Caption style; every other row is Body, with the PS3
            // column in semibold.
            for (int r = 0; r < layout.GetLength(0); r++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < 3; c++)
                {
                    var t = Ui.Text(layout[r, c], r == 0 ? "Caption" : "Body");
                    t.Margin = new Thickness(0, 0, 0, 8);
                    if (r > 0 && c == 0) t.FontWeight = FontWeights.SemiBold;
                    Grid.SetRow(t, r);
                    Grid.SetColumn(t, c);
                    grid.Children.Add(t);
                }
            }
            return Ui.Page("컨트롤러", "버튼 배치는 포트에 정해져 있습니다. 패드를 꽂거나 빼면 바로 바뀝니다.",
                Ui.Card("연결된 패드", pads),
                Ui.Card("버튼 배치", grid, Ui.Text("키보드는 1P 패드가 없을 때만, 게임 창이 앞에 있을 때만 쓰입니다. 끄려면 설정 → 키보드로 조작.", "Caption")));
        }
    }
}
