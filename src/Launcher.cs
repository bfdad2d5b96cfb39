/*
 * Derives every path the launcher uses from one base folder and reads and writes launcher.ini. Run
 * state goes in the ini's [Launcher] section and user switches in [Settings]. Each read or write
 * opens the file afresh through IniFile, and each write saves at once, so no ini contents are kept
 * in memory between calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Threading;

namespace SakatsukuLauncher
{
    /// <summary>
    /// The one place the folder layout is known. launcher.ini holds the launcher's state and the
    /// user's settings.
    /// </summary>
    public class Launcher
    {
        public const string ExeName = "Sakatsuku Launcher.exe";
        public readonly string Dir;
        public readonly GameRunner Runner;

        public Launcher(string dir) { Dir = dir; Runner = new GameRunner(this); }

        public string StatePath { get { return Path.Combine(Dir, "launcher.ini"); } }
        public string LogsDir { get { return Path.Combine(Dir, "logs", "launcher"); } }
        public string GameDir { get { return Path.Combine(Dir, "game"); } }
        public string Eboot { get { return Path.Combine(GameDir, "EBOOT.ELF"); } }
        public string Bdvd { get { return Path.Combine(GameDir, "dev_bdvd"); } }
        public string Hdd0 { get { return Path.Combine(GameDir, "dev_hdd0"); } }
        public string SavesDir { get { return Path.Combine(Dir, "gamedata", "dev_hdd0", "home", "00000001", "savedata"); } }
        public string BackupsDir { get { return Path.Combine(Dir, "gamedata", "backups"); } }

        /// <summary>The Release build, unless only the Debug build exists.</summary>
        public string Exe
        {
            get
            {
                string release = Path.Combine(Dir, "build-release", Game.Exe);
                string debug = Path.Combine(Dir, "build", Game.Exe);
                // Release wins whenever it exists; when neither build exists the Release path is
                // still returned, so Game.Problem reports the Release exe as missing.
                return !File.Exists(release) && File.Exists(debug) ? debug : release;
            }
        }

        public string State(string key, string fallback) { return new IniFile(StatePath).Get("Launcher", key, fallback); }
        public void SetState(string key, string value) { var f = new IniFile(StatePath); f.Set("Launcher", key, value); f.Save(); }

        /// <summary>
        /// A missing key falls back to Settings.Default, which is "" for unknown keys, so On
        /// returns false for them.
        /// </summary>
        public string Setting(string key) { return new IniFile(StatePath).Get("Settings", key, Settings.Default(key)); }
        public bool On(string key) { return Setting(key) == "1"; }
        public void SetSetting(string key, string value) { var f = new IniFile(StatePath); f.Set("Settings", key, value); f.Save(); }

        public void AddPlayTime(TimeSpan time)
        {
            long seconds;
            // A missing or unparsable value leaves seconds at 0. Example: a stored "3600" plus a
            // run of 90.9 s gives 3690, since the cast drops the fraction; the two SetState calls
            // rewrite the file twice.
            long.TryParse(State("PlayTimeSeconds", "0"), out seconds);
            SetState("PlayTimeSeconds", (seconds + (long)time.TotalSeconds).ToString());
            SetState("LastPlayed", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        }
    }
}
