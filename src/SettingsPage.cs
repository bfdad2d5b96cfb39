/*
 * Builds the settings page, where each control writes its key to the launcher settings at once
 * through Set, which also shows a toast. Toggles refresh the window so rows dimmed by Dim follow
 * the current state, for example the 60 Hz motion rows under Fps60. An environment panel lists the
 * non-null values from Settings.Environment as KEY=value lines. The Korean patch card installs
 * from a chosen exe through KoreanPatch.Install and turns the setting on, or removes the mods
 * folder and turns it off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace SakatsukuLauncher
{
    // 설정: 런처가 시작할 때 게임 프로세스에 환경변수로 넘깁니다
    // (포트에는 설정 파일이 없습니다). 값은 launcher.ini에 바로 저장됩니다.
    public class SettingsPage : PageBase
    {
        public SettingsPage(MainWindow window) : base(window) { }

        void Set(string key, string value)
        {
            // Every change is saved immediately; there is no batching and no undo.
            Launcher.SetSetting(key, value);
            Window.Toast("저장했습니다");
        }

        UIElement Toggle(string key)
        {
            // Stored as "1" or "0", then the page is rebuilt so rows that depend on this key
            // redraw as enabled or dimmed.
            return Ui.Switch(Launcher.On(key), on => { Set(key, on ? "1" : "0"); Window.Refresh(); }, null);
        }

        // 고르면 저장할 값과 화면에 보일 글을 짝으로 고릅니다.
        UIElement Pick(string key, params string[] valueLabelPairs)
        {
            // Unlike Toggle, a choice does not refresh the page; only the value is saved and the
            // toast shown.
            return Ui.Choices(Launcher.Setting(key), v => Set(key, v), valueLabelPairs);
        }

        // 한글패치 카드. 한글 파일은 game\mods\korean에 두고 원본 게임 파일은 건드리지 않습니다.
        FrameworkElement KoreanCard()
        {
            // Decides both the install button's label and whether the toggle row is usable;
            // without an install the toggle is dimmed and disabled.
            bool installed = KoreanPatch.Installed(Launcher);
            var buttons = new List<UIElement> { Ui.Button(installed ? "다시 설치" : "설치", InstallKorean) };
            if (installed)
            {
                buttons.Add(Ui.Button("삭제", () =>
                    Window.Confirm("한글패치 삭제",
                        "game\\mods\\korean 폴더를 지웁니다. 원본 게임 파일은 처음부터 그대로입니다.",
                        "삭제", () =>
                        {
                            KoreanPatch.Remove(Launcher);
                            // The setting is turned off with the files so it does not stay on
                            // after the patch is gone.
                            Launcher.SetSetting("KoreanPatch", "0");
                            Window.Toast("한글패치를 지웠습니다");
                            Window.Refresh();
                        })));
            }
            return Ui.Card("한글패치",
                Dim(Ui.Setting("한글패치 사용",
                        installed
                        ? KoreanPatch.Info(Launcher) + ". 원본 파일은 그대로 두고 이 한글 파일을 먼저 읽습니다. 끄면 다음 실행부터 일본어 원본입니다."
                        : "먼저 아래에서 한글패치를 설치하세요.",
                        Toggle("KoreanPatch")),
                    installed),
                Ui.Setting("한글패치 설치",
                        "한글패치 exe를 고르면 실행하지 않고 안의 데이터만 읽어 game\\mods\\korean 폴더에 한글 파일을 만듭니다. 게임 원본 파일은 바꾸지 않습니다.",
                        Ui.Row(buttons.ToArray())));
        }

        void InstallKorean()
        {
            var dialog = new OpenFileDialog
            {
                Title = "한글패치 파일 (Sakatsuku_Korean_Patch_*.exe)",
                Filter = "한글패치 (*.exe)|*.exe"
            };
            if (dialog.ShowDialog(Window) != true)
            {
                return;
            }

            string message;
            try
            {
                // The wait cursor covers the install; finally always clears it and rebuilds the
                // page, even when Install throws.
                Mouse.OverrideCursor = Cursors.Wait;
                message = KoreanPatch.Install(Launcher, dialog.FileName);
                // 방금 설치했으면 바로 켭니다.
                Launcher.SetSetting("KoreanPatch", "1");
                Window.Toast(message + " 설치, 다음 실행부터 한글");
            }
            catch (Exception e)
            {
                Window.Error("한글패치를 설치하지 못했습니다", e);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                Window.Refresh();
            }
        }

        /// <summary>
        /// Disables the element, fades it to 45% opacity and returns the same element so it can sit
        /// inline in the Ui.Card calls.
        /// </summary>
        static FrameworkElement Dim(FrameworkElement setting, bool enabled)
        {
            setting.IsEnabled = enabled;
            setting.Opacity = enabled ? 1.0 : 0.45;
            return setting;
        }

        protected override FrameworkElement Build()
        {
            bool fps60 = Launcher.On("Fps60");
            bool cache = Launcher.On("VertexCache");
            int save;
            // A missing or non-numeric value shows on the slider as 10.
            if (!int.TryParse(Launcher.Setting("BackupsToKeep"), out save)) save = 10;

            // '실행'이 게임에 넘기는 실제 값.
            var env = new StackPanel();
            // Null values are skipped, so the panel lists only the variables that are set.
            foreach (var pair in Settings.Environment(Launcher, false).Where(p => p.Value != null))
            {
                env.Children.Add(new TextBlock
                {
                    Text = pair.Key + "=" + pair.Value,
                    FontFamily = Ui.Res<FontFamily>("MonoFont"),
                    FontSize = 12,
                    Foreground = Ui.Brush("SubText")
                });
            }

            return Ui.Page("설정",
                "바꾸면 바로 launcher.ini에 저장되고, 다음에 게임을 시작할 때 적용됩니다.",
                Ui.Card("60fps",
                    Ui.Setting("60fps 모드",
                        "게임을 1초 60틱으로 돌립니다. 경기 계산은 30Hz 그대로라 결과는 원본과 같고, 게임 속도도 원래 속도입니다.",
                        Toggle("Fps60")),
                    Dim(Ui.Setting("선수 움직임 60Hz",
                            "경기 계산이 없는 틱에 선수 애니메이션을 반 스텝 앞당겨 그립니다. 경기 결과는 바뀌지 않습니다.",
                            Toggle("PlayerMotion60")),
                        fps60),
                    Dim(Ui.Setting("공 움직임 60Hz",
                            "같은 틱에 공이 그려지는 위치만 반 스텝 앞당깁니다 (공 자체는 그대로). 차기·튕김·멈춤은 그대로 둡니다.",
                            Toggle("BallMotion60")),
                        fps60),
                    Ui.Setting("공 순간이동 부드럽게",
                        "착지 뒤나 드리블 중에 공이 잠깐 멈췄다가 순간이동하는 장면을 화면에서만 미끄러지듯 이어서 그립니다. 차는 순간과 재시작은 그대로 두고, 경기 계산은 건드리지 않습니다. 30fps 모드에서도 적용됩니다.",
                        Toggle("BallHopSmooth"))),
                Ui.Card("렌더러",
                    Ui.Setting("정점 캐시",
                        "같은 정점 데이터를 다시 변환하지 않아 무거운 장면의 프레임이 오릅니다.",
                        Toggle("VertexCache")),
                    Dim(Ui.Setting("정점 캐시 용량",
                            "PC 메모리에서 쓰는 최대 크기입니다.",
                            Pick("VertexCacheMB",
                                "256", "256 MB",
                                "512", "512 MB",
                                "1024", "1 GB (기본)",
                                "2048", "2 GB")),
                        cache),
                    Ui.Setting("수직 동기화 (VSync)",
                        "끄면 화면이 찢어져 보일 수 있습니다. 게임 속도는 바뀌지 않습니다.",
                        Toggle("VSync")),
                    Ui.Setting("고주사율 모니터 프레임 간격 맞춤",
                        "120/180/240Hz 모니터에서 프레임마다 같은 시간(16.7ms) 보이게 합니다. 고르게 보이지만, 무거운 장면에서 늦은 프레임은 33ms 보입니다. 직접 비교해 보고 정하세요.",
                        Toggle("SyncHighRefresh"))),
                KoreanCard(),
                Ui.Card("소리와 조작",
                    Ui.Setting("소리 끄기", null, Toggle("Mute")),
                    Ui.Setting("키보드로 조작",
                        "패드가 연결되지 않았을 때 1P를 키보드로 조작합니다 (배치는 컨트롤러 페이지).",
                        Toggle("Keyboard"))),
                Ui.Card("세이브 백업",
                    Ui.Setting("실행 전 자동 백업",
                        "게임을 시작할 때마다 세이브 전체를 gamedata\\backups에 zip으로 남깁니다.",
                        Toggle("AutoBackup")),
                    Ui.Setting("보관할 백업 수",
                        "넘으면 가장 오래된 것부터 지웁니다.",
                        Ui.Slider(3, 30, save, 1, v => ((int)v) + "개", v => Set("BackupsToKeep", ((int)v).ToString())))),
                Ui.Card("게임에 넘기는 값",
                    Ui.Text("포트에는 설정 파일이 없어서, 런처가 게임을 시작할 때 아래 환경변수로 넘깁니다 (run.bat와 같은 방식).", "Caption"),
                    env,
                    Ui.Row(Ui.Button("기본값으로 되돌리기", () =>
                        Window.Confirm("설정 되돌리기",
                            "모든 설정을 기본값(60fps 모드, 선수·공 60Hz, 공 순간이동 보간, 정점 캐시 1 GB, VSync, 자동 백업)으로 되돌립니다.",
                            "되돌리기",
                            () =>
                            {
                                // Writes Settings.Default for each key in Settings.Keys, one
                                // SetSetting per key, then refreshes once so every row shows the
                                // defaults.
                                foreach (string key in Settings.Keys)
                                {
                                    Launcher.SetSetting(key, Settings.Default(key));
                                }
                                Window.Toast("기본값으로 되돌렸습니다");
                                Window.Refresh();
                            }), glyph: "\uE777", margin: new Thickness(0, 14, 8, 0)),
                        Ui.Button("launcher.ini 열기", () =>
                        {
                            if (!File.Exists(Launcher.StatePath))
                            {
                                // 전부 기본값이면 아직 파일이 없을 수 있습니다.
                                Launcher.SetSetting("Fps60", Launcher.Setting("Fps60"));
                            }
                            // Writing Fps60 with its own value above makes sure launcher.ini
                            // exists before Notepad opens it; the path is quoted so folders with
                            // spaces still work.
                            System.Diagnostics.Process.Start("notepad.exe", "\"" + Launcher.StatePath + "\"");
                        }, glyph: "\uE8E5", margin: new Thickness(0, 14, 0, 0)))));
        }
    }
}
