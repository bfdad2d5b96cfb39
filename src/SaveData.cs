/*
 * Keeps per-player edits as tab-separated lines in the profile folder's players.txt, and chooses
 * which game data the launcher reads. PlayerEdits offers Load and Save, and its Set and Clear
 * helpers each reload the whole file, change the list and rewrite it, so no list is held between
 * calls. GameSource resolves the data source in a fixed order. First comes a remembered save path
 * in the "DataSource" state key, then the running game's state from LiveState.Load, then the
 * newest MAIN0?.DAT slot. Picker builds the combo box that writes that key and refreshes the
 * window so the next build reads the new source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SakatsukuLauncher
{
    // ============================================================
    // 선수 편집
    // ============================================================

    public class PlayerEdit
    {
        /// <summary>
        /// Set keeps one entry per Id and Field by removing any match before adding, but Load keeps
        /// whatever duplicates the file holds.
        /// </summary>
        public uint Id;              // 선수 ID
        public string Field;         // 기본: 필드 키(아래 Basic) / 배수: xt·xp·xh·xa
        public long Value;
        /// <summary>
        /// Saved as "1" or "0"; on load, a missing fourth column or any text other than "0" reads
        /// as locked, so three-column lines come back locked.
        /// </summary>
        public bool Lock;            // true: 계속 유지
    }

    /// <summary>
    /// One editable basic field: the Key that PlayerEdit.Field holds, a display label, an Offset
    /// and Size (1, 2 or 4 in Basic), and a Min and Max bound.
    /// </summary>
    public class PlayerField
    {
        public PlayerField(string key, string label, int offset, int size, long min, long max)
        {
            Key = key; Label = label; Offset = offset; Size = size; Min = min; Max = max;
        }

        public string Key, Label;
        public int Offset, Size;
        public long Min, Max;
    }

    // 선수 편집 값은 프로필 폴더의 players.txt에 한 줄에 하나씩 저장합니다.
    public static class PlayerEdits
    {
        /// <summary>
        /// UTF8Encoding(false) writes no byte order mark, so saved files start with the first ID;
        /// Load still trims one from each line when present.
        /// </summary>
        static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false);

        /// <summary>
        /// In each key the hex suffix equals Offset and the letter follows Size (b = 1, h = 2, w =
        /// 4); for example "hc6" is offset 0xC6 = 198, size 2.
        /// </summary>
        public static readonly PlayerField[] Basic =
        {
            new PlayerField("b5", "나이", 5, 1, 15, 50),
            new PlayerField("b7", "계약 연수", 7, 1, 1, 9),
            new PlayerField("b4", "각성 레벨", 4, 1, 0, 15),
            new PlayerField("hc6", "각성 포인트", 198, 2, 0, 65535),
            new PlayerField("h108", "스타성", 264, 2, 0, 65534),
            new PlayerField("w208", "성장 타입", 520, 4, 0, 7),
            new PlayerField("hc8", "컨디션", 200, 2, 0, 1000),
            new PlayerField("hca", "피로", 202, 2, 0, 1000),
        };

        /// <summary>
        /// Rows are key, description, short title; IsMultiplier matches column 0 and
        /// MultiplierShort returns column 2.
        /// </summary>
        public static readonly string[][] Multipliers =
        {
            // 필드, 설명, 짧은 제목
            new[] { "xt", "기본 연습 (全体練習) 배수", "기본" },
            new[] { "xp", "스페셜 (特別練習) 배수", "스페셜" },
            new[] { "xh", "비장의 아이 (秘蔵っ子) 배수", "비장" },
            new[] { "xa", "각성 포인트 배수", "각성" },
        };

        static string FilePath(Launcher launcher)
        {
            return Path.Combine(Cheats.ProfileDir(launcher), "players.txt");
        }

        /// <summary>
        /// Each line is ID, field, value and an optional lock flag, separated by tabs. Lines with
        /// fewer than three columns, or whose ID or value fails to parse, are dropped without
        /// error. Example: "1234\txt\t3" loads as Id 1234, Field xt, Value 3, locked.
        /// </summary>
        public static List<PlayerEdit> Load(Launcher launcher)
        {
            var edits = new List<PlayerEdit>();
            foreach (string line in Cheats.Lines(FilePath(launcher)))
            {
                // 줄 앞의 BOM을 덜어 냅니다.
                string[] f = line.TrimStart('\uFEFF').Split('\t');
                uint id;
                long value;
                if (f.Length >= 3 && uint.TryParse(f[0], out id) && long.TryParse(f[2], out value))
                {
                    edits.Add(new PlayerEdit { Id = id, Field = f[1], Value = value, Lock = f.Length < 4 || f[3] != "0" });
                }
            }
            // "xs" 줄은 xp·xh 두 필드로 나눕니다 (잠금은 둘에 같이).
            List<PlayerEdit> bonus = edits.Where(e => e.Field == "xs").ToList();
            edits.RemoveAll(e => e.Field == "xs");
            foreach (PlayerEdit e in bonus)
            {
                foreach (string field in new[] { "xp", "xh" })
                {
                    // An xp or xh entry already present for the player wins over the xs value. The
                    // split happens only in memory, but any Set or Clear saves the loaded list, so
                    // xs lines vanish from the file after the next write.
                    if (!edits.Any(x => x.Id == e.Id && x.Field == field))
                    {
                        edits.Add(new PlayerEdit { Id = e.Id, Field = field, Value = e.Value, Lock = e.Lock });
                    }
                }
            }
            return edits;
        }

        /// <summary>
        /// Rewrites the whole file in list order with CRLF line ends, creating the profile folder
        /// first; an empty list leaves an empty file rather than no file.
        /// </summary>
        public static void Save(Launcher launcher, List<PlayerEdit> edits)
        {
            Directory.CreateDirectory(Cheats.ProfileDir(launcher));
            File.WriteAllText(FilePath(launcher),
                string.Join("", edits.Select(e => e.Id + "\t" + e.Field + "\t" + e.Value + "\t" + (e.Lock ? "1" : "0") + "\r\n").ToArray()),
                Utf8);
        }

        // value == null: 지움
        public static void Set(Launcher launcher, uint id, string field, long? value, bool locked = false)
        {
            // Reloading on every call applies the change to what is on disk now. The old entry is
            // removed first, so a null value only deletes, and a new entry is unlocked unless
            // locked is passed.
            List<PlayerEdit> edits = Load(launcher);
            edits.RemoveAll(e => e.Id == id && e.Field == field);
            if (value != null)
            {
                edits.Add(new PlayerEdit { Id = id, Field = field, Value = value.Value, Lock = locked });
            }
            Save(launcher, edits);
        }

        public static bool IsMultiplier(string field)
        {
            return Multipliers.Any(m => m[0] == field);
        }

        /// <summary>
        /// Unknown fields come back unchanged: "b5" returns "b5", while "xa" returns its short
        /// title.
        /// </summary>
        public static string MultiplierShort(string field)
        {
            string[] m = Multipliers.FirstOrDefault(x => x[0] == field);
            return m == null ? field : m[2];
        }

        public static void Clear(Launcher launcher, uint id)
        {
            List<PlayerEdit> edits = Load(launcher);
            // Removes every field of the player, basic and multiplier alike.
            edits.RemoveAll(e => e.Id == id);
            Save(launcher, edits);
        }
    }

    // ============================================================
    // 게임 데이터: 실행 중인 게임과 세이브 파일
    // ============================================================

    public static class GameSource
    {
        public static string SaveDir(Launcher launcher)
        {
            return Path.Combine(launcher.SavesDir, "BLJM61064-SAVEDATA");
        }

        // MAIN0?.DAT 파일을 이름순으로 늘어놓습니다.
        public static List<string> Slots(Launcher launcher)
        {
            string dir = SaveDir(launcher);
            if (!Directory.Exists(dir))
            {
                return new List<string>();
            }
            // Sorted ordinally ignoring case, so MAIN00.DAT comes before MAIN01.DAT; a missing
            // folder gives an empty list instead of an exception.
            return Directory.GetFiles(dir, "MAIN0?.DAT").OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // 런처가 기억한 선택. 파일이 사라졌으면 기본으로 돌립니다.
        static string Picked(Launcher launcher)
        {
            string source = launcher.State("DataSource", "");
            // A stored path whose file is gone yields "", which callers treat as no pick; the
            // stored state itself is left as it was.
            return source.Length > 0 && File.Exists(source) ? source : "";
        }

        // 고른 세이브가 없으면 실행 중인 게임 데이터, 그다음 가장 최근 세이브를 읽습니다.
        public static LiveState Load(Launcher launcher)
        {
            string picked = Picked(launcher);
            if (picked.Length > 0)
            {
                return LiveState.FromSave(picked);
            }
            LiveState live = LiveState.Load(launcher);
            if (live != null)
            {
                return live;
            }
            // Only reached when there is no pick and no running-game data; the most recently
            // written slot is used, or null when there are no slots.
            string newest = Slots(launcher).OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            return newest == null ? null : LiveState.FromSave(newest);
        }

        public static string SlotName(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
            int value;
            // Example: "main02.dat" becomes "MAIN02", the rest parses as 2, and the label shows
            // slot 3. Names not starting with MAIN or not numeric after it show the plain file
            // name.
            if (!name.StartsWith("MAIN") || !int.TryParse(name.Substring(4), out value))
            {
                return Path.GetFileName(path);
            }
            return "세이브 " + (value + 1) + "번 칸";      // 1부터 셉니다
        }

        public static string Describe(LiveState state)
        {
            if (state == null)
            {
                return "데이터 없음";
            }
            // An empty Source marks running-game data, shown with time of day only; a save shows
            // its slot label with month, day and time.
            return state.Source.Length <= 0
                ? "실행 중인 게임 (" + state.Time.ToString("HH:mm:ss") + " 기준)"
                : SlotName(state.Source) + " (" + state.Time.ToString("MM-dd HH:mm") + " 저장)";
        }

        // ==== 데이터 고르기 ====
        public static FrameworkElement Picker(MainWindow window, Launcher launcher)
        {
            string current = Picked(launcher);
            string live = LiveState.FilePath(launcher);
            // 저장할 값과 화면에 보일 글의 짝
            var choices = new List<string> { "", "실행 중인 게임 (" + (File.Exists(live) ? File.GetLastWriteTime(live).ToString("MM-dd HH:mm:ss") + " 기준)" : "아직 없음: 가장 최근 세이브를 보여 줍니다)") };
            List<string> slots = Slots(launcher);
            foreach (string path in slots)
            {
                choices.Add(path);
                choices.Add(SlotName(path) + " (" + File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm") + " 저장)");
            }
            // A picked file outside the save folder gets its own pair, labelled with its full
            // path, so the box can still show the current selection.
            if (current.Length > 0 && !slots.Contains(current, StringComparer.OrdinalIgnoreCase))
            {
                choices.Add(current);
                choices.Add(SlotName(current) + " · " + current);
            }
            // "?pick" is a sentinel that opens the file dialog; it is never stored.
            choices.Add("?pick");
            choices.Add("다른 세이브 파일 고르기…");

            ComboBox box = Ui.Choices(current, value =>
            {
                if (value == "?pick")
                {
                    var dialog = new OpenFileDialog
                    {
                        Title = "사카츠쿠 세이브 파일 (MAIN0x.DAT)",
                        Filter = "사카츠쿠 세이브 (MAIN*.DAT)|MAIN*.DAT|모든 파일 (*.*)|*.*"
                    };
                    if (dialog.ShowDialog(window) != true)
                    {
                        // Cancelling refreshes the window without touching DataSource, so the box
                        // is rebuilt showing the previous choice.
                        window.Refresh();
                        return;
                    }
                    if (!LiveState.LooksLikeSave(dialog.FileName))
                    {
                        window.Toast("사카츠쿠 세이브 파일(MAIN0x.DAT)이 아닙니다");
                        window.Refresh();
                        return;
                    }
                    value = dialog.FileName;
                }
                // The new value, or the chosen file path, becomes the pick that GameSource.Load
                // tries first.
                launcher.SetState("DataSource", value);
                window.Refresh();
            }, choices.ToArray());
            box.MinWidth = 420;

            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(Ui.Row(Ui.Text("읽을 데이터   ", "Body"), box));
            var note = Ui.Text("세이브를 골라 보고 고칠 수 있습니다. 고친 값은 선수 ID로 기억해, 게임에서 그 세이브를 불러왔을 때 씁니다.", "Caption");
            note.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(note);
            return panel;
        }
    }
}
