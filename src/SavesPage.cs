/*
 * Lists the game's saves and the zip backups, with buttons to back up now, open the save and
 * backup folders, and restore a backup. Backup and restore are done by SaveStore; after either
 * succeeds, Window.Refresh rebuilds the page so both lists show the new files. Restore first asks
 * through Window.Confirm, and a failure is shown with Window.Error instead of escaping the click
 * handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SakatsukuLauncher
{
    // 세이브: 게임 세이브 목록, 지금 백업, 백업으로 되돌리기
    public class SavesPage : PageBase
    {
        public SavesPage(MainWindow window) : base(window) { }

        // 세이브 하나: 그림, 제목, 설명, 폴더 이름·바뀐 때·크기
        static FrameworkElement SaveRow(SaveInfo save)
        {
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // A save with an empty title falls back to its folder name.
            var title = Ui.Text(save.Title.Length > 0 ? save.Title : save.Name, "Body");
            title.FontWeight = FontWeights.SemiBold;
            text.Children.Add(title);
            // Empty subtitle or detail lines are skipped rather than leaving blank rows.
            foreach (string line in new[] { save.SubTitle, save.Detail })
                if (line.Length > 0) text.Children.Add(Ui.Text(line, "Caption"));
            text.Children.Add(Ui.Text(save.Name + " · " + save.Changed.ToString("yyyy-MM-dd HH:mm") + " · " + PcInfo.Size(save.Size), "Caption"));

            var row = Ui.Row();
            row.Margin = new Thickness(0, 0, 0, 12);
            // The picture is optional; without an icon the row starts with the text.
            if (save.Icon != null)
            {
                var icon = Ui.Picture(save.Icon, 120);
                icon.Margin = new Thickness(0, 0, 14, 0);
                row.Children.Add(icon);
            }
            row.Children.Add(text);
            return row;
        }

        void BackupNow()
        {
            // A null path means SaveStore found nothing to back up.
            string backup = SaveStore.Backup(Launcher, "manual");
            if (backup == null)
            {
                Window.Toast("백업할 세이브가 없습니다");
                return;
            }
            Window.Toast("백업했습니다: " + SaveStore.Describe(backup));
            Window.Refresh();
        }

        void Restore(string backup)
        {
            Window.Confirm("세이브 복원",
                SaveStore.Describe(backup) + " 백업으로 세이브를 되돌립니다. 지금 세이브는 먼저 백업해 둡니다.",
                "복원", () =>
                {
                    // The restore runs only after the user picks 복원 in the dialog.
                    try
                    {
                        SaveStore.Restore(Launcher, backup);
                    }
                    catch (Exception e)
                    {
                        // 게임이 실행 중이거나 zip이 망가졌을 때
                        Window.Error("세이브를 복원하지 못했습니다", e);
                        // Returning here skips the success toast and the refresh, so the page
                        // keeps its lists.
                        return;
                    }
                    Window.Toast("복원했습니다: " + SaveStore.Describe(backup));
                    Window.Refresh();
                });
        }

        protected override FrameworkElement Build()
        {
            var saves = new List<UIElement>();
            foreach (SaveInfo save in SaveStore.List(Launcher)) saves.Add(SaveRow(save));
            // With no saves, the searched folder is shown instead.
            if (saves.Count == 0) saves.Add(Ui.Text("세이브가 없습니다. 이 폴더에서 찾습니다: " + Launcher.SavesDir, "Caption"));

            var backups = new List<UIElement>
            {
                Ui.Row(Ui.Button("지금 백업", BackupNow, "AccentButton", "\uE74E", new Thickness(0, 0, 8, 14)),
                    Ui.Button("세이브 폴더 열기", () => Ui.OpenFolder(Launcher.SavesDir), null, "\uE838", new Thickness(0, 0, 8, 14)),
                    Ui.Button("백업 폴더 열기", () => Ui.OpenFolder(Launcher.BackupsDir), null, "\uE838", new Thickness(0, 0, 0, 14)))
            };
            foreach (string backup in SaveStore.Backups(Launcher))
            {
                string path = backup;   // 줄마다 자기 백업을 잡는다
                backups.Add(Ui.Setting(SaveStore.Describe(path), Path.GetFileName(path), Ui.Button("복원", () => Restore(path))));
            }
            // The list starts with the button row, so a count of 1 means no backup rows were
            // added.
            if (backups.Count == 1) backups.Add(Ui.Text("아직 백업이 없습니다.", "Caption"));

            return Ui.Page("세이브",
                "게임 세이브와 gamedata\\backups에 남긴 zip 백업입니다. 자동 백업과 보관할 백업 수는 설정에서 정합니다.",
                Ui.Card("세이브", saves.ToArray()),
                Ui.Card("백업", backups.ToArray()));
        }
    }
}
