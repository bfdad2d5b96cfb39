/*
 * Builds the launcher page that lists a save's 23 club slots and 15 youth slots and lets one
 * player at a time be given stored field edits. Build loads the game state, the name tables and
 * the saved edit list, then wires two closures: drawRoster fills the left column and show fills
 * the right column for one slot. Each edit button saves through PlayerEdits, reloads the shared
 * edits list so the roster's edit counts stay current, and calls show or drawRoster to redraw.
 * StyleCard builds the play-style and skill editor, which writes all of that player's style fields
 * as one block. The selected slot and the sort settings are instance fields, so they survive the
 * full rebuilds that Shown triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SakatsukuLauncher
{
    /// <summary>
    /// Page whose whole view is rebuilt by Build, and rebuilt again whenever a handler calls Shown.
    /// </summary>
    public class PlayersPage : PageBase
    {
        // 왼쪽 목록 정렬: 0=번호순, 1=이름순, 2=국적순, 3=등급순, 4=나이순 (같은 값끼리는 번호순)
        private int rosterSort;
        /// <summary>
        /// When true, the comparer negates its result, so every sort key and the slot-number
        /// tie-break both run backwards.
        /// </summary>
        private bool rosterReverse;
        /// <summary>
        /// Indexed by rosterSort, so the order here must match the cases in the comparer and the
        /// numbering in the comment above.
        /// </summary>
        private static readonly string[] RosterSortNames =
            { "번호 순", "이름 순", "국적 순", "등급 순", "나이 순" };
        /// <summary>
        /// Indexed by the position value read at player offset 516; values above 10 have no entry
        /// and are shown as "?".
        /// </summary>
        private static readonly string[] Positions =
            { "GK", "LSB", "RSB", "CB", "DM", "LSM", "RSM", "OM", "LWG", "RWG", "FW" };
        /// <summary>
        /// Kept on the instance so that a rebuild by Shown reopens the same player; -1 means no
        /// choice has been made yet.
        /// </summary>
        private int selected = -1; // 구단 0~22, 유스 23~37

        public PlayersPage(MainWindow window) : base(window) { }

        /// <summary>
        /// Reads one byte at player offset 5; the same byte is the key for the age sort.
        /// </summary>
        private static string Age(LiveState s, int slot) =>
            s.Player(slot, 5, 1) + "세";

        // 플레이스타일 한 칸의 이름
        private static string StyleLabel(int id, Dictionary<int, string> styles)
        {
            // Ids missing from StyleInfos fall back to the plain name from the style table, with
            // no star tag.
            GameText.StyleInfo info;
            if (!GameText.StyleInfos.TryGetValue(id, out info))
                return id + "  " + GameText.Name(styles, id);
            // Tier 3 and above get three stars, tier 2 gets two and anything else gets one, padded
            // with spaces to the same width so the ids line up in the drop-down.
            string tag = info.Tier >= 3 ? "★★★" : info.Tier == 2 ? "★★ " : "★   ";
            return tag + " " + id + "  " + info.Ko + " (" + info.Ja + ")";
        }

        /// <summary>
        /// Returns one card that edits the five play-style slots of the player in the given slot,
        /// plus the byte that picks which of those slots is in use; changed runs after any write so
        /// the caller can refresh.
        /// </summary>
        private FrameworkElement StyleCard(int slot, uint id, LiveState state, List<PlayerEdit> mine,
                                           Dictionary<int, string> names, Action changed)
        {
            GameText.LoadPlayStyles(Launcher);
            var styles = GameText.PlayStyles(Launcher);
            var skillTypes = GameText.SkillTypes(Launcher);
            var skills = GameText.Skills(Launcher);
            // A style field key is 'w' (four bytes) or 'b' (one byte) followed by a hex offset
            // inside 0x10a..0x1fb. For example "w10c" parses to 0x10c and matches. The last byte
            // written, the level of the fifth skill in the fifth slot, is 0x1f8, so the whole
            // block stays inside the range.
            Func<string, bool> isStyleField = f =>
                f.Length > 1 && (f[0] == 'w' || f[0] == 'b') &&
                int.TryParse(f.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out int o) &&
                o >= 0x10a && o < 0x1fc;
            // A pending edit for the field wins over the live value, so the boxes show what will
            // be written rather than what the game holds now.
            Func<string, uint, uint> edited = (f, current) =>
            {
                var ed = mine.FirstOrDefault(x => x.Field == f);
                return ed == null ? current : (uint)ed.Value;
            };
            var panel = new StackPanel();

            var inUse = new ComboBox { Width = 110 };
            for (int i = 0; i < 5; i++) inUse.Items.Add((i + 1) + "번 칸");
            uint cur0a = edited("b10a", state.Player(slot, 0x10a, 1));
            // Values of 5 or more cannot be shown in the five-entry box, so they display as slot
            // 1.
            inUse.SelectedIndex = cur0a < 5 ? (int)cur0a : 0;
            // A single switch covers the whole block, so it starts on if any stored style field of
            // this player is locked.
            bool locked = mine.Any(x => isStyleField(x.Field) && x.Lock);
            // The switch callback does nothing; writeAll reads IsChecked when the apply button is
            // pressed.
            var lockBox = Ui.Switch(locked, _ => { }, "고정");
            var innerRow = Ui.Row(Ui.Text("쓰는 스타일 칸  ", "Body"), inUse);
            innerRow.Margin = new Thickness(0, 0, 0, 6);
            panel.Children.Add(innerRow);

            // These arrays keep every box so writeAll can read the selections later, after the
            // layout loop has finished.
            var styleBoxes = new ComboBox[5];
            var originalBoxes = new ComboBox[5];
            var typeBoxes = new ComboBox[5, 5];
            var levelBoxes = new ComboBox[5, 5];
            for (int n = 0; n < 5; n++)
            {
                // Each style slot is 48 bytes. Slot n=2, for example, starts at 0x10c + 96 =
                // 0x16c, with the style id at that offset and the original skill id four bytes
                // later.
                int o = 0x10c + n * 48;
                var styleBox = new ComboBox { Width = 330, MaxDropDownHeight = 520 };
                uint curStyle = edited("w" + o.ToString("x"), state.Player(slot, o, 4));
                // The "none" entry carries Tag 0, and writeAll turns a missing Tag into 0 as well.
                styleBox.Items.Add(new ComboBoxItem { Content = "0  없음", Tag = 0 });
                // 계열마다 제목을 달고, 같은 계열 안에서 ★ → ★★ → ★★★ 순
                for (int fam = 1; fam <= 15; fam++)
                {
                    GameText.StyleInfo famInfo;
                    string t = GameText.StyleInfos.TryGetValue(fam, out famInfo) ? famInfo.Ko : GameText.Name(styles, fam);
                    // Family headers are disabled and carry no Tag, so they cannot be chosen and
                    // are skipped by the Tag match below.
                    styleBox.Items.Add(new ComboBoxItem { Content = "── " + t + " 계열 ──", IsEnabled = false });
                    for (int tier = 1; tier <= 3; tier++)
                        foreach (var v in GameText.StyleInfos
                                     .Where(x => x.Value.Family == fam && x.Value.Tier == tier)
                                     .OrderBy(x => x.Key))
                            styleBox.Items.Add(new ComboBoxItem { Content = StyleLabel(v.Key, styles), Tag = v.Key });
                }
                // With no style table loaded, the grouped list above holds only headers, so a flat
                // list of ids 1 to 66 with plain names is added.
                if (GameText.StyleInfos.Count == 0)
                    for (int k = 1; k <= 66; k++)
                        styleBox.Items.Add(new ComboBoxItem { Content = k + "  " + GameText.Name(styles, k), Tag = k });
                // Selects the entry whose Tag equals the current style id. If no entry matches,
                // the box falls back to "none", and applying would then write 0 for that slot.
                foreach (var item in styleBox.Items)
                {
                    var ci = item as ComboBoxItem;
                    if (ci != null && ci.Tag is int && (int)ci.Tag == (int)curStyle)
                        styleBox.SelectedItem = ci;
                }
                if (styleBox.SelectedItem == null)
                    styleBox.SelectedIndex = 0;

                var originalBox = new ComboBox { Width = 300, MaxDropDownHeight = 520 };
                originalBox.Items.Add("0  없음");
                // Original skill ids 113 to 181 sit at box index id − 112, so id 113 is index 1
                // and index 0 stays "none".
                for (int k = 113; k <= 181; k++)
                {
                    string ko;
                    originalBox.Items.Add(k + "  " + (GameText.OriginalKo.TryGetValue(k, out ko)
                        ? ko + " (" + GameText.Name(skills, k) + ")"
                        : GameText.Name(skills, k)));
                }
                uint curOriginal = edited("w" + (o + 4).ToString("x"), state.Player(slot, o + 4, 4));
                // Any value outside 113..181 displays as "none".
                originalBox.SelectedIndex = curOriginal >= 113 && curOriginal <= 181 ? (int)curOriginal - 112 : 0;
                styleBoxes[n] = styleBox;
                originalBoxes[n] = originalBox;

                // Marks the row whose index equals the in-use value read above, so a pending edit
                // moves the mark before anything is written.
                var styleRow = Ui.Row(Ui.Text((n + 1) + "번 칸" + (n == cur0a ? " (사용 중)  " : "  "), "Body"),
                    styleBox, Ui.Text("  오리지널 ", "Caption"), originalBox);
                styleRow.Margin = new Thickness(0, 8, 0, 2);
                panel.Children.Add(styleRow);

                // 스킬 5개: 종류(0=빈칸) + 레벨 1~7
                var skillRow = new WrapPanel { Margin = new Thickness(16, 0, 0, 0) };
                for (int k = 0; k < 5; k++)
                {
                    // Skill k of a slot takes 8 bytes after the slot's first 8, with a four-byte
                    // type at so and a level byte at so+4. For n=0 and k=1 that gives type 0x11c
                    // and level 0x120.
                    int so = o + 8 + k * 8;
                    var typeBox = new ComboBox { Width = 260, Margin = new Thickness(0, 2, 2, 2) };
                    typeBox.Items.Add("0 없음 (빈칸)");
                    for (int kind = 1; kind <= 16; kind++)
                    {
                        string[] ko;
                        typeBox.Items.Add(kind + " " + (GameText.SkillTypeKo.TryGetValue(kind, out ko)
                            ? ko[0] + " (Lv7: " + ko[1] + ")"
                            : GameText.Name(skillTypes, kind)));
                    }
                    uint curType = edited("w" + so.ToString("x"), state.Player(slot, so, 4));
                    // The box index equals the type number, so types above 16 display as the empty
                    // type 0.
                    typeBox.SelectedIndex = curType <= 16 ? (int)curType : 0;
                    var levelBox = new ComboBox { Width = 64, Margin = new Thickness(0, 2, 12, 2) };
                    for (int lv = 1; lv <= 7; lv++) levelBox.Items.Add("Lv" + lv);
                    uint curLevel = edited("b" + (so + 4).ToString("x"), state.Player(slot, so + 4, 1));
                    // Level n sits at index n−1; a level byte outside 1..7 (such as the 255
                    // written for an empty skill) displays as Lv1.
                    levelBox.SelectedIndex = curLevel >= 1 && curLevel <= 7 ? (int)curLevel - 1 : 0;
                    typeBoxes[n, k] = typeBox;
                    levelBoxes[n, k] = levelBox;
                    skillRow.Children.Add(typeBox);
                    skillRow.Children.Add(levelBox);
                }
                panel.Children.Add(skillRow);
            }

            // Reloads the saved list rather than using the snapshot, removes every style field of
            // this player, then adds the full block again: the in-use byte plus 12 fields for each
            // of the 5 slots, 61 entries in all, all with the same lock flag.
            Action writeAll = () =>
            {
                var list = PlayerEdits.Load(Launcher);
                list.RemoveAll(x => x.Id == id && isStyleField(x.Field));
                bool lockOn = lockBox.IsChecked == true;
                Action<string, long> add = (f, v) =>
                    list.Add(new PlayerEdit { Id = id, Field = f, Value = v, Lock = lockOn });
                // The in-use box index is stored directly; index 0 is the first slot.
                add("b10a", inUse.SelectedIndex);
                for (int n = 0; n < 5; n++)
                {
                    int o = 0x10c + n * 48;
                    var item = styleBoxes[n].SelectedItem as ComboBoxItem;
                    add("w" + o.ToString("x"), item != null && item.Tag is int ? (int)item.Tag : 0);
                    add("w" + (o + 4).ToString("x"),
                        originalBoxes[n].SelectedIndex == 0 ? 0 : originalBoxes[n].SelectedIndex + 112);
                    for (int k = 0; k < 5; k++)
                    {
                        int so = o + 8 + k * 8;
                        int type = typeBoxes[n, k].SelectedIndex;
                        add("w" + so.ToString("x"), type);
                        // An empty skill type writes level 255 regardless of the level box;
                        // otherwise index 0..6 becomes level 1..7.
                        add("b" + (so + 4).ToString("x"), type == 0 ? 255 : levelBoxes[n, k].SelectedIndex + 1);
                    }
                }
                PlayerEdits.Save(Launcher, list);
                // The toast adds a note when the game is not running, since nothing is written to
                // the game until it starts.
                Window.Toast(GameText.Name(names, id) + ": 플레이스타일·스킬 적용" +
                    (lockOn ? " (고정)" : " (한 번)") + (Game.IsRunning ? "" : " · 게임을 켜면 적용"));
                // The caller's callback reloads the page's edit list and redraws the roster, so
                // the roster's edit count takes in the new entries.
                changed();
            };

            var btnApply = Ui.Button("스타일·스킬 적용", writeAll, margin: new Thickness(0, 10, 8, 0));
            // Removes the stored style edits only; the values already in the game are left as they
            // are, as the toast says.
            var btnUnlock = Ui.Button("스타일·스킬 수정 해제", () =>
            {
                var list = PlayerEdits.Load(Launcher);
                list.RemoveAll(x => x.Id == id && isStyleField(x.Field));
                PlayerEdits.Save(Launcher, list);
                Window.Toast(GameText.Name(names, id) + ": 플레이스타일·스킬 수정 해제 (지금 값은 그대로)");
                changed();
            }, margin: new Thickness(0, 10, 8, 0));
            panel.Children.Add(Ui.Row(btnApply, lockBox, btnUnlock));
            return Ui.Card("플레이스타일·스킬", panel,
                Ui.Text("칸마다 스타일, 오리지널 스킬, 스킬 5개(종류·레벨). 스킬 종류 0은 빈칸. 적용하면 이 선수의 다섯 칸과 '쓰는 칸'을 한꺼번에 씁니다.", "Caption"));
        }

        /// <summary>
        /// Loads the state once per build. With no state it returns only the picker and an
        /// explanation; otherwise it returns the roster and detail columns side by side.
        /// </summary>
        protected override FrameworkElement Build()
        {
            var state = GameSource.Load(Launcher);
            // The names are copied into a new dictionary, so replacing names below does not change
            // the table GameText returned.
            var names = new Dictionary<int, string>(GameText.Players(Launcher));
            if (state != null)
                foreach (uint id in new uint[] { 32767, 32763, 32764 })
                {
                    string edited = state.EditName(id);
                    if (edited.Length > 0) names[(int)id] = edited;
                }
            string[] abilities = GameText.Abilities(Launcher);
            var edits = PlayerEdits.Load(Launcher);

            // Without state there is no roster to draw, so the page offers only the save picker
            // and a note on where the data comes from.
            if (state == null)
                return Ui.Page("선수", Cheats.ProfileCaption(Launcher) +
                    "\n구단 선수를 한 명씩 고치고 고정합니다.",
                    GameSource.Picker(Window, Launcher),
                    Ui.Card("게임 데이터가 아직 없습니다", Ui.Text(
                        "위에서 세이브 파일을 고르거나, 게임을 실행해 세이브를 불러오세요 (포트가 2초마다 " +
                        "cheats\\live\\state.bin에 구단 선수 정보를 씁니다. 안전 설정으로 실행하면 치트가 꺼져 쓰지 않습니다).", "Caption")));

            var roster = new StackPanel();
            var detail = new StackPanel();
            // Both closures are declared as null first so that each can call the other and
            // drawRoster can call itself from the sort handlers.
            Action<int> show = null;
            Action drawRoster = null;
            drawRoster = () =>
            {
                roster.Children.Clear();
                // Counts the valid players in slots from..to−1. Position 0 is GK, 1–3 DF, 4–7 MF
                // and 8–10 FW, so position 5 (LSM) adds to MF. A player whose position is above 10
                // counts as a member but appears in no group.
                Action<int, int, string, int> section = (from, to, title, slots) =>
                {
                    int members = 0;
                    int[] byPosition = new int[4];
                    int[] each = new int[11];
                    for (int i = from; i < to; i++)
                    {
                        if (!LiveState.ValidPlayer(state.PlayerId(i))) continue;
                        members++;
                        uint pos = state.Player(i, 516, 4);
                        if (pos <= 10) { each[pos]++; byPosition[pos == 0 ? 0 : pos <= 3 ? 1 : pos <= 7 ? 2 : 3]++; }
                    }
                    var header = Ui.Text(title + " " + members + "명 (" + slots + "칸)  " +
                        "GK " + byPosition[0] + " · DF " + byPosition[1] + " · MF " + byPosition[2] + " · FW " + byPosition[3],
                        "H2");
                    // Only the first header, which starts at slot 0, has no top margin.
                    header.Margin = new Thickness(0, from == 0 ? 0 : 10, 0, 2);
                    roster.Children.Add(header);
                    // Lists only the positions that have at least one player, in the order of the
                    // Positions array.
                    string breakdown = string.Join(" · ", Enumerable.Range(0, 11).Where(q => each[q] > 0)
                        .Select(q => Positions[q] + " " + each[q]));
                    if (breakdown.Length > 0)
                    {
                        var t = Ui.Text(breakdown, "Caption");
                        t.Margin = new Thickness(0, 0, 0, 6);
                        roster.Children.Add(t);
                    }
                };
                var refresh = Ui.Button("목록 새로고침", () =>
                {
                    // 화면을 그대로 다시 그림 — 게임도 2초마다 목록을 보내므로 새로운 것이 보임
                    Window.Toast("선수 목록을 게임에서 다시 읽음");
                    Shown();
                }, margin: new Thickness(0, 0, 0, 8));
                refresh.HorizontalAlignment =HorizontalAlignment.Right;
                roster.Children.Add(refresh);

                var sortBox = new ComboBox { Width = 110 };
                foreach (var s in RosterSortNames) sortBox.Items.Add(s);
                sortBox.SelectedIndex = rosterSort;
                // A SelectedIndex of −1 is clamped to 0. The roster is then redrawn on its own,
                // leaving the detail column as it is.
                sortBox.SelectionChanged += (sender, args) => { rosterSort = Math.Max(0, sortBox.SelectedIndex); drawRoster(); };
                var reverseBox = new CheckBox
                {
                    Content = "역순", IsChecked = rosterReverse,
                    Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                reverseBox.Click += (sender, args) => { rosterReverse = reverseBox.IsChecked == true; drawRoster(); };
                var sortRow = Ui.Row(Ui.Text("정렬  ", "Caption"), sortBox, reverseBox);
                sortRow.Margin = new Thickness(0, 0, 0, 8);
                roster.Children.Add(sortRow);

                var nationOf = GameData.PlayerNations(Launcher);
                var gradeOf = GameData.Grades(Launcher, "euro");
                var nations = GameText.Nations(Launcher);
                // Players missing from a map get −1, so in the ascending nation sort they come
                // before every known nation.
                Func<Dictionary<int, int>, uint, int> valueOf = (map, pid) => map.TryGetValue((int)pid, out int v) ? v : -1;
                // Cuts the name at the index TagPos returns, so the name sort ignores whatever
                // follows; a negative index keeps the whole name.
                Func<int, string> bareName = slot =>
                {
                    string n = GameText.Name(names, state.PlayerId(slot));
                    int tag = GameText.TagPos(n);
                    return tag < 0 ? n : n.Substring(0, tag);
                };
                // Valid players always sort before empty slots, and that early return is not
                // reversed. Grade and age compare b against a, so they run highest first. Ties,
                // and every pair of empty slots, fall back to slot order, and the reverse flag
                // flips the key and the tie-break together.
                Comparison<int> cmp = (a, b) =>
                {
                    bool av = LiveState.ValidPlayer(state.PlayerId(a)), bv = LiveState.ValidPlayer(state.PlayerId(b));
                    if (av != bv) return av ? -1 : 1;
                    int c = 0;
                    if (av && rosterSort == 1) c = string.CompareOrdinal(bareName(a), bareName(b));
                    else if (av && rosterSort == 2) c = valueOf(nationOf, state.PlayerId(a)).CompareTo(valueOf(nationOf, state.PlayerId(b)));
                    else if (av && rosterSort == 3) c = valueOf(gradeOf, state.PlayerId(b)).CompareTo(valueOf(gradeOf, state.PlayerId(a)));
                    else if (av && rosterSort == 4) c = state.Player(b, 5, 1).CompareTo(state.Player(a, 5, 1));
                    if (c == 0) c = a.CompareTo(b);
                    return rosterReverse ? -c : c;
                };
                var order = new List<int>();
                // 구단 23칸 · 유스 15칸
                for (int start = 0; start < 38; start += 23)
                {
                    var part = Enumerable.Range(start, Math.Min(23, 38 - start)).ToList();
                    // 기본(번호 순·정방향)은 게임이 둔 순서 그대로
                    if (rosterSort != 0 || rosterReverse) part.Sort(cmp);
                    order.AddRange(part);
                }
                // Each part is sorted within itself, so the first 23 entries of order are always
                // the club slots and position 23 is where the youth header goes.
                section(0, 23, "구단", 23);
                for (int k = 0; k < order.Count; k++)
                {
                    int slot = order[k];
                    if (k == 23) section(23, 38, "유스", 15);
                    uint id = state.PlayerId(slot);
                    if (!LiveState.ValidPlayer(id))
                    {
                        // Empty club slots are listed with their number; empty youth slots are
                        // left out.
                        if (slot < 23) roster.Children.Add(Ui.Text((slot + 1).ToString("00") + "  (빈 칸)", "Caption"));
                        continue;
                    }
                    // The roster line counts the plain field edits, and shows multiplier edits
                    // separately with their values, such as "x5".
                    int fix = edits.Count(e => e.Id == id && !PlayerEdits.IsMultiplier(e.Field));
                    string mults = string.Join("",
                        edits.Where(e => e.Id == id && PlayerEdits.IsMultiplier(e.Field))
                             .Select(e => " " + PlayerEdits.MultiplierShort(e.Field) + "x" + e.Value));
                    // Youth slots are numbered from 1, so slot 23 shows as "유스 01".
                    string num = slot >= 23 ? "유스 " + (slot - 22).ToString("00") : (slot + 1).ToString("00");
                    // This is the same position word as in the section counts.
                    uint pos = state.Player(slot, 516, 4);
                    string posName = pos <= 10 ? Positions[pos] : "?";
                    int nat = valueOf(nationOf, id), grade = valueOf(gradeOf, id);
                    var btn = Ui.Button(num + "  " + posName.PadRight(3) + "  " +
                        GameText.Name(names, id) + "  ·  " + Age(state, slot) +
                        (nat >= 0 ? "  ·  " + GameText.Name(nations, nat) : "") +
                        (grade >= 0 ? "  ·  등급 " + grade : "") +
                        (fix > 0 ? "  ·  수정 " + fix : "") +
                        (mults.Length > 0 ? "  ·  배수" + mults : ""),
                        () => show(slot), slot == selected ? "AccentButton" : null);
                    btn.HorizontalContentAlignment = HorizontalAlignment.Left;
                    btn.Margin = new Thickness(0, 0, 0, 4);
                    roster.Children.Add(btn);
                }
                if (roster.Children.Count == 0)
                    roster.Children.Add(Ui.Text("구단 선수 목록이 비어 있습니다 (세이브를 불러온 뒤 2초쯤 지나 다시 여세요).", "Caption"));
            };

            // Stores the choice and redraws the roster so the highlight moves, then rebuilds the
            // detail column from scratch. An empty slot leaves the detail column blank.
            show = slot =>
            {
                selected = slot;
                drawRoster();
                detail.Children.Clear();
                uint id = state.PlayerId(slot);
                if (!LiveState.ValidPlayer(id))
                    return;
                // Snapshot of this player's edits used to prefill the rows; it is taken again on
                // each show.
                var mine = PlayerEdits.Load(Launcher).Where(e => e.Id == id).ToList();
                detail.Children.Add(Ui.Text(GameText.Name(names, id) + "  (선수 ID " + id +
                    ", " + (slot < 23 ? (slot + 1) + "번 칸" : "유스 " + (slot - 22) + "번 칸") + ")", "H2"));
                detail.Children.Add(Ui.Text(
                    "값을 넣고 '적용'을 누르면 씁니다. '고정'이 켜져 있으면 1초에 10번 다시 써서 " +
                    "게임이 바꿔도 돌아오고, 꺼져 있으면 한 번만 씁니다. 이 선수가 지금 구단에 있을 때만 씁니다.", "Caption"));

                // 수정 한 줄: [이름] [지금 값] [값 상자] [고정 선택] [적용] [해제]
                Func<string, string, string, long, long, FrameworkElement> fieldRow = (field, label, current, min, max) =>
                {
                    // An existing edit for the field prefills the text box and the lock switch and
                    // enables the release button.
                    var ed = mine.FirstOrDefault(e => e.Field == field);
                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    foreach (double w in new[] { 130.0, 110, 64, 84, 58, 58 })
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
                    var nameText = Ui.Text(label, "Body");
                    var currentText = Ui.Text(current, "Caption");
                    var box = new TextBox { Text = ed == null ? "" : ed.Value.ToString(), Width = 58, Margin = new Thickness(0, 0, 6, 0) };
                    var lockBox = Ui.Switch(ed != null && ed.Lock, _ => { }, "고정");
                    var apply = Ui.Button("적용", () =>
                    {
                        // Thousands commas and spaces are removed before parsing, so "1,000" reads
                        // as 1000; both bounds are inclusive.
                        if (!long.TryParse(box.Text.Replace(",", "").Trim(), out long v) || v < min || v > max)
                        {
                            Window.Toast(label + ": " + min + "~" + max + " 사이의 숫자를 넣으세요");
                            return;
                        }
                        // The lock flag is read from this row's switch at the moment the button is
                        // pressed.
                        PlayerEdits.Set(Launcher, id, field, v, lockBox.IsChecked == true);
                        Window.Toast(GameText.Name(names, id) + " · " + label + " = " + v +
                            (lockBox.IsChecked == true ? " (고정)" : " (한 번)"));
                        // The list is reloaded so the roster's edit count shows the change, and the
                        // detail view is rebuilt so this row's unlock button follows the new edit.
                        edits = PlayerEdits.Load(Launcher);
                        show(slot);
                    });
                    apply.Padding = new Thickness(8, 1, 8, 1);
                    var off = Ui.Button("해제", () =>
                    {
                        // Passing null as the value is the release path that every 해제 button in
                        // this file uses.
                        PlayerEdits.Set(Launcher, id, field, null);
                        box.Text = "";
                        Window.Toast(GameText.Name(names, id) + " · " + label + ": 수정 해제 (지금 값은 그대로)");
                        edits = PlayerEdits.Load(Launcher);
                        // Only the roster is redrawn; the detail view stays, with this row's box
                        // cleared by hand.
                        drawRoster();
                    });
                    off.Padding = new Thickness(8, 1, 8, 1);
                    // Reflects the edit as it stood when the row was built.
                    off.IsEnabled = ed != null;
                    var items = new UIElement[] { nameText, currentText, box, lockBox, apply, off };
                    // Element i goes into column i, matching the six widths defined above.
                    for (int i = 0; i < items.Length; i++)
                    {
                        Grid.SetColumn(items[i], i);
                        if (items[i] is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
                        row.Children.Add(items[i]);
                    }
                    return row;
                };

                var basics = new StackPanel();
                // Each Basic entry gives the field key, the label, the offset and size of the
                // current value, and the allowed range.
                foreach (var f in PlayerEdits.Basic)
                    basics.Children.Add(fieldRow(f.Key, f.Label, "지금 " + state.Player(slot, f.Offset, f.Size), f.Min, f.Max));
                detail.Children.Add(Ui.Card("기본", basics));

                // ── 이 선수만의 훈련 배수 ──
                // "전부" 칸에 1~100 입력 후 전부 적용 버튼: 모든 배수를 한 번에 같은 값으로 설정
                var mults = new StackPanel();
                mults.Children.Add(Ui.Text(
                    "이 선수만의 훈련 배수입니다. 치트의 '육성·연습' 배수 치트와 상관없이 (꺼져 있어도) 이 선수에게는 이 값을 씁니다 (둘을 곱하지 않음), 1~100. 해제하면 전체 설정을 따릅니다. " +
                    "구단·유스를 떠난 선수에게는 쓰이지 않습니다.", "Caption"));
                // Each multiplier entry is a pair of strings: f[0] is the field key and f[1] is
                // the label.
                foreach (var f in PlayerEdits.Multipliers)
                {
                    var ed = mine.FirstOrDefault(e => e.Field == f[0]);
                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    foreach (double w in new[] { 190.0, 110, 64, 58, 58 })
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
                    var box = new TextBox { Text = ed != null ? ed.Value.ToString() : "", Width = 58, Margin = new Thickness(0, 0, 6, 0) };
                    var apply = Ui.Button("적용", () =>
                    {
                        // Unlike the basic rows, commas are not removed here, and the range is
                        // fixed at 1 to 100.
                        if (!long.TryParse(box.Text.Trim(), out long v) || v < 1 || v > 100)
                        {
                            Window.Toast(f[1] + ": 1~100 사이의 숫자를 넣으세요");
                            return;
                        }
                        // Multiplier edits are always stored locked, since there is no switch on
                        // these rows.
                        PlayerEdits.Set(Launcher, id, f[0], v, true);
                        Window.Toast(GameText.Name(names, id) + " · " + f[1] + " x" + v);
                        edits = PlayerEdits.Load(Launcher);
                        show(slot);
                    });
                    apply.Padding = new Thickness(8, 1, 8, 1);
                    var off = Ui.Button("해제", () =>
                    {
                        PlayerEdits.Set(Launcher, id, f[0], null);
                        Window.Toast(GameText.Name(names, id) + " · " + f[1] + ": 해제 (전체 설정 따름)");
                        edits = PlayerEdits.Load(Launcher);
                        show(slot);
                    });
                    off.Padding = new Thickness(8, 1, 8, 1);
                    off.IsEnabled = ed != null;
                    var rowItems = new UIElement[]
                    {
                        Ui.Text(f[1], "Body"),
                        Ui.Text(ed != null ? "지금 x" + ed.Value : "전체 설정 따름", "Caption"),
                        box, apply, off
                    };
                    for (int i = 0; i < rowItems.Length; i++)
                    {
                        Grid.SetColumn(rowItems[i], i);
                        if (rowItems[i] is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
                        row.Children.Add(rowItems[i]);
                    }
                    mults.Children.Add(row);
                }
                {
                    // Row that sets or releases every multiplier at once; its box starts empty
                    // because the multipliers may differ from one another.
                    var row = new Grid { Margin = new Thickness(0, 6, 0, 2) };
                    foreach (double w in new[] { 190.0, 110, 64, 86, 86 })
                        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
                    var box = new TextBox { Text = "", Width = 58, Margin = new Thickness(0, 0, 6, 0) };
                    var applyAll = Ui.Button("전부 적용", () =>
                    {
                        if (!long.TryParse(box.Text.Trim(), out long v) || v < 1 || v > 100)
                        {
                            Window.Toast("전부: 1~100 사이의 숫자를 넣으세요");
                            return;
                        }
                        // Each multiplier is set on its own, which gives one save per entry.
                        foreach (var f in PlayerEdits.Multipliers)
                            PlayerEdits.Set(Launcher, id, f[0], v, true);
                        Window.Toast(GameText.Name(names, id) + " · 훈련 배수 4가지 모두 x" + v);
                        edits = PlayerEdits.Load(Launcher);
                        show(slot);
                    });
                    applyAll.Padding = new Thickness(8, 1, 8, 1);
                    var offAll = Ui.Button("전부 해제", () =>
                    {
                        foreach (var f in PlayerEdits.Multipliers)
                            PlayerEdits.Set(Launcher, id, f[0], null);
                        Window.Toast(GameText.Name(names, id) + " · 훈련 배수 4가지 해제 (전체 설정 따름)");
                        edits = PlayerEdits.Load(Launcher);
                        show(slot);
                    });
                    offAll.Padding = new Thickness(8, 1, 8, 1);
                    // Enabled when this player had any multiplier edit at the moment show built
                    // the view.
                    offAll.IsEnabled = mine.Any(e => PlayerEdits.IsMultiplier(e.Field));
                    var items = new UIElement[]
                    {
                        Ui.Text("전부 (위 4가지 한 번에)", "Body"),
                        Ui.Text("", "Caption"), box, applyAll, offAll
                    };
                    for (int i = 0; i < items.Length; i++)
                    {
                        Grid.SetColumn(items[i], i);
                        if (items[i] is FrameworkElement f) f.VerticalAlignment = VerticalAlignment.Center;
                        row.Children.Add(items[i]);
                    }
                    mults.Children.Add(row);
                }
                detail.Children.Add(Ui.Card("선수별 배수 (이 선수만)", mults));

                // After a style write only the roster is redrawn; the card keeps its own boxes as
                // they were.
                detail.Children.Add(StyleCard(slot, id, state, mine, names, () =>
                {
                    edits = PlayerEdits.Load(Launcher);
                    drawRoster();
                }));

                // 능력·포지션 적성·전술·포메이션 이해 (0~100)
                var abGroups = new[] { "능력", "포지션 적성", "전술 이해", "포메이션 이해" };
                // These are the group boundaries: group g covers abilities groupStarts[g] up to but
                // not including groupStarts[g+1]. That gives 0–18, 19–29 (11, one per position),
                // 30–37 and 38–45, for 46 in total. This matches the 46 in the bulk set below.
                var groupStarts = new[] { 0, 19, 30, 38, 46 };
                for (int g = 0; g < abGroups.Length; g++)
                {
                    var group = new StackPanel();
                    for (int a = groupStarts[g]; a < groupStarts[g + 1]; a++)
                    {
                        // The current ability is at byte 12+a and its limit at 59+a, so a=0 reads
                        // bytes 12 and 59 and a=45 reads bytes 57 and 104.
                        uint cur = state.Player(slot, 12 + a, 1), lim = state.Player(slot, 59 + a, 1);
                        group.Children.Add(fieldRow("a" + a, abilities[a], "지금 " + cur + " / 한계 " + lim, 0, 100));
                        // Each ability gets a second row keyed "l" + index for its limit, shown
                        // without a current value.
                        group.Children.Add(fieldRow("l" + a, "  └ 한계", "", 0, 100));
                    }
                    detail.Children.Add(Ui.Card(abGroups[g], group));
                }

                // Works on the loaded list directly and saves once. For each of the 46 indices it
                // replaces any existing "a" or "l" edit with 100, locked.
                Action<bool, string> all = (limits, what) =>
                {
                    var list = PlayerEdits.Load(Launcher);
                    for (int a = 0; a < 46; a++)
                    {
                        string key = (limits ? "l" : "a") + a;
                        list.RemoveAll(e => e.Id == id && e.Field == key);
                        list.Add(new PlayerEdit { Id = id, Field = key, Value = 100, Lock = true });
                    }
                    PlayerEdits.Save(Launcher, list);
                    Window.Toast(GameText.Name(names, id) + ": " + what + " 100 (고정)");
                    edits = PlayerEdits.Load(Launcher);
                    show(slot);
                };
                // Sets the lock flag on every stored edit of this player, including multipliers
                // and style fields, without changing any value.
                Action<bool> lockAllEdits = locked =>
                {
                    var list = PlayerEdits.Load(Launcher);
                    foreach (var e in list.Where(e => e.Id == id)) e.Lock = locked;
                    PlayerEdits.Save(Launcher, list);
                    Window.Toast(GameText.Name(names, id) + (locked ?
                        ": 수정 전부 고정" : ": 수정 전부 한 번만"));
                    edits = PlayerEdits.Load(Launcher);
                    show(slot);
                };
                var allRow = Ui.Row(
                    Ui.Button("능력 전부 100 고정", () => all(false, "능력 전부"), margin: new Thickness(0, 0, 8, 0)),
                    Ui.Button("한계 전부 100 고정", () => all(true, "한계 전부"), margin: new Thickness(0, 0, 8, 0)),
                    Ui.Button("이 선수 수정 전부 해제", () =>
                    {
                        // Clears this player's stored edits; the game keeps the values it already
                        // has.
                        PlayerEdits.Clear(Launcher, id);
                        Window.Toast(GameText.Name(names, id) + ": 수정 전부 해제 (지금 값은 그대로)");
                        edits = PlayerEdits.Load(Launcher);
                        show(slot);
                    }));
                var bulkRow = Ui.Row(
                    Ui.Button("새로고침", () =>
                    {
                        // The list is saved back exactly as it was loaded, with no changes, before
                        // the page is rebuilt through Shown.
                        PlayerEdits.Save(Launcher, PlayerEdits.Load(Launcher));
                        Window.Toast("새로고침: 지금 게임 값을 다시 읽고, 한 번만 쓰는 수정을 게임에 다시 씀" +
                            (Game.IsRunning ? "" : " (게임을 켜면 적용)"));
                        Shown();
                    }, margin: new Thickness(0, 8, 8, 0)),
                    Ui.Button("이 선수 수정 전부 고정", () => lockAllEdits(true), margin: new Thickness(0, 8, 8, 0)),
                    Ui.Button("전부 한 번만", () => lockAllEdits(false), margin: new Thickness(0, 8, 8, 0)),
                    Ui.Button("전체 선수에 적용", () =>
                    {
                        // Copies this player's edits to each other valid player in club slots
                        // 0–22; youth slots are not included.
                        var list = PlayerEdits.Load(Launcher);
                        var own = list.Where(e => e.Id == id).ToList();
                        int copied = 0;
                        for (int d = 0; d < 23; d++)
                        {
                            uint other = state.PlayerId(d);
                            if (!LiveState.ValidPlayer(other) || other == id) continue;
                            copied++;
                            foreach (var e in own)
                            {
                                // Only edits with the same field key are replaced on the target,
                                // so that player's other edits stay.
                                list.RemoveAll(x => x.Id == other && x.Field == e.Field);
                                list.Add(new PlayerEdit { Id = other, Field = e.Field, Value = e.Value, Lock = e.Lock });
                            }
                        }
                        PlayerEdits.Save(Launcher, list);
                        // The count is of players that received the edits, not of entries written.
                        Window.Toast("이 선수의 수정 " + own.Count + "개를 선수 " + copied + "명에게 적용");
                        edits = PlayerEdits.Load(Launcher);
                        drawRoster();
                    }, margin: new Thickness(0, 8, 0, 0)));
                detail.Children.Add(Ui.Card("한 번에", new UIElement[] { allRow, bulkRow,
                    Ui.Text("능력을 바꾸면 그 능력의 경험치도 게임 표의 값으로 맞춥니다 (게임의 능력 설정 함수와 같은 방식). 게임 최대는 능력·한계 100.", "Caption") }));
            };

            // On the first build this picks the first valid club slot; later builds keep the
            // earlier choice.
            if (selected < 0)
                for (int i = 0; i < 23 && selected < 0; i++)
                    if (LiveState.ValidPlayer(state.PlayerId(i))) selected = i;
            drawRoster();
            // The saved slot is checked again because the state may have changed since the last
            // build.
            if (selected >= 0 && selected < 38 && LiveState.ValidPlayer(state.PlayerId(selected)))
                show(selected);
            else
                detail.Children.Add(Ui.Text("왼쪽에서 선수를 고르세요.", "Caption"));

            // 구단 선수 목록 23칸 + 유스 15칸, 고르면 선수 하나를 고치는 화면
            var split = new Grid();
            // Fixed width for the roster; the detail column takes the rest.
            split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            split.ColumnDefinitions.Add(new ColumnDefinition());
            // The card title comes from GameSource.Describe for the loaded state, and 새로 읽기
            // rebuilds the whole page.
            var left = Ui.Card(GameSource.Describe(state), roster, Ui.Button("새로 읽기", () => Shown(), margin: new Thickness(0, 8, 0, 0)));
            left.Margin = new Thickness(0, 0, 12, 0);
            split.Children.Add(left);
            Grid.SetColumn(detail, 1);
            split.Children.Add(detail);
            return Ui.Page("선수", Cheats.ProfileCaption(Launcher) +
                "\n'선수 전원' 치트를 선수 한 명씩: 값 적용과 고정. " +
                "선수 ID로 기억하므로 선수가 구단을 떠나면 쓰지 않고, " +
                "GM이 구단을 옮기면 옮긴 구단 선수만 보입니다.",
                GameSource.Picker(Window, Launcher), split);
        }
    }
}
