/*
 * Reads the game's PARAM.SFO files, decides from them whether the disc files and the 1.03 patch
 * are in place, and runs the game exe with its output captured to a log. Sfo.Read turns an SFO
 * file into a key-to-string map. GameFiles.Check and Game.Problem use that map to report the first
 * missing piece. GameRunner.Start checks Problem, optionally backs up saves, then starts the
 * process with the environment from Settings and streams its output into a timestamped log. When
 * the process exits, OnExited finishes the log, builds a RunResult and raises Finished on the UI
 * thread, after which Start may be called again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SakatsukuLauncher
{
    public static class Sfo
    {
        /// <summary>PARAM.SFO: a header, a 16-byte entry per parameter, the key strings, then the
        /// values. Integer values (format 0x0404) come back as their decimal number.</summary>
        public static Dictionary<string, string> Read(string path)
        {
            var map = new Dictionary<string, string>();
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // A file shorter than the 20-byte header, or without the NUL-P-S-F magic, gives an
                // empty map.
                if (data.Length < 20 || data[0] != 0 || data[1] != 'P' || data[2] != 'S' || data[3] != 'F') return map;
                // Header fields are read in the machine's byte order: key table offset at byte 8,
                // data table offset at 12, entry count at 16.
                int keyTable = BitConverter.ToInt32(data, 8), dataTable = BitConverter.ToInt32(data, 12);
                int count = BitConverter.ToInt32(data, 16);
                // The bounds test stops early when count claims more entries than the file holds.
                for (int i = 0; i < count && 20 + 16 * i + 16 <= data.Length; i++)
                {
                    int at = 20 + 16 * i;
                    // Each entry has the key offset (16-bit) at +0, the format at +2, the value
                    // length at +4 and the value offset at +12; both offsets are relative to their
                    // tables.
                    int keyAt = keyTable + BitConverter.ToUInt16(data, at);
                    int fmt = BitConverter.ToUInt16(data, at + 2);
                    int size = BitConverter.ToInt32(data, at + 4);
                    int valueAt = dataTable + BitConverter.ToInt32(data, at + 12);
                    int end = keyAt;
                    while (end < data.Length && data[end] != 0) end++;
                    string key = Encoding.ASCII.GetString(data, keyAt, end - keyAt);
                    // An entry whose value would run past the end of the file is skipped, and the
                    // remaining entries still load.
                    if (valueAt < 0 || valueAt + size > data.Length) continue;
                    // Example: a 4-byte value with format 0x0404 holding 1 becomes "1"; text
                    // values drop their NUL padding. If a key repeats, the last value wins.
                    map[key] = fmt == 1028 ? BitConverter.ToUInt32(data, valueAt).ToString() : Encoding.UTF8.GetString(data, valueAt, size).TrimEnd('\0');
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// A missing key reads as "", so comparisons in Check simply fail instead of throwing.
        /// </summary>
        public static string Get(Dictionary<string, string> map, string key) { string value; return map.TryGetValue(key, out value) ? value : ""; }
    }

    public class GameFiles
    {
        public const string TitleId = "BLJM61064";

        public bool Eboot, Disc, Patch;
        public string Title = "サカつく プロサッカークラブをつくろう！", DiscVersion = "", PatchVersion = "";

        public static GameFiles Check(Launcher launcher)
        {
            var files = new GameFiles { Eboot = File.Exists(launcher.Eboot) };
            var disc = Sfo.Read(Path.Combine(launcher.Bdvd, "PS3_GAME", "PARAM.SFO"));
            // The disc counts only when its TITLE_ID matches and the USRDIR folder exists.
            files.Disc = Sfo.Get(disc, "TITLE_ID") == TitleId && Directory.Exists(Path.Combine(launcher.Bdvd, "PS3_GAME", "USRDIR"));
            files.DiscVersion = Sfo.Get(disc, "APP_VER");
            // The built-in title stays when the disc gives no TITLE.
            if (Sfo.Get(disc, "TITLE").Length > 0) files.Title = Sfo.Get(disc, "TITLE");
            var patch = Sfo.Read(Path.Combine(launcher.Hdd0, "game", TitleId, "PARAM.SFO"));
            files.PatchVersion = Sfo.Get(patch, "APP_VER");
            // Only version "01.03" counts as the patch; any other version is kept in PatchVersion
            // for the error message.
            files.Patch = Sfo.Get(patch, "TITLE_ID") == TitleId && files.PatchVersion == "01.03";
            return files;
        }

        public bool Ready { get { return Eboot && Disc && Patch; } }

        public string Cover(Launcher launcher, string name) { string path = Path.Combine(launcher.Bdvd, "PS3_GAME", name); return File.Exists(path) ? path : null; }
    }

    public static class Game
    {
        public const string Exe = "SakatsukuRecomp.exe";

        /// <summary>
        /// Any process with this name counts, whichever program started it.
        /// </summary>
        public static bool IsRunning { get { return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)).Length > 0; } }

        /// <summary>Why the game can't start right now; null when it can.</summary>
        public static string Problem(Launcher launcher)
        {
            // The checks run in order and the first failure is returned, so a missing exe is
            // reported before the game files are read.
            if (!File.Exists(launcher.Exe)) return "build-release\\SakatsukuRecomp.exe가 없습니다. build_release.bat로 게임을 빌드하세요. 런처는 run.bat와 같은 폴더에 있어야 합니다.";
            if (IsRunning) return "게임이 이미 실행 중입니다.";
            var files = GameFiles.Check(launcher);
            if (!files.Eboot) return "game\\EBOOT.ELF(1.03)가 없습니다. PORT_1.03_RUNTIME.md대로 1.03 ELF를 넣어 주세요.";
            if (!files.Disc) return "game\\dev_bdvd에 원본 디스크(BLJM61064)의 PS3_GAME 폴더가 없습니다.";
            if (!files.Patch) return "game\\dev_hdd0\\game\\" + GameFiles.TitleId + "에 1.03 패치가 없습니다" + (files.PatchVersion.Length > 0 ? " (지금 " + files.PatchVersion + ")" : "") + ".";
            return null;
        }
    }

    /// <summary>How a run of the game ended.</summary>
    public class RunResult
    {
        public int ExitCode;
        public TimeSpan Ran;
        public string LogPath;
        public bool SafeMode;
        public Diagnosis Diagnosis;
    }

    /// <summary>
    /// Launches game/EBOOT.ELF through the game exe and writes its output to a log.
    /// </summary>
    public class GameRunner
    {
        readonly Launcher launcher;
        Process process;
        StreamWriter log;
        string logPath;
        DateTime started;
        bool safeMode;
        System.Windows.Threading.DispatcherTimer flush;

        /// <summary>
        /// The empty default delegate lets Finished be raised with no subscribers.
        /// </summary>
        public event Action<RunResult> Finished = delegate { };

        public GameRunner(Launcher launcher) { this.launcher = launcher; }
        public bool Running { get { return process != null; } }

        /// <returns>null when the game started; otherwise the reason it didn't.</returns>
        public string Start(bool safe)
        {
            // Rejects a second launch; process is cleared only in the exit callback on the UI
            // thread.
            if (process != null) return "게임이 이미 실행 중입니다.";
            string problem = Game.Problem(launcher);
            if (problem != null) return problem;
            // A failed backup is ignored and the launch continues.
            if (launcher.On("AutoBackup")) { try { SaveStore.Backup(launcher, "auto"); } catch { } }

            Directory.CreateDirectory(launcher.LogsDir);
            Logs.Trim(launcher.LogsDir, 20);
            // The file name carries the start time to the second.
            logPath = Path.Combine(launcher.LogsDir, "saka-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");

            string exe = launcher.Exe;
            // The EBOOT path is quoted so that spaces in the folder keep it as one argument.
            var info = new ProcessStartInfo(exe, "\"" + launcher.Eboot + "\"")
            {
                WorkingDirectory = launcher.Dir, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            var stream = new StreamWriter(logPath, false, new UTF8Encoding(false));
            stream.WriteLine("# Sakatsuku launcher log");
            stream.WriteLine("# started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + (safe ? " (safe settings)" : ""));
            stream.WriteLine("# exe: " + exe);

            // A null value removes a variable inherited from the launcher's own environment; only
            // variables that are set get written to the log header.
            foreach (var pair in Settings.Environment(launcher, safe))
            {
                if (pair.Value == null) info.EnvironmentVariables.Remove(pair.Key);
                else { info.EnvironmentVariables[pair.Key] = pair.Value; stream.WriteLine("# " + pair.Key + "=" + pair.Value); }
            }

            var p = new Process { StartInfo = info, EnableRaisingEvents = true };
            // One handler serves both pipes, whose events can arrive on different threads, hence
            // the lock; null Data marks the end of a stream.
            DataReceivedEventHandler sink = delegate(object sender, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                lock (stream) stream.WriteLine(e.Data);
            };
            p.OutputDataReceived += sink;
            p.ErrorDataReceived += sink;
            p.Exited += delegate { OnExited(p, stream); };
            // Exited can fire on a pool thread before Start returns, so OnExited's inputs are set first.
            started = DateTime.Now;
            safeMode = safe;
            try { p.Start(); }
            catch (Exception e) { stream.Dispose(); return "게임을 시작하지 못했습니다: " + e.Message; }
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            process = p;
            log = stream;
            // The timer runs on the UI dispatcher and flushes every 2 s, so the log can be read
            // while the game runs.
            flush = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // A tick can come after OnExited has disposed the stream and before its callback stops the timer.
            flush.Tick += delegate { lock (stream) if (stream.BaseStream != null) stream.Flush(); };
            flush.Start();
            return null;
        }

        void OnExited(Process p, StreamWriter stream)
        {
            // Waiting again after Exited lets the asynchronous output readers reach end of stream,
            // so all output is in the log before the footer is written.
            p.WaitForExit();
            int code = p.ExitCode;
            TimeSpan ran = DateTime.Now - started;
            lock (stream)
            {
                // Example: an exit code of -1 is written as "-1 (0xFFFFFFFF)".
                stream.WriteLine("# exit code: " + code + " (0x" + code.ToString("X8") + ")");
                stream.WriteLine("# play time: " + ran.ToString(@"hh\:mm\:ss"));
                stream.Dispose();
            }
            // The diagnosis reads the log only after the stream is closed, so the file is
            // complete, footer included.
            var result = new RunResult { ExitCode = code, Ran = ran, LogPath = logPath, SafeMode = safeMode,
                Diagnosis = Diagnosis.Of(code, Logs.Tail(logPath, 300)) };
            // State changes and the Finished event are moved to the UI thread, where the flush
            // timer and the window live.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(delegate
            {
                flush.Stop();
                log = null;
                // Clearing process here makes Running false and lets Start launch again.
                process = null;
                p.Dispose();
                launcher.AddPlayTime(ran);
                Finished(result);
            }));
        }
    }
}
