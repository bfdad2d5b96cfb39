/*
 * Finds the cheats folder and its profile subfolder, reads the cheat catalog from cheats.json, and
 * keeps the list of enabled cheats in cheats.txt. Catalog parses the whole JSON at once and copies
 * each known key into a CheatInfo through Read, so any parse or conversion failure empties the
 * catalog rather than leaving part of it. CheatEdits.Load and Save use the same tab-separated line
 * format. Set is a load, modify and save cycle that rewrites the whole file each time, so lines
 * that Load skipped as malformed are gone after the next Set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace SakatsukuLauncher
{
    // 포트의 cheats 폴더: 게임이 쓰는 live 상태·표·치트 목록과, 런처가 쓰는 profile 폴더의 편집 파일
    public static class Cheats
    {
        public static string Dir(Launcher launcher)
        {
            return Path.Combine(launcher.Dir, "cheats");
        }

        public static string ProfileDir(Launcher launcher)
        {
            return Path.Combine(Dir(launcher), "profile");
        }

        public static string ProfileCaption(Launcher launcher)
        {
            return "고친 값은 " + ProfileDir(launcher) + " 폴더에 저장되고, 게임이 실행 중에 그 파일을 읽어 씁니다.";
        }

        /// <summary>
        /// The file's lines read as UTF-8; none when the file does not exist.
        /// </summary>
        public static string[] Lines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : new string[0];
        }

        public static string CatalogPath(Launcher launcher)
        {
            return Path.Combine(Dir(launcher), "cheats.json");
        }

        /// <summary>
        /// The port's cheat catalog in its own order; empty when cheats.json is missing or
        /// unreadable. A key that an entry lacks leaves that field at its default.
        /// </summary>
        public static List<CheatInfo> Catalog(Launcher launcher)
        {
            var catalog = new List<CheatInfo>();
            try
            {
                // A missing file makes ReadAllText throw, and a root that is not a JSON array
                // fails the object[] cast; both land in the catch below and return an empty list.
                var items = (object[])new JavaScriptSerializer().DeserializeObject(File.ReadAllText(CatalogPath(launcher), Encoding.UTF8));
                // The foreach casts each element to a dictionary, so a single element that is not
                // a JSON object throws and clears the whole catalog, not just that entry.
                foreach (Dictionary<string, object> item in items)
                {
                    var cheat = new CheatInfo();
                    Read(item, "name", ref cheat.Name);
                    Read(item, "title", ref cheat.Title);
                    Read(item, "origin", ref cheat.Origin);
                    Read(item, "category", ref cheat.Category);
                    Read(item, "codes", ref cheat.Codes);
                    Read(item, "once_default", ref cheat.OnceDefault);
                    Read(item, "switch", ref cheat.Switch);
                    Read(item, "lockable", ref cheat.Lockable);
                    Read(item, "note", ref cheat.Note);
                    object values;
                    // Values is optional; when it is absent or not an array, the cheat keeps
                    // whatever Values list CheatInfo starts with.
                    if (item.TryGetValue("values", out values) && values is object[])
                    {
                        foreach (Dictionary<string, object> one in (object[])values)
                        {
                            var value = new CheatValue();
                            Read(one, "index", ref value.Index);
                            Read(one, "label", ref value.Label);
                            Read(one, "kind", ref value.Kind);
                            Read(one, "min", ref value.Min);
                            Read(one, "max", ref value.Max);
                            Read(one, "default", ref value.Default);
                            cheat.Values.Add(value);
                        }
                    }
                    catalog.Add(cheat);
                }
            }
            catch (Exception) { catalog.Clear(); }
            return catalog;
        }

        // 키가 있으면 그 값으로, 없으면 필드를 그대로 둔다.
        static void Read<T>(Dictionary<string, object> item, string key, ref T field)
        {
            object value;
            // A JSON null counts the same as a missing key and leaves the field unchanged.
            // Otherwise ChangeType converts the serializer's number, string or bool to the field's
            // type; for example "max": 99 arrives as int 99 and becomes 99L for a long field. A
            // value that cannot be converted throws, and the catch in Catalog empties the list.
            if (item.TryGetValue(key, out value) && value != null)
                field = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    // 켜 둔 치트 하나: 이름, 고정, 값 칸 번호별 값
    public class CheatEdit
    {
        public string Name;
        public bool Lock;
        /// <summary>
        /// Keyed by the CheatValue.Index of each value slot, not by the slot's position in the
        /// catalog.
        /// </summary>
        public Dictionary<int, long> Values = new Dictionary<int, long>();
    }

    // 켠 치트는 프로필 폴더의 cheats.txt에 한 줄에 하나씩 저장합니다.
    public static class CheatEdits
    {
        /// <summary>
        /// No BOM is written; Load still strips a leading U+FEFF so a file saved with one by other
        /// tools still parses.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        static string FilePath(Launcher launcher)
        {
            return Path.Combine(Cheats.ProfileDir(launcher), "cheats.txt");
        }

        // "이름<TAB>고정(1/0)<TAB>칸=값<TAB>…". 망가진 줄은 무시한다.
        public static List<CheatEdit> Load(Launcher launcher)
        {
            var edits = new List<CheatEdit>();
            foreach (string raw in Cheats.Lines(FilePath(launcher)))
            {
                string[] parts = raw.TrimStart('\uFEFF').Split('\t');
                // A line needs a nonempty name and a lock column of exactly "1" or "0";
                // "god\t1\t0=5" gives name god, locked, Values[0]=5, while "god\tyes" is skipped.
                if (parts.Length < 2 || parts[0].Length == 0 || (parts[1] != "1" && parts[1] != "0")) continue;
                var edit = new CheatEdit { Name = parts[0], Lock = parts[1] == "1" };
                bool good = true;
                foreach (string column in parts.Skip(2))
                {
                    string[] pair = column.Split('=');
                    int index;
                    long value;
                    // One bad column drops the whole line; "x\t0\t2=abc" is skipped entirely, not
                    // loaded without slot 2.
                    if (pair.Length != 2 || !int.TryParse(pair[0], out index) || !long.TryParse(pair[1], out value)) { good = false; break; }
                    // If a slot index appears twice on a line, the later value wins.
                    edit.Values[index] = value;
                }
                if (good) edits.Add(edit);
            }
            return edits;
        }

        public static void Save(Launcher launcher, List<CheatEdit> edits)
        {
            // The profile folder may not exist before the first save; CreateDirectory does nothing
            // when it already does.
            Directory.CreateDirectory(Cheats.ProfileDir(launcher));
            // Each edit becomes one CRLF-terminated line, with its slots written in the
            // dictionary's enumeration order.
            File.WriteAllText(FilePath(launcher),
                string.Concat(edits.Select(e => e.Name + "\t" + (e.Lock ? "1" : "0")
                    + string.Concat(e.Values.Select(v => "\t" + v.Key + "=" + v.Value)) + "\r\n")),
                Utf8);
        }

        // values가 null이면 그 치트를 끈다(줄을 지운다).
        public static void Set(Launcher launcher, string name, Dictionary<int, long> values, bool locked)
        {
            List<CheatEdit> edits = Load(launcher);
            // Every line with this name is removed, so duplicates collapse to one, and a re-saved
            // cheat moves to the end of the file.
            edits.RemoveAll(e => e.Name == name);
            // Copying values means the stored edit does not share the caller's dictionary.
            if (values != null) edits.Add(new CheatEdit { Name = name, Lock = locked, Values = new Dictionary<int, long>(values) });
            Save(launcher, edits);
        }
    }
}
