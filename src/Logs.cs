/*
 * Lists and prunes the run logs named saka-*.log in a folder. List builds one LogInfo per file,
 * newest name first. It reads the start time and the safe flag from the first 400 characters, and
 * the exit code and play time from the last few lines; if reading fails, the defaults stay. Tail
 * reads at most the final 256 KiB of a file. Trim deletes every file after the newest ones, using
 * the same name order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SakatsukuLauncher
{
    public class LogInfo
    {
        public string Path;
        public DateTime Started;
        public string ExitCode;     // null = 아직 실행 중이거나 비정상 종료
        /// <summary>
        /// Digits and colons as captured after '# play time:', or null when that line is absent.
        /// </summary>
        public string PlayTime;
        public bool Safe;
    }

    // saka-yyyyMMdd-HHmmss.log 파일들
    public static class Logs
    {
        public const string Pattern = "saka-*.log";

        public static List<LogInfo> List(string dir)
        {
            var result = new List<LogInfo>();
            if (!Directory.Exists(dir)) return result;
            // Sorting full paths in descending ordinal order puts the newest first because each
            // name carries a yyyyMMdd-HHmmss stamp.
            foreach (var file in Directory.GetFiles(dir, Pattern).OrderByDescending(f => f, StringComparer.Ordinal))
            {
                // The file's creation time stays as the start time when the header line is missing
                // or does not parse.
                var info = new LogInfo { Path = file, Started = File.GetCreationTime(file) };
                try
                {
                    var head = Head(file);
                    var started = Regex.Match(head, @"# started: ([0-9-]+ [0-9:]+)");
                    DateTime when;
                    if (started.Success && DateTime.TryParse(started.Groups[1].Value, out when)) info.Started = when;
                    info.Safe = head.Contains("(safe settings)");
                    // Only the last 4 lines are searched for the exit code and the play time.
                    var tail = Tail(file, 4);
                    var code = Regex.Match(tail, @"# exit code: (-?[0-9]+)");
                    if (code.Success) info.ExitCode = code.Groups[1].Value;
                    var play = Regex.Match(tail, @"# play time: ([0-9:]+)");
                    if (play.Success) info.PlayTime = play.Groups[1].Value;
                }
                catch (Exception) { }
                result.Add(info);
            }
            return result;
        }

        // 머리말만 — 파일이 큰 건 머리만 읽는다
        private static string Head(string path)
        {
            // FileShare.ReadWrite lets a log that is still open for writing elsewhere be read.
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(input))
            {
                var buf = new char[400];
                // A single Read can return fewer than 400 characters; only what it returned is
                // used.
                var read = reader.Read(buf, 0, buf.Length);
                return new string(buf, 0, read);
            }
        }

        public static string Tail(string path, int lines)
        {
            try
            {
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // Reading starts 256 KiB before the end, e.g. a 1 MiB file is read from
                    // position 786432.
                    var from = Math.Max(0, input.Length - 256 * 1024);
                    input.Position = from;
                    var all = new StreamReader(input, Encoding.UTF8).ReadToEnd();
                    var rows = all.Split('\n');
                    // When reading started mid-file, the first row is a partial line and is always
                    // dropped. A trailing newline leaves an empty last row, which counts toward
                    // the requested number of lines.
                    return string.Join("\n", rows.Skip(Math.Max(from > 0 ? 1 : 0, rows.Length - lines)));
                }
            }
            catch (Exception) { return ""; }
        }

        // 최근 N개만 남긴다
        public static void Trim(string dir, int keep)
        {
            // Files after the first keep entries are deleted; a file that cannot be deleted is
            // left in place and the loop goes on.
            foreach (var file in Directory.GetFiles(dir, Pattern).OrderByDescending(f => f, StringComparer.Ordinal).Skip(keep))
            {
                try { File.Delete(file); } catch (Exception) { }
            }
        }
    }
}
