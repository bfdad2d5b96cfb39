/*
 * Stores per-slot replacement IDs for three in-game candidate lists (coach, scout, euro) in a
 * tab-separated lists.txt under the launcher profile directory, and builds the page that edits
 * them. ListEdits reads and writes that file: every change loads all entries, alters the matching
 * ones and rewrites the whole file. ListsPage.Build loads the current game state once and makes
 * one card per list through ListCard. Each card shows the live value of each slot when a state is
 * available, a filterable picker per slot, and batch buttons. All pickers of a card share one set
 * of search, nation, sort and reverse variables, so changing any of them refills every picker
 * while keeping each one's current choice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace SakatsukuLauncher
{
    // 목록 편집기: 코치 4칸·스카우트 4칸·해외 선수 20칸에 넣을 게임 쪽 ID.
    public class ListEdit
    {
        public string List;     // "coach" / "scout" / "euro"
        /// <summary>
        /// Zero-based slot index; the rows show it plus one, so slot 0 appears as 1번.
        /// </summary>
        public int Slot;
        public uint Id;         // 넣을 게임 쪽 ID
        // true: 고정(게임이 목록을 다시 만들어도 다시 쓴다). false: 한 번만 쓴다.
        public bool Lock;
    }

    public static class ListEdits
    {
        /// <summary>
        /// UTF-8 without a byte order mark; Load still strips a leading U+FEFF from each line, so a
        /// file that does carry one still parses.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false);

        static string FilePath(Launcher launcher)
        {
            return Path.Combine(Cheats.ProfileDir(launcher), "lists.txt");
        }

        // "목록<TAB>칸 번호<TAB>게임 쪽 ID<TAB>고정". 줄 단위로 쓰고 망가진 줄은 무시한다.
        public static List<ListEdit> Load(Launcher launcher)
        {
            List<ListEdit> edits = new List<ListEdit>();
            foreach (string raw in Cheats.Lines(FilePath(launcher)))
            {
                string line = raw.TrimStart('\uFEFF');
                string[] parts = line.Split('\t');
                int slot;
                uint id;
                // Lines with fewer than three fields, or with a non-numeric slot or ID, are
                // skipped silently; a negative slot still parses and is kept, and fields past the
                // fourth are ignored.
                if (parts.Length < 3) continue;
                if (!int.TryParse(parts[1], out slot)) continue;
                if (!uint.TryParse(parts[2], out id)) continue;
                // A missing fourth field counts as locked, and so does any value other than
                // exactly "0": a line with only euro, 3 and 512 loads with Lock true, as does one
                // whose fourth field is "yes".
                edits.Add(new ListEdit { List = parts[0], Slot = slot, Id = id, Lock = parts.Length < 4 || parts[3] != "0" });
            }
            return edits;
        }

        // id가 null이면 해제(비우기). locked == true면 고정.
        public static void Set(Launcher launcher, string list, int slot, uint? id, bool locked)
        {
            // Read-modify-write of the whole file: every entry for this list and slot is dropped,
            // duplicates included, then at most one new entry is appended, so the edited slot
            // moves to the last line.
            List<ListEdit> edits = Load(launcher);
            edits.RemoveAll(e => e.List == list && e.Slot == slot);
            if (id != null) edits.Add(new ListEdit { List = list, Slot = slot, Id = id.Value, Lock = locked });
            Save(launcher, edits);
        }

        public static void Save(Launcher launcher, List<ListEdit> edits)
        {
            Directory.CreateDirectory(Cheats.ProfileDir(launcher));
            // Overwrites the file with one CRLF-terminated line per edit, in list order, writing
            // Lock as 1 or 0 so Load reads it back unchanged; an empty list writes an empty file.
            File.WriteAllText(FilePath(launcher),
                string.Concat(edits.Select(e => e.List + "\t" + e.Slot + "\t" + e.Id + "\t" + (e.Lock ? "1" : "0") + "\r\n")),
                Utf8);
        }
    }

    // ---------------------------------------------------------------
    // 화면
    // ---------------------------------------------------------------

    public class ListsPage : PageBase
    {
        // 이름 뒤에 붙은 꼬리(GameText.TagPos)를 뺀 길이
        static int BaseLength(string name)
        {
            // A TagPos below zero means there is no tag, so the whole name counts; otherwise the
            // tag start is the cut point.
            int pos = GameText.TagPos(name);
            return pos < 0 ? name.Length : pos;
        }

        static string BaseName(string name)
        {
            return name.Substring(0, BaseLength(name));
        }

        /// <summary>
        /// Index order matches the sortBy values used in compare: 0 ID, 1 name, 2 nation, 3 grade,
        /// 4 age.
        /// </summary>
        static readonly string[] SortNames = { "번호", "이름", "국적", "등급", "나이" };

        public ListsPage(MainWindow window) : base(window) { }

        /// <summary>
        /// Builds one card for one list with one row per slot, where slot i's live value is read at
        /// addr + stride * i. The keys of names below maxId are the selectable IDs, and nationOf,
        /// grades and ages feed labels, filtering and sorting. Edits are loaded once here, so rows
        /// show the saved pick and lock as of card creation.
        /// </summary>
        FrameworkElement ListCard(string title, string list, int slots, uint addr, uint stride,
                                  Dictionary<int, string> names, int maxId,
                                  Dictionary<int, int> nationOf, LiveState state, string note)
        {
            List<ListEdit> edits = ListEdits.Load(Launcher);
            Dictionary<int, string> nations = GameText.Nations(Launcher);

            StackPanel panel = new StackPanel();

            // 고를 수 있는 번호(1 ~ maxId-1). 검색·국적으로 추린다.
            List<int> ids = names.Keys.Where(i => i > 0 && i < maxId).OrderBy(i => i).ToList();

            List<ComboBox> pickers = new List<ComboBox>();

            // These locals are captured by fillPicker, compare and the control handlers below; the
            // handlers change them and then call refill, so every picker reads the new values on
            // its next fill.
            int nation = -1;       // -1 = 전체
            int sortBy = 0;        // 0 번호 / 1 이름 / 2 국적 / 3 등급(높은 순) / 4 나이(높은 순)
            bool reverse = false;
            Dictionary<int, int> grades = GameData.Grades(Launcher, list);
            Dictionary<int, int> ages = GameData.Ages(Launcher, list);

            // 목록 칸 제목에 붙는 사실(등급·나이) — 기록이 없으면 비운다.
            Func<int, string> extra = id =>
            {
                int grade, age;
                return (grades.TryGetValue(id, out grade) ? "  · 등급 " + GameData.GradeText(list, grade) : "")
                     + (ages.TryGetValue(id, out age) ? "  · " + age + "세" : "");
            };

            // chosen parses the ID back out of the "(id)" text that is followed by the "  · "
            // separator or the end of the label, so any change to this format must keep that
            // pattern.
            Func<int, string> label = id =>
            {
                int n;
                return GameText.Name(names, id) + "  (" + id + ")"
                     + (nationOf.TryGetValue(id, out n) ? "  · " + GameText.Name(nations, n) : "")
                     + extra(id);
            };

            // 영어로 찾을 때는 로마자 읽기(NameSearch.Romaji)를 붙인다. 꼬리 앞 이름만 쓴다.
            Func<int, string> labelRomaji = id =>
            {
                int n;
                string jp = GameText.Name(names, id);
                string romaji = NameSearch.Romaji(BaseName(jp));
                return GameText.Name(names, id)
                     + (romaji.Length > 0 ? "  [" + romaji + "]" : "") + "  (" + id + ")"
                     + (nationOf.TryGetValue(id, out n) ? "  · " + GameText.Name(nations, n) : "")
                     + extra(id);
            };

            Func<Dictionary<int, int>, int, int> valueOf = (map, id) => map.TryGetValue(id, out int v) ? v : -1;   // 사실이 없는 번호는 -1

            // Worked case for grade order: a has grade 5 and b has none, so valueOf gives 5 and
            // -1; (-1).CompareTo(5) is negative, which puts a first.
            Comparison<int> compare = (a, b) =>
            {
                // 등급·나이는 높은 순이라 사실이 없는 번호(-1)가 뒤로 간다.
                int order = sortBy == 1 ? string.CompareOrdinal(BaseName(GameText.Name(names, a)), BaseName(GameText.Name(names, b)))
                                        : sortBy == 2 ? valueOf(nationOf, a).CompareTo(valueOf(nationOf, b))
                                        : sortBy == 3 ? valueOf(grades, b).CompareTo(valueOf(grades, a))      // 높은 등급부터
                                        : sortBy == 4 ? valueOf(ages, b).CompareTo(valueOf(ages, a))          // 나이 많은 선수부터
                                                      : 0;
                // Ties, and every pair under sortBy 0, fall back to ascending ID before reverse is
                // applied, so reverse with sortBy 0 lists IDs from high to low.
                if (order == 0) order = a.CompareTo(b);
                return reverse ? -order : order;
            };

            // Rebuilds one picker's items from scratch: filter by nation, then by search, then
            // sort, then cap the count; keep is the ID that must stay selected, and 0 means none.
            Action<ComboBox, string, uint> fillPicker = (pick, search, keep) =>
            {
                pick.Items.Clear();
                bool english = NameSearch.IsEnglish(search);
                // With a nation chosen, IDs that have no nation entry are dropped.
                IEnumerable<int> pool = ids.Where(i => nation < 0 || nationOf.ContainsKey(i) && nationOf[i] == nation);
                IEnumerable<int> shown;
                if (search.Length == 0)
                {
                    shown = pool;
                }
                else if (english)
                {
                    // 영어로 찾는다: 점수 순, 같으면 짧은 이름, 그다음 번호 순.
                    shown = pool.Select(i => new KeyValuePair<int, int>(i, NameSearch.Score(names[i], search)))
                                .Where(p => p.Value >= 0)
                                .OrderBy(p => p.Value).ThenBy(p => BaseLength(names[p.Key])).ThenBy(p => p.Key)
                                .Select(p => p.Key);
                }
                else
                {
                    // Non-English search matches a case-insensitive substring of the full name or
                    // the exact ID, so typing 35 finds ID 35 and any name containing 35.
                    shown = pool.Where(i => names[i].IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0
                                            || i.ToString() == search);
                }
                // 국적·검색 없이 900명을 넘게 펼치면 고르기 틀이 그만큼 커진다. 이름을 넣거나 국적을 고르면 펼쳐진다.
                if (search.Length == 0 && nation < 0 && ids.Count > 900) shown = new int[0];
                List<int> sorted = shown.ToList();
                // Without this sort, the pool keeps ascending ID order and an English search keeps
                // score order; any sortBy above 0 replaces the score order, while reverse alone is
                // ignored for English searches.
                if (sortBy > 0 || (reverse && !english)) sorted.Sort(compare);   // 영어 검색은 점수 순서를 그대로 둔다
                // Only the first 400 matches after sorting are added, so reaching the rest needs a
                // narrower search or a nation filter.
                foreach (int id in sorted.Take(400))
                    pick.Items.Add(english ? labelRomaji(id) : label(id));
                if (keep != 0)
                {
                    // The kept ID gets its plain label and is inserted at the top when the current
                    // filter would hide it, so narrowing the search does not drop a slot's
                    // selection.
                    string keepLabel = label((int)keep);
                    if (!pick.Items.Contains(keepLabel)) pick.Items.Insert(0, keepLabel);
                    pick.SelectedItem = keepLabel;
                }
            };

            Func<ComboBox, uint> chosen = pick =>
            {
                string text = pick.SelectedItem as string ?? "";
                // For "Name  (35)  · Brazil" the match is 35. A missing selection or text without
                // the pattern gives 0, which Apply refuses.
                Match m = Regex.Match(text, @"\((\d+)\)(?=  · |$)");
                uint id;
                return m.Success && uint.TryParse(m.Groups[1].Value, out id) ? id : 0u;
            };

            // 이름 검색 (일본어·영어)
            TextBox searchBox = new TextBox { Width = 220 };

            // 국적 고르기 — 번호가 많은 나라부터
            List<KeyValuePair<int, int>> countries = ids.Where(nationOf.ContainsKey)
                .GroupBy(i => nationOf[i])
                .OrderByDescending(g => g.Count())
                .Select(g => new KeyValuePair<int, int>(g.Key, g.Count()))
                .ToList();
            ComboBox countryBox = new ComboBox { Width = 220, Margin = new Thickness(16, 0, 0, 0) };
            // Index 0 is the all-nations entry, so countryBox index i maps to countries[i - 1];
            // the SelectionChanged handler relies on this offset.
            countryBox.Items.Add("전체 국가 (" + ids.Count + "명)");
            foreach (KeyValuePair<int, int> c in countries)
                countryBox.Items.Add(GameText.Name(nations, c.Key) + " (" + c.Value + "명)");
            countryBox.SelectedIndex = 0;

            // 칸마다 한 줄.
            for (int s = 0; s < slots; s++)
            {
                int slot = s;   // 클로저가 한 칸만 잡는다
                // With stride 12, slot 2 is read at addr + 24; with no state nothing is read and
                // the row shows "-".
                uint current = state != null ? state.Read(addr + stride * (uint)slot, 4) : 0;
                // If the file holds duplicate lines for a slot, the first one decides the initial
                // pick and lock.
                ListEdit pending = edits.FirstOrDefault(e => e.List == list && e.Slot == slot);

                Grid row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                foreach (double w in new[] { 50d, 200d, 300d, 90d, 60d, 60d })
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });

                TextBlock slotLabel = Ui.Text((slot + 1) + "번", "Body");
                TextBlock value = Ui.Text(state == null ? "-"
                    : current == 0 ? "(비어 있음)"
                    : GameText.Name(names, current) + (nationOf.TryGetValue((int)current, out int cur) ? " · " + GameText.Name(nations, cur) : ""), "Caption");

                ComboBox pick = new ComboBox { Width = 290 };
                fillPicker(pick, "", pending != null ? pending.Id : 0);
                pickers.Add(pick);

                // The switch's own callback does nothing; its state is read only when Apply is
                // pressed, so toggling it alone leaves the file unchanged.
                CheckBox lockBox = Ui.Switch(pending != null && pending.Lock, _ => { }, "고정");

                Button apply = Ui.Button("적용", () =>
                {
                    uint id = chosen(pick);
                    // IDs at or above maxId are refused as well, so for example coach IDs must be
                    // 1 to 825.
                    if (id == 0 || id >= maxId) { Window.Toast("목록에서 이름을 고르세요 (위 검색 칸에 이름 일부를 넣으면 추려집니다)"); return; }
                    ListEdits.Set(Launcher, list, slot, id, lockBox.IsChecked == true);
                    Window.Toast(title + " " + (slot + 1) + "번 = " + GameText.Name(names, id) + (Game.IsRunning ? " (게임에 바로 적용)" : ""));
                });
                apply.Padding = new Thickness(8, 1, 8, 1);

                Button reset = Ui.Button("해제", () =>
                {
                    ListEdits.Set(Launcher, list, slot, null, false);
                    // Clearing the selection makes chosen return 0, so later refills do not bring
                    // the old pick back.
                    pick.SelectedIndex = -1;
                    Window.Toast(title + " " + (slot + 1) + "번: 해제 (게임이 다음에 목록을 만들 때 원래대로)");
                });
                reset.Padding = new Thickness(8, 1, 8, 1);

                UIElement[] cells = { slotLabel, value, pick, lockBox, apply, reset };
                for (int i = 0; i < cells.Length; i++)
                {
                    Grid.SetColumn(cells[i], i);
                    if (cells[i] is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
                    row.Children.Add(cells[i]);
                }
                panel.Children.Add(row);
            }

            // 검색은 칸마다 고른 값을 지키고 보이는 목록만 좁힌다.
            Action refill = () =>
            {
                // chosen(p) is evaluated as an argument before fillPicker clears the items, which
                // is what lets each picker keep its selection across a refill.
                foreach (ComboBox p in pickers) fillPicker(p, searchBox.Text.Trim(), chosen(p));
            };
            searchBox.TextChanged += (s, e) => refill();
            countryBox.SelectionChanged += (s, e) =>
            {
                // SelectedIndex 0 or -1 both mean all nations.
                nation = countryBox.SelectedIndex <= 0 ? -1 : countries[countryBox.SelectedIndex - 1].Key;
                refill();
            };

            // 정렬 기준과 역순
            ComboBox sortBox = new ComboBox { Width = 90, Margin = new Thickness(16, 0, 0, 0) };
            foreach (string s in SortNames) sortBox.Items.Add(s + " 순");
            sortBox.SelectedIndex = 0;
            // Math.Max turns a -1 index (no selection) into ID order.
            sortBox.SelectionChanged += (s, e) => { sortBy = Math.Max(0, sortBox.SelectedIndex); refill(); };
            CheckBox reverseBox = new CheckBox { Content = "역순", Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            reverseBox.Click += (s, e) => { reverse = reverseBox.IsChecked == true; refill(); };

            Action<bool> lockAll = locked =>
            {
                // Changes the lock flag of this list's saved entries only; other lists' lines are
                // untouched and slots without an entry stay without one.
                List<ListEdit> all = ListEdits.Load(Launcher);
                foreach (ListEdit edit in all.Where(e => e.List == list)) edit.Lock = locked;
                ListEdits.Save(Launcher, all);
                Window.Toast(title + (locked ? ": 전부 고정" : ": 전부 한 번만"));
                Shown();   // 고정 상태가 바뀌었으니 줄을 다시 만든다
            };

            Button refreshAll = Ui.Button("새로고침", () =>
            {
                // Loads and saves without changing any entry, which rewrites the file in
                // normalized form: skipped lines are dropped and every lock field becomes 1 or 0.
                ListEdits.Save(Launcher, ListEdits.Load(Launcher));
                Window.Toast(title + ": 새로고침 (고른 이름을 게임에 다시 넣음)" + (Game.IsRunning ? "" : " · 게임을 켜면 적용"));
            }, null, "", new Thickness(0, 0, 8, 0));
            Button lockAllBtn = Ui.Button("전부 고정", () => lockAll(true), null, "", new Thickness(0, 0, 8, 0));
            Button unlockAll = Ui.Button("전부 한 번만", () => lockAll(false), null, "", new Thickness(0, 0, 8, 0));
            Button resetAll = Ui.Button("전부 해제", () =>
            {
                List<ListEdit> all = ListEdits.Load(Launcher);
                // Removes this list's entries only; other lists keep their lines.
                all.RemoveAll(e => e.List == list);
                ListEdits.Save(Launcher, all);
                Window.Toast(title + ": 전부 해제 (게임이 다음에 목록을 만들 때 원래대로)");
                Shown();
            });

            // 줄들(panel) 앞에 검색 줄과 일괄 단추 줄을 끼운다.
            StackPanel tools = Ui.Row(new UIElement[] { Ui.Text("이름 검색 (일본어·영어)  ", "Caption"), searchBox, countryBox, sortBox, reverseBox });
            tools.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Insert(0, tools);
            StackPanel batch = Ui.Row(new UIElement[] { refreshAll, lockAllBtn, unlockAll, resetAll });
            batch.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Insert(1, batch);

            return Ui.Card(title, panel, Ui.Text(note, "Caption"));
        }

        protected override FrameworkElement Build()
        {
            // The state is loaded once per build and passed to every card; when it is null the
            // cards are still built, so picks can be saved without live values.
            LiveState state = GameSource.Load(Launcher);

            return Ui.Page("목록", Cheats.ProfileCaption(Launcher) + "\n게임의 후보 목록을 게임 속 이름에서 골라 바꿉니다. 고정을 켜고 적용하면 게임이 목록을 다시 만들어도 1초에 10번 다시 쓰고, 끄면 한 번만 씁니다.",
                GameSource.Picker(Window, Launcher),
                state == null ? Ui.Text("위에서 세이브 파일을 고르거나 게임을 실행해 세이브를 불러오면 지금 목록이 보입니다. 고르는 것은 지금도 됩니다.", "Caption")
                              : Ui.Text("보이는 목록: " + GameSource.Describe(state), "Caption"),
                ListCard("코치 후보", "coach", 4, 0x00EE72A4, 12, GameText.Staff(Launcher), 826, GameData.StaffNations(Launcher), state,
                    "인사의 코치 후보 4칸 (스태프 ID 1~825)."),
                ListCard("스카우트 후보", "scout", 4, 0x00EE72D4, 12, GameText.Scouts(Launcher), 428, GameData.ScoutNations(Launcher), state,
                    "스카우트 후보 4칸 (게임은 보통 3칸을 보여 줌, ID 1~427)."),
                ListCard("유럽 선수 목록", "euro", 20, 0x00EE70E8, 20, GameText.Players(Launcher), 18082, GameData.PlayerNations(Launcher), state,
                    "해외(유럽) 선수 목록 20칸 (선수 ID). 고른 선수에게는 원래 칸 선수의 상태 기록 (0x00F0C4B8 표)을 넘겨 줍니다 (Vita 치트와 같은 방식)."));
        }
    }
}
