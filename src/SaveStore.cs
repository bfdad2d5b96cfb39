/*
 * Lists, backs up and restores the game's save folders whose names start with BLJM61064, reading
 * each folder's PARAM.SFO through Sfo for its titles. Backup zips every listed save into the
 * backups folder under a timestamped name, then prunes older zips down to the BackupsToKeep
 * setting. Restore extracts a chosen zip, backs up the current saves and then replaces them.
 * Describe turns a backup's file name back into a readable time and kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace SakatsukuLauncher
{
    public class SaveInfo
    {
        public string Dir;
        public string Name;
        public string Title;
        public string SubTitle;
        public string Detail;
        public string Icon;         // 대표 이미지(ICON0.PNG) 경로
        public DateTime Changed;
        public long Size;
    }

    // 저장 데이터 보기·백업·복원
    // BLJM61064세이브들을 zip으로 묶는다
    public static class SaveStore
    {
        public static List<SaveInfo> List(Launcher launcher)
        {
            var result = new List<SaveInfo>();
            if (!Directory.Exists(launcher.SavesDir)) return result;
            // Only folders matching BLJM61064* are listed, sorted by path without regard to case.
            foreach (var dir in Directory.GetDirectories(launcher.SavesDir, "BLJM61064*").OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var sfo = Sfo.Read(Path.Combine(dir, "PARAM.SFO"));
                var files = new DirectoryInfo(dir).GetFiles();
                var icon = Path.Combine(dir, "ICON0.PNG");
                // Changed is the newest file write time, or the folder's own time when it holds no
                // files. Size sums only the top-level files, since this GetFiles call does not
                // recurse.
                result.Add(new SaveInfo
                {
                    Dir = dir,
                    Name = Path.GetFileName(dir),
                    Title = Sfo.Get(sfo, "TITLE"),
                    SubTitle = Sfo.Get(sfo, "SUB_TITLE"),
                    Detail = Sfo.Get(sfo, "DETAIL"),
                    Icon = File.Exists(icon) ? icon : null,
                    Changed = files.Length > 0 ? files.Max(f => f.LastWriteTime) : Directory.GetLastWriteTime(dir),
                    Size = files.Sum(f => f.Length),
                });
            }
            return result;
        }

        public static List<string> Backups(Launcher launcher)
        {
            // Newest first by name, which works because each name carries a yyyyMMdd-HHmmss stamp.
            return Directory.Exists(launcher.BackupsDir)
                ? Directory.GetFiles(launcher.BackupsDir, "savedata-*.zip").OrderByDescending(f => f, StringComparer.Ordinal).ToList()
                : new List<string>();
        }

        // zip 백업 생성. 세이브가 하나도 없으면 null
        public static string Backup(Launcher launcher, string why)
        {
            var saves = List(launcher);
            // With no saves, no folder or zip is created and null is returned.
            if (saves.Count == 0) return null;
            Directory.CreateDirectory(launcher.BackupsDir);
            var path = Path.Combine(launcher.BackupsDir, "savedata-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + why + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var save in saves)
                {
                    foreach (var file in Directory.GetFiles(save.Dir, "*", SearchOption.AllDirectories))
                    {
                        // Each entry name is the save folder's name plus the path inside it with
                        // '/' separators. For example, BLJM61064A\SYS\x.bin becomes
                        // BLJM61064A/SYS/x.bin, so extracting recreates one folder per save.
                        var relative = save.Name + "/" + file.Substring(save.Dir.Length + 1).Replace('\\', '/');
                        zip.CreateEntryFromFile(file, relative);
                    }
                }
            }
            int keep;
            // A missing or non-numeric setting, or one below 1, keeps 10 backups.
            if (!int.TryParse(launcher.Setting("BackupsToKeep"), out keep) || keep < 1) keep = 10;
            // The count includes the zip just created.
            foreach (var old in Backups(launcher).Skip(keep)) File.Delete(old);
            return path;
        }

        // 백업으로 되돌린다. 되돌리기 전에 지금 상태부터 백업해 둔다
        public static void Restore(Launcher launcher, string backup)
        {
            // The order matters: refuse while the game runs, extract, snapshot the current saves,
            // and only then delete. A broken archive therefore fails before any save is removed,
            // and the snapshot's pruning can no longer delete the backup before it is read.
            if (Game.IsRunning) throw new InvalidOperationException("게임이 실행 중입니다. 게임을 끈 다음 복원해 주세요.");
            // Extraction goes into a restore- folder with a timestamp inside the backups folder.
            var tmp = Path.Combine(launcher.BackupsDir, "restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            ZipFile.ExtractToDirectory(backup, tmp);
            Backup(launcher, "before-restore");
            Directory.CreateDirectory(launcher.SavesDir);
            // Every current save folder is deleted, not only those the backup contains; saves that
            // are absent from the backup survive only in the before-restore zip.
            foreach (var save in List(launcher)) Directory.Delete(save.Dir, true);
            // Only top-level folders of the extraction are moved in by name; loose files at the
            // zip root are deleted together with the temp folder.
            foreach (var dir in Directory.GetDirectories(tmp)) Directory.Move(dir, Path.Combine(launcher.SavesDir, Path.GetFileName(dir)));
            Directory.Delete(tmp, true);
        }

        // 백업 파일명에서 시각과 종류를 읽는다  savedata-yyyyMMdd-HHmmss-why.zip
        public static string Describe(string backup)
        {
            // Group 3 is the reason text after the time. The known reasons auto, before-restore
            // and manual map to labels, and any other reason is shown as is. A name that does not
            // match, or whose date and time do not parse, returns the plain file name.
            var match = Regex.Match(Path.GetFileNameWithoutExtension(backup), @"savedata-(\d{8})-(\d{6})-(.+)");
            if (!match.Success) return Path.GetFileName(backup);
            DateTime when;
            var kind = match.Groups[3].Value == "auto" ? "실행 전 자동" : match.Groups[3].Value == "before-restore" ? "복원 전" : match.Groups[3].Value == "manual" ? "직접" : match.Groups[3].Value;
            if (!DateTime.TryParseExact(match.Groups[1].Value + match.Groups[2].Value, "yyyyMMddHHmmss", null, DateTimeStyles.None, out when))
                return Path.GetFileName(backup);
            return when.ToString("yyyy-MM-dd HH:mm:ss") + " · " + kind;
        }
    }
}
