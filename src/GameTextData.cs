/*
 * Builds lookup tables for a launcher UI from three kinds of source: UTF-16 text tables inside
 * packed game data files, records read straight out of a big-endian ELF executable, and
 * tab-separated side files kept in the cheat directory. GameText turns text tables into id-to-name
 * dictionaries and decorates some of them with extra names from the side files. GameData maps
 * virtual addresses to file offsets through the executable's loadable segments and reads one field
 * per fixed-size record. LiveState exposes a memory dump or a save file as address ranges that can
 * be read by address. Most lookups are computed once and cached in static fields, so later changes
 * on disk are not seen until restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Web.Script.Serialization;

namespace SakatsukuLauncher {
public static class GameText {
    /// <summary>
    /// Keyed by the relative path passed to Load; holds one dictionary per table found in that
    /// file.
    /// </summary>
    private static readonly Dictionary<string, List<Dictionary<int,string>>> cache = new Dictionary<string,List<Dictionary<int,string>>>();
    /// <summary>
    /// StyleInfos, SkillTypeKo and OriginalKo stay empty until LoadPlayStyles fills them.
    /// </summary>
    public static Dictionary<int, StyleInfo> StyleInfos = new Dictionary<int, StyleInfo>();
    public static Dictionary<int, string[]> SkillTypeKo = new Dictionary<int, string[]>();
    public static Dictionary<int, string> OriginalKo = new Dictionary<int, string>();
    public class StyleInfo {
        public string Ko, Ja; public int Tier, Family;
    }

    /// <summary>
    /// Prefers the copy under the hdd tree and otherwise returns the disc path without checking it;
    /// if neither exists, the read in Load throws and caches an empty list.
    /// </summary>
    private static string Find(Launcher launcher, string relative) {
        string hdd = Path.Combine(new[] { launcher.Hdd0, "game", "BLJM61064", "USRDIR", "data", relative });
        if (File.Exists(hdd))
            return hdd;
        return Path.Combine(new[] { launcher.Bdvd, "PS3_GAME", "USRDIR", "data", relative });
    }

    /// <summary>
    /// Parses one text table at offset t: a UInt16 unit count at t+2, then 8-byte entries from t+4
    /// (int32 id, int32 text offset), then the text area. With t=0 and 3 units, the text base is
    /// 4+24=28, and entry 1 reads its id at 12 and its offset at 16. Each string is a UInt16 byte
    /// length followed by UTF-16LE bytes, with trailing NULs trimmed.
    /// </summary>
    private static Dictionary<int, string> Table(byte[] d, int t) {
        var r = new Dictionary<int, string>();
        int units = BitConverter.ToUInt16(d, t + 2);
        int textBase = t + 4 + 8 * units;
        for (int j = 0; j < units; j++) {
            int id = BitConverter.ToInt32(d, t + 4 + 8*j);
            int offset = textBase + BitConverter.ToInt32(d, t + 8 + 8*j);
            // Entries whose text would run past the buffer are skipped rather than failing the
            // whole table.
            if (offset + 2 > d.Length)
                continue;
            int bytes = BitConverter.ToUInt16(d, offset);
            if (offset + 2 + bytes <= d.Length)
                r[id] = Encoding.Unicode.GetString(d, offset + 2, bytes).TrimEnd('\0');
        }
        return r;
    }

    /// <summary>
    /// Any failure is swallowed and whatever was parsed so far (possibly nothing) is cached, so a
    /// bad file is never re-read.
    /// </summary>
    public static List<Dictionary<int,string>> Load(Launcher launcher, string relative) {
        List<Dictionary<int,string>> v;
        if (cache.TryGetValue(relative, out v))
            return v;
        v = new List<Dictionary<int,string>>();
        try {
            byte[] d = File.ReadAllBytes(Find(launcher, relative));
            if (relative.EndsWith(".txb", StringComparison.OrdinalIgnoreCase)) {
                v.Add(Table(d, 0));
            } else {
                // Archive layout: int32 table count at 0, per-table offsets from 16, and tables
                // starting after that offset list; with 11 tables the base is 16+44=60.
                int count = BitConverter.ToInt32(d, 0), p = 16 + 4*count;
                for (int i = 0; i < count; i++)
                    v.Add(Table(d, p + BitConverter.ToInt32(d, 16 + 4*i)));
            }
        } catch (Exception) { }
        cache[relative] = v;
        return v;
    }

    private static Dictionary<int,string> Static(Launcher launcher, int table) {
        var all = Load(launcher, @"text\txt_static_data.arch");
        // An out-of-range index gets a fresh empty dictionary, which is not cached.
        return table < all.Count ? all[table] : new Dictionary<int,string>();
    }

    public static Dictionary<int,string> Nations(Launcher launcher) { return Static(launcher, 2); }
    private static Dictionary<int,string> players;
    /// <summary>
    /// Built once from static table 0 and then reused; legend names are appended only to ids that
    /// already have a name.
    /// </summary>
    public static Dictionary<int,string> Players(Launcher launcher) {
        if (players == null) {
            players = new Dictionary<int,string>(Static(launcher, 0));
            foreach (var kv in Legends(launcher)) {
                string name;
                if (players.TryGetValue(kv.Key, out name))
                    players[kv.Key] = name + " (레전드: " + kv.Value + ")";
            }
        }
        return players;
    }

    /// <summary>
    /// Reads tab-separated "id, name" lines, skipping lines that start with '#' and rows with a bad
    /// id or a blank name; a repeated id keeps its last name. Not cached, so each call reads the
    /// file again.
    /// </summary>
    public static Dictionary<int,string> Legends(Launcher launcher) {
        var r = new Dictionary<int,string>();
        try {
            string f = Path.Combine(Cheats.Dir(launcher), "legends.txt");
            if (File.Exists(f)) {
                foreach (var l in File.ReadAllLines(f, Encoding.UTF8)) {
                    if (l.StartsWith("#"))
                        continue;
                    var c = l.Split('\t');
                    int id;
                    if (c.Length >= 2 && int.TryParse(c[0].Trim(), out id) && c[1].Trim().Length > 0)
                        r[id] = c[1].Trim();
                }
            }
        } catch (Exception) { }
        return r;
    }

    public static Dictionary<int,string> PlayStyles(Launcher launcher) { return Txb(launcher, @"text2\playstyle_name.txb"); }
    public static Dictionary<int,string> SkillTypes(Launcher launcher) { return Txb(launcher, @"text2\skill_type_name.txb"); }
    public static Dictionary<int,string> Skills(Launcher launcher) { return Txb(launcher, @"text2\skill_name.txb"); }
    private static Dictionary<int,string> Txb(Launcher launcher, string relative) {
        var all = Load(launcher, relative);
        return all.Count > 0 ? all[0] : new Dictionary<int,string>();
    }

    /// <summary>
    /// Returns early only once a style row has been stored, so a missing file or a file with no
    /// style rows is read again on every call.
    /// </summary>
    public static void LoadPlayStyles(Launcher launcher) {
        if (StyleInfos.Count > 0)
            return;
        try {
            string f = Path.Combine(Cheats.Dir(launcher), "playstyles.txt");
            if (!File.Exists(f))
                return;
            foreach (var l in File.ReadAllLines(f, Encoding.UTF8)) {
                var c = l.Split('\t');
                int id;
                // Column 0 picks the row kind and column 1 is the id.
                if (c.Length < 3 || !int.TryParse(c[1], out id))
                    continue;
                // A non-numeric tier or family throws and ends parsing through the catch below,
                // keeping the rows already stored.
                if (c[0] == "style" && c.Length >= 6)
                    StyleInfos[id] = new StyleInfo { Ko = c[2], Ja = c[3], Tier = int.Parse(c[4]), Family = int.Parse(c[5]) };
                else if (c[0] == "type" && c.Length >= 5)
                    SkillTypeKo[id] = new [] { c[2], c[4] };
                else if (c[0] == "orig")
                    OriginalKo[id] = c[2];
            }
        } catch (Exception) { }
    }

    public static Dictionary<int,string> Clubs(Launcher launcher) { return Static(launcher, 4); }

    private static Dictionary<int,string> staffNames, scoutNames;
    /// <summary>
    /// Staff uses static table 9 and Scouts table 10; each is tagged once and then cached.
    /// </summary>
    public static Dictionary<int,string> Staff(Launcher launcher) {
        if (staffNames == null)
            staffNames = Tagged(launcher, Static(launcher, 9), "coach");
        return staffNames;
    }
    public static Dictionary<int,string> Scouts(Launcher launcher) {
        if (scoutNames == null)
            scoutNames = Tagged(launcher, Static(launcher, 10), "scout");
        return scoutNames;
    }
    /// <summary>
    /// Copies the names and appends the column-2 name from staff_models.txt for rows whose column 0
    /// equals kind, but only for ids already in names.
    /// </summary>
    private static Dictionary<int,string> Tagged(Launcher launcher, Dictionary<int,string> names, string kind) {
        var r = new Dictionary<int,string>(names);
        try {
            string f = Path.Combine(Cheats.Dir(launcher), "staff_models.txt");
            if (File.Exists(f))
                foreach (var l in File.ReadAllLines(f, Encoding.UTF8)) {
                    if (l.StartsWith("#"))
                        continue;
                    var c = l.Split('\t');
                    int id;
                    string nm;
                    if (c.Length >= 3 && c[0] == kind && int.TryParse(c[1].Trim(), out id) && c[2].Trim().Length > 0 && r.TryGetValue(id, out nm))
                        r[id] = nm + " (실존: " + c[2].Trim() + ")";
                }
        } catch (Exception) { }
        return r;
    }
    /// <summary>
    /// Returns where the earlier of the two appended tags starts, or -1 if neither is present; with
    /// a legend tag at 5 and the other tag at 12 it returns 5.
    /// </summary>
    public static int TagPos(string name) {
        int legend = name.IndexOf(" (레전드", StringComparison.Ordinal), real = name.IndexOf(" (실존", StringComparison.Ordinal);
        return legend >= 0 ? (real >= 0 ? Math.Min(legend, real) : legend) : real;
    }

    /// <summary>
    /// Always returns 46 entries and fills gaps with a numbered placeholder when the table is
    /// missing or lacks that index.
    /// </summary>
    public static string[] Abilities(Launcher launcher) {
        var all = Load(launcher, @"text3\pledit_ability_name.txb");
        var r = new string[46];
        for (int i = 0; i < 46; i++) {
            string s;
            r[i] = all.Count > 0 && all[0].TryGetValue(i, out s) ? s : "능력 " + i;
        }
        return r;
    }

    /// <summary>
    /// Falls back to "#" plus the id for a missing or empty name, so id 42 becomes "#42".
    /// </summary>
    public static string Name(Dictionary<int,string> names, long id) {
        string s;
        return names.TryGetValue((int)id, out s) && s.Length > 0 ? s : "#" + id;
    }
}

public static class GameData {
    /// <summary>
    /// Set to an empty array before the first read, so a failed load is remembered and reports
    /// false without retrying.
    /// </summary>
    private static byte[] elf;
    /// <summary>
    /// Each entry is {virtual address, file offset, file size} for one loadable segment.
    /// </summary>
    private static readonly List<ulong[]> segments = new List<ulong[]>();
    private static Dictionary<int,int> players, staff, scouts;
    private static Dictionary<int,int> staffGrade, staffAge, scoutGrade, playerGrade, playerAge;

    /// <summary>
    /// Parses the big-endian ELF64 header: program header offset at 32, entry size at 54 and entry
    /// count at 56. It keeps PT_LOAD entries (type 1) with a non-zero file size.
    /// </summary>
    private static bool Load(Launcher launcher) {
        if (elf != null)
            return elf.Length > 0;
        elf = new byte[0];
        try {
            byte[] d = File.ReadAllBytes(launcher.Eboot);
            ulong phoff = BigU64(d, 32);
            int phent = (d[54]<<8)|d[55], phnum = (d[56]<<8)|d[57];
            for (int i = 0; i < phnum; i++) {
                int p = (int)phoff + i*phent;
                if (BigU32(d, p) == 1 && BigU64(d, p+32) > 0)
                    segments.Add(new ulong[] { BigU64(d, p+16), BigU64(d, p+8), BigU64(d, p+32) });
            }
            elf = d;
        } catch (Exception) { }
        return elf.Length > 0;
    }
    private static uint BigU32(byte[] d, int p) { return (uint)((d[p]<<24) | (d[p+1]<<16) | (d[p+2]<<8) | d[p+3]); }
    private static ulong BigU64(byte[] d, int p) { return ((ulong)BigU32(d,p) << 32) | BigU32(d,p+4); }
    /// <summary>
    /// Uses the first segment whose file-backed bytes contain va; with vaddr 0x10000, offset 0x100
    /// and size 0x2000, va 0x10050 maps to 0x150. Returns -1 for addresses outside every segment's
    /// file data.
    /// </summary>
    private static int Offset(uint va) {
        foreach (var s in segments)
            if (va >= s[0] && va < s[0] + s[2])
                return (int)(s[1] + (va - s[0]));
        return -1;
    }
    /// <summary>
    /// Reads one byte, or a big-endian 32-bit word, at field within each of count records of size
    /// bytes and keys it by firstId+i. Stops at the first record that is unmapped or past the end
    /// of the file. Expects Load to have succeeded.
    /// </summary>
    private static Dictionary<int,int> Table(uint va, int count, int size, int field, bool word, int firstId) {
        var r = new Dictionary<int,int>();
        for (int i = 0; i < count; i++) {
            int p = Offset(va + (uint)(i*size));
            if (p < 0 || p + size > elf.Length)
                break;
            r[firstId+i] = word ? (int)BigU32(elf, p+field) : elf[p+field];
        }
        return r;
    }

    public static Dictionary<int,int> PlayerNations(Launcher launcher) {
        if (players == null) {
            players = new Dictionary<int,int>();
            if (Load(launcher)) {
                // The second table continues the id range, so ids run 0..9999 and then
                // 10000..18081.
                players = Table(0xC7D6CCu, 10000, 60, 2, false, 0);
                foreach (var kv in Table(0xD9A080u, 8082, 60, 2, false, 10000))
                    players[kv.Key] = kv.Value;
            }
        }
        return players;
    }
    /// <summary>
    /// If Load fails, an empty dictionary is cached and returned from then on.
    /// </summary>
    public static Dictionary<int,int> StaffNations(Launcher launcher) { return staff ?? (staff = Load(launcher) ? Table(0xBBA60Cu, 826, 100, 0x04, true, 0) : new Dictionary<int,int>()); }
    public static Dictionary<int,int> ScoutNations(Launcher launcher) { return scouts ?? (scouts = Load(launcher) ? Table(0xE1F6ACu, 428, 60, 0x04, true, 0) : new Dictionary<int,int>()); }

    /// <summary>
    /// Only the coach list gets a letter band; for example 12 gives "B 12" and 15 or more gives "SS
    /// 15". Other lists return the bare number.
    /// </summary>
    public static string GradeText(string list, int g) {
        return list == "coach"
            ? (g >= 15 ? "SS" : g == 14 ? "S" : g == 13 ? "A" : g >= 11 ? "B" : g >= 9 ? "C" : g >= 7 ? "D" : "E") + " " + g
            : g.ToString();
    }

    /// <summary>
    /// Reads the same player field from both player tables and merges them, with later ids
    /// overwriting earlier ones. It does not call Load itself, so callers must check Load first.
    /// </summary>
    private static Dictionary<int,int> Players(int field) {
        var t = Table(0xC7D6CCu, 10000, 60, field, false, 0);
        foreach (var kv in Table(0xD9A080u, 8082, 60, field, false, 10000))
            t[kv.Key] = kv.Value;
        return t;
    }
    public static Dictionary<int,int> Grades(Launcher launcher, string list) {
        // A failed load returns an uncached empty dictionary, unlike the nation lookups above.
        if (!Load(launcher))
            return new Dictionary<int,int>();
        if (list == "coach")
            return staffGrade ?? (staffGrade = Table(0xBBA60Cu, 826, 100, 0x09, false, 0));
        if (list == "scout")
            return scoutGrade ?? (scoutGrade = Table(0xE1F6ACu, 428, 60, 0x08, false, 0));
        return playerGrade ?? (playerGrade = Players(0x13));
    }
    public static Dictionary<int,int> Ages(Launcher launcher, string list) {
        // The scout list has no age field here and always yields an empty dictionary.
        if (!Load(launcher) || list == "scout")
            return new Dictionary<int,int>();
        if (list == "coach")
            return staffAge ?? (staffAge = Table(0xBBA60Cu, 826, 100, 0x08, false, 0));
        return playerAge ?? (playerAge = Players(0x10));
    }
}

public class LiveState {
    /// <summary>
    /// Each pair is a start address and the bytes held at that address; reads check ranges in
    /// insertion order.
    /// </summary>
    private readonly List<KeyValuePair<uint, byte[]>> ranges = new List<KeyValuePair<uint, byte[]>>();
    public DateTime Time;
    public string Source = "";
    public static string FilePath(Launcher launcher) { return Path.Combine(Cheats.Dir(launcher), "live", "state.bin"); }

    /// <summary>
    /// Expects "SAKA", an int32 record count, and then records of (uint32 address, int32 size,
    /// bytes) in machine byte order. A truncated record ends parsing but keeps earlier records. A
    /// missing file, a bad header or an exception returns null.
    /// </summary>
    public static LiveState Load(Launcher launcher) {
        string path = FilePath(launcher);
        if (!File.Exists(path))
            return null;
        try {
            byte[] d = File.ReadAllBytes(path);
            if (d.Length < 8 || Encoding.ASCII.GetString(d, 0, 4) != "SAKA")
                return null;
            var s = new LiveState { Time = File.GetLastWriteTime(path) };
            int count = BitConverter.ToInt32(d, 4), off = 8;
            for (int i = 0; i < count && off + 8 <= d.Length; i++) {
                uint addr = BitConverter.ToUInt32(d, off);
                int size = BitConverter.ToInt32(d, off + 4);
                if (off + 8 + size > d.Length)
                    break;
                byte[] bytes = new byte[size];
                Buffer.BlockCopy(d, off + 8, bytes, 0, size);
                s.ranges.Add(new KeyValuePair<uint, byte[]>(addr, bytes));
                off += 8 + size;
            }
            return s;
        } catch (Exception) { return null; }
    }

    public bool Has(uint addr, int size) {
        // The sum is widened to long so a range ending near the top of the 32-bit space does not
        // wrap.
        return ranges.Any(r => addr >= r.Key && addr + (long)size <= r.Key + r.Value.Length);
    }
    /// <summary>
    /// Assembles size bytes big-endian from the first range that fully covers them. It returns 0
    /// when nothing covers them, so Has is needed to tell a missing range from a stored zero.
    /// </summary>
    public uint Read(uint addr, int size) {
        foreach (var r in ranges)
            if (addr >= r.Key && addr + (long)size <= r.Key + r.Value.Length) {
                uint v = 0;
                for (int i = 0; i < size; i++)
                    v = (v << 8) | r.Value[addr - r.Key + i];
                return v;
            }
        return 0;
    }
    public const uint SaveBase = 0xEE27A0u;
    /// <summary>
    /// Maps the whole save at SaveBase. A sidecar file in ".sakatsuku-port" is also mapped, but
    /// only if it is exactly 24+848 bytes, starts with the SKEDIT3 tag, and stores FNV-1a hashes
    /// that match both the save and its own 848-byte payload. A mismatch just leaves the sidecar
    /// out.
    /// </summary>
    public static LiveState FromSave(string path) {
        try {
            byte[] d = File.ReadAllBytes(path);
            var s = new LiveState { Time = File.GetLastWriteTime(path), Source = path };
            s.ranges.Add(new KeyValuePair<uint, byte[]>(SaveBase, d));
            string editPath = Path.Combine(Path.GetDirectoryName(path), ".sakatsuku-port", Path.GetFileName(path) + ".edit3");
            if (File.Exists(editPath)) {
                byte[] ed = File.ReadAllBytes(editPath);
                if (ed.Length == 24 + 848 && Encoding.ASCII.GetString(ed, 0, 7) == "SKEDIT3"
                    && BitConverter.ToUInt64(ed, 8) == EditHash(d, 0, d.Length)
                    && BitConverter.ToUInt64(ed, 16) == EditHash(ed, 24, ed.Length - 24)) {
                    byte[] data = new byte[848];
                    Buffer.BlockCopy(ed, 24, data, 0, data.Length);
                    s.ranges.Add(new KeyValuePair<uint, byte[]>(0x7FFB0000u, data));
                }
            }
            return s;
        } catch (Exception) { return null; }
    }
    public static bool LooksLikeSave(string path) {
        try {
            var fi = new FileInfo(path);
            // 12764 is Roster-SaveBase (436) plus 23 records of 536 bytes, so every roster slot
            // fits in the file.
            if (fi.Length < 12764)
                return false;
            var s = FromSave(path);
            return s != null && Enumerable.Range(0, 23).Any(k => ValidPlayer(s.PlayerId(k)));
        } catch (Exception) { return false; }
    }
    public const uint Roster = 0xEE2954u;
    public const uint Youth = 0xEE86E0u;
    public const int YouthSlots = 15;
    public const uint Record = 0x218u;
    /// <summary>
    /// Slots 0..22 are roster records and 23 and up are youth records, each 0x218 bytes; slot 2 is
    /// at 0xEE2954+0x430=0xEE2D84, and slot 25 is at 0xEE86E0+0x430=0xEE8B10.
    /// </summary>
    private static uint SlotBase(int slot) { return slot < 23 ? Roster + Record*(uint)slot : Youth + Record*(uint)(slot-23); }
    public uint PlayerId(int slot) { return Read(SlotBase(slot), 4); }
    public uint Player(int slot, int offset, int size) { return Read(SlotBase(slot) + (uint)offset, size); }
    /// <summary>
    /// 64-bit FNV-1a over bytes[at..at+count).
    /// </summary>
    private static ulong EditHash(byte[] bytes, int at, int count) {
        ulong h = 14695981039346656037UL;
        for (int i = at; i < at + count; i++) { h ^= bytes[i]; h *= 1099511628211UL; }
        return h;
    }
    /// <summary>
    /// Accepts the 18082 table ids 1..18081 and the five ids 32763..32767.
    /// </summary>
    public static bool ValidPlayer(uint id) {
        return (id > 0 && id < 18082) || (id >= 32763 && id <= 32767);
    }
    public string EditName(uint id) {
        // Only three ids have a name record: one in the save range and two in the 848-byte sidecar
        // payload, at its start and 424 bytes in. Any other id, or a record that is not loaded,
        // gives "".
        uint b = id == 0x7FFFu ? 0xEEAFA8u : id == 0x7FFCu ? 0x7FFB01A8u : id == 0x7FFBu ? 0x7FFB0000u : 0u;
        if (b == 0 || !Has(b, 424))
            return "";
        var s = new StringBuilder();
        // Reads at most 18 big-endian UTF-16 units from 0x82 into the record and stops at the
        // first zero.
        for (uint i = 0; i < 18; i++) {
            char c = (char)Read(b + 0x82 + i*2, 2);
            if (c == 0) break;
            s.Append(c);
        }
        return s.ToString();
    }
}

/// <summary>
/// Describes one adjustable value of a cheat: its position, its label and kind, and its allowed
/// range and default.
/// </summary>
public class CheatValue {
    public int Index;
    public string Label, Kind;
    public long Min, Max, Default;
}
/// <summary>
/// Describes one cheat entry with its display fields and flags; Values is created with the object
/// and only ever filled, never replaced.
/// </summary>
public class CheatInfo {
    public string Name, Title, Origin, Category;
    public int Codes;
    public bool OnceDefault, Switch, Lockable;
    public string Note = "";
    public readonly List<CheatValue> Values = new List<CheatValue>();
}
}
