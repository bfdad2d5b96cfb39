/*
 * Builds the tools page. One card shows this PC's specs, read once per build through PcInfo. A
 * three-column grid holds buttons that each open one of the port's folders.
 */
using System.Windows;

namespace SakatsukuLauncher
{
    // 도구: 이 PC 사양과 포트 폴더의 폴더들
    public class ToolsPage : PageBase
    {
        public ToolsPage(MainWindow window) : base(window) { }

        /// <summary>
        /// The path is captured when Build runs, and Ui.OpenFolder gets it only when the button is
        /// clicked.
        /// </summary>
        UIElement Folder(string label, string path)
        {
            return Ui.Button(label, () => Ui.OpenFolder(path), null, "\uE838", new Thickness(0, 0, 8, 8));
        }

        protected override FrameworkElement Build()
        {
            // Read is called on every build. RAM and VRAM byte counts go through PcInfo.Size,
            // which turns a zero count into "?".
            PcInfo pc = PcInfo.Read();
            return Ui.Page("도구", "문제를 알릴 때 이 PC 사양을 함께 적어 주세요.",
                Ui.Card("이 PC",
                    Line("CPU", pc.Cpu, null),
                    Line("스레드", pc.Threads + "개", null),
                    Line("메모리", PcInfo.Size(pc.Ram), null),
                    Line("그래픽카드", pc.Gpu, null),
                    Line("그래픽 메모리", PcInfo.Size(pc.Vram), null),
                    Line("화면", pc.ScreenWidth + " × " + pc.ScreenHeight, null)),
                Ui.Card("폴더 열기",
                    Ui.Columns(3,
                        Folder("런처 폴더", Launcher.Dir),
                        Folder("게임 (game)", Launcher.GameDir),
                        Folder("세이브", Launcher.SavesDir),
                        Folder("백업", Launcher.BackupsDir),
                        Folder("로그", Launcher.LogsDir),
                        Folder("치트 (cheats)", Cheats.Dir(Launcher)))));
        }
    }
}
