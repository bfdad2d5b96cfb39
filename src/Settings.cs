/*
 * Holds the default value of each user switch and turns the current switches into the environment
 * for one game launch. It also includes the small INI reader and writer used for launcher.ini.
 * IniFile loads all lines into memory, finds a section's body and a key within it, and edits or
 * inserts lines in place. It writes everything back only when Save is called, keeping the detected
 * line ending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace SakatsukuLauncher
{
    /// <summary>
    /// The switches, their defaults, and how each turns into an environment variable.
    /// </summary>
    public static class Settings
    {
        static readonly Dictionary<string, string> defaults = new Dictionary<string, string>
        {
            { "Fps60", "1" }, { "PlayerMotion60", "1" }, { "BallMotion60", "1" }, { "BallHopSmooth", "1" },
            { "VertexCache", "1" }, { "VertexCacheMB", "1024" },
            { "VSync", "1" }, { "SyncHighRefresh", "0" },
            { "KoreanPatch", "0" }, { "Mute", "0" }, { "Keyboard", "1" },
            { "AutoBackup", "1" }, { "BackupsToKeep", "10" }
        };

        public static string Default(string key)
        {
            string value;
            // An unknown key gets "", which never equals "1".
            return defaults.TryGetValue(key, out value) ? value : "";
        }

        public static IEnumerable<string> Keys { get { return defaults.Keys; } }

        /// <summary>What the launcher passes to the game for one launch. A null value means the
        /// variable is removed, so the game uses its own default.</summary>
        public static Dictionary<string, string> Environment(Launcher launcher, bool safe)
        {
            var env = new Dictionary<string, string>();
            env["PS3_VFS_ROOT"] = launcher.Bdvd;
            env["PS3_HDD0_ROOT"] = launcher.Hdd0;
            env["RT_DISPLAY_BY_SIZE"] = "1";
            env["RSX_LIVE_DRAW"] = "1";

            // With safe set, the frame-rate, ball smoothing, vertex cache and Korean overlay
            // options are turned off and SAKA_CHEATS is "0"; VSync, Mute and Keyboard still follow
            // the user's settings.
            bool perf = !safe && launcher.On("Fps60");
            env["SAKA_LOGIC60"] = perf ? "1" : null;
            // Each motion variable is passed as "0" only when 60 fps is on and that motion is
            // switched off; in every other case the variable is removed.
            env["SAKA_ANIM60"] = perf && !launcher.On("PlayerMotion60") ? "0" : null;
            env["SAKA_BALL60"] = perf && !launcher.On("BallMotion60") ? "0" : null;
            env["SAKA_BALL_SMOOTH"] = !safe && launcher.On("BallHopSmooth") ? null : "0";

            bool cache = !safe && launcher.On("VertexCache");
            env["LD_VTX_CACHE"] = cache ? null : "0";
            string megabytes = launcher.Setting("VertexCacheMB");
            // The size is passed only when it differs from the default: "2048" is sent, while
            // "1024" removes the variable.
            env["LD_VTX_CACHE_MB"] = cache && megabytes != Default("VertexCacheMB") ? megabytes : null;

            env["D3D12_VSYNC"] = launcher.On("VSync") ? null : "0";
            env["LD_SYNC_INTERVAL"] = launcher.On("VSync") && launcher.On("SyncHighRefresh") ? "auto" : null;
            // The overlay path is set only when the switch is on and KoreanPatch.Installed returns
            // true.
            env["PS3_USRDIR_OVERLAY"] = !safe && launcher.On("KoreanPatch") && KoreanPatch.Installed(launcher) ? KoreanPatch.Dir(launcher) : null;
            env["PS3_MUTE"] = launcher.On("Mute") ? "1" : null;
            env["PAD_NO_KEYBOARD"] = launcher.On("Keyboard") ? null : "1";
            env["SAKA_CHEATS"] = safe ? "0" : null;
            return env;
        }
    }

    /// <summary>
    /// A plain INI file with the layout and comments kept intact.
    /// </summary>
    public class IniFile
    {
        readonly string path;
        /// <summary>
        /// Holds the file text split into lines, without line endings.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        string newline = "\r\n";

        public IniFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string text = File.ReadAllText(path, FileEncoding);
            // CRLF is chosen when the text has any CRLF or no LF at all; only a file using bare LF
            // keeps "\n".
            newline = text.Contains("\r\n") || !text.Contains("\n") ? "\r\n" : "\n";
            Lines.AddRange(text.Split('\n').Select(line => line.TrimEnd('\r')));
            // A final newline splits into one empty trailing element, which is dropped here; Save
            // adds that newline back.
            if (Lines.Count > 0 && Lines[Lines.Count - 1].Length == 0) Lines.RemoveAt(Lines.Count - 1);
        }

        public static string SectionName(string line)
        {
            string trimmed = line.Trim();
            // Example: "[ Settings ]" gives "Settings"; a non-header line gives null.
            return trimmed.StartsWith("[") && trimmed.EndsWith("]") ? trimmed.Substring(1, trimmed.Length - 2).Trim() : null;
        }

        /// <summary>[start, end) of a section's body; both -1 when the section is absent. end is the
        /// next section's header, so lines inserted there stay inside the section asked about.</summary>
        public void SectionRange(string section, out int start, out int end)
        {
            start = end = -1;
            for (int i = 0; i < Lines.Count; i++)
            {
                string name = SectionName(Lines[i]);
                if (name == null) continue;
                // Only the first section with a matching name is used, and its body ends at the
                // next header of any name. Lines before the first header belong to no section.
                if (start >= 0) { end = i; return; }
                // Section names compare case-insensitively.
                if (String.Equals(name, section, StringComparison.OrdinalIgnoreCase)) start = i + 1;
            }
            if (start >= 0) end = Lines.Count;
        }

        /// <summary>"key=value" with surrounding whitespace removed; false for comments, blanks and
        /// lines without a key.</summary>
        public static bool KeyValue(string line, out string key, out string value)
        {
            key = value = null;
            string trimmed = line.Trim();
            int eq = trimmed.IndexOf('=');
            // The test eq <= 0 rejects lines with no '=' and lines with nothing before it, such as
            // "=1".
            if (trimmed.Length == 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";") || eq <= 0) return false;
            key = trimmed.Substring(0, eq).Trim();
            value = trimmed.Substring(eq + 1).Trim();
            return true;
        }

        int Find(string section, string key, out int insertAt)
        {
            int start, end;
            SectionRange(section, out start, out end);
            // insertAt starts just after the header and moves past each key line seen, so a new
            // key lands after the section's last key rather than after trailing blanks or
            // comments; -1 means the section is missing.
            insertAt = start < 0 ? -1 : start;
            for (int i = start; i >= 0 && i < end; i++)
            {
                string k, v;
                if (!KeyValue(Lines[i], out k, out v)) continue;
                insertAt = i + 1;
                // Keys compare case-insensitively, and the first match wins.
                if (String.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        public string Get(string section, string key, string fallback)
        {
            int at;
            string k, v;
            int line = Find(section, key, out at);
            // KeyValue is run again on the found line to extract its trimmed value.
            return line < 0 || !KeyValue(Lines[line], out k, out v) ? fallback : v;
        }

        /// <summary>Replaces the value in place so the file's layout survives; appends (new section
        /// if needed) otherwise.</summary>
        public void Set(string section, string key, string value)
        {
            int insertAt;
            int line = Find(section, key, out insertAt);
            if (line >= 0)
            {
                // The first '=' in the stored line marks where the old value starts; everything
                // after it is replaced.
                int eq = Lines[line].IndexOf('=');
                // Setting the same value leaves Lines untouched.
                if (Lines[line].Substring(eq + 1).Trim() == value) return;
                // A space is added after '=' only when the character before '=' is a space. For
                // example, "VSync = 1" set to 0 becomes "VSync = 0", while "VSync=1" becomes
                // "VSync=0".
                Lines[line] = Lines[line].Substring(0, eq + 1) + (Lines[line].Substring(eq - 1, 1) == " " ? " " : "") + value;
                return;
            }
            if (insertAt < 0)
            {
                // A blank line separates the new section from any non-blank text above it.
                if (Lines.Count > 0 && Lines[Lines.Count - 1].Trim().Length > 0) Lines.Add("");
                Lines.Add("[" + section + "]");
                insertAt = Lines.Count;
            }
            Lines.Insert(insertAt, key + "=" + value);
        }

        /// <summary>
        /// Every line is followed by the detected newline, the last one included. Set changes only
        /// memory, so Save must be called after it.
        /// </summary>
        public void Save() { File.WriteAllText(path, String.Join(newline, Lines) + newline, FileEncoding); }

        /// <summary>UTF-8 without a byte order mark, for reading and writing.</summary>
        public static readonly Encoding FileEncoding = new UTF8Encoding(false);
    }
}
