/*
 * Shows the catalog as one card per category, with a toggle row for each cheat holding sliders for
 * its values and, when lockable, a lock switch. Every change goes straight through CheatEdits.Set,
 * so there is no separate save step and cheats.txt is rewritten on each move. Each row keeps its
 * own on flag, value dictionary and lock choice inside its closures, starting from the saved edit
 * when there is one and otherwise from the catalog defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SakatsukuLauncher
{
    // 치트: 포트가 주는 치트 목록(cheats.json)을 켜고 끄고, 값과 고정을 정한다.
    // 고른 것은 cheats\profile\cheats.txt에 쓰고, 게임이 실행 중에 읽는다.
    public class CheatsPage : PageBase
    {
        public CheatsPage(MainWindow window) : base(window) { }

        FrameworkElement CheatRow(CheatInfo cheat, CheatEdit edit)
        {
            // Captured by both the toggle and the value handlers; the toggle updates it so later
            // slider moves know whether to write.
            bool on = edit != null;
            // 저장된 값, 없으면 기본값에서 시작한다. 꺼져 있을 때 바꾼 값은 켤 때 쓴다.
            var values = cheat.Values.ToDictionary(v => v.Index, v => edit != null && edit.Values.ContainsKey(v.Index) ? edit.Values[v.Index] : v.Default);
            // 스위치 치트는 늘 고정, 고정할 수 있는 치트는 고른 대로(처음엔 OnceDefault면 꺼짐), 나머지는 한 번만.
            bool chosen = edit != null ? edit.Lock : !cheat.OnceDefault;
            // Switch cheats are always locked, lockable ones follow the lock switch, and all
            // others are never locked.
            Func<bool> locked = () => cheat.Switch || (cheat.Lockable && chosen);
            Action changed = () =>
            {
                // While the cheat is off, slider moves only update values; they are written once
                // the toggle is turned on.
                if (!on) return;
                CheatEdits.Set(Launcher, cheat.Name, values, locked());
                Window.Toast(cheat.Title + ": 저장했습니다");
            };

            var extra = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (CheatValue value in cheat.Values)
            {
                CheatValue v = value;
                extra.Children.Add(Ui.Row(Ui.Text(v.Label + "  ", "Caption"),
                    Ui.Slider(v.Min, v.Max, values[v.Index], 1, x => x + v.Kind, x => { values[v.Index] = (long)x; changed(); })));
            }
            if (cheat.Lockable) extra.Children.Add(Ui.Switch(chosen, l => { chosen = l; changed(); }, "고정"));

            // Empty parts are dropped; for example no note, an origin and three codes gives the
            // origin, then "·", then "코드 3개".
            string hint = string.Join(" · ", new[] { cheat.Note, cheat.Origin, cheat.Codes > 0 ? "코드 " + cheat.Codes + "개" : "" }
                .Where(part => !string.IsNullOrEmpty(part)));
            return Ui.ToggleRow(cheat.Title, hint.Length > 0 ? hint : null, on, isOn =>
            {
                on = isOn;
                // Passing null when turning off removes the cheat's line while keeping the
                // in-memory values for the next time it is turned on.
                CheatEdits.Set(Launcher, cheat.Name, isOn ? values : null, locked());
                Window.Toast(cheat.Title + (isOn ? " 켬" : " 끔"));
            }, extra.Children.Count > 0 ? extra : null);
        }

        protected override FrameworkElement Build()
        {
            List<CheatInfo> catalog = Cheats.Catalog(Launcher);
            List<CheatEdit> edits = CheatEdits.Load(Launcher);
            var cards = new List<UIElement>();
            // 카테고리마다 카드 하나, 목록에 나온 차례대로
            foreach (var category in catalog.GroupBy(c => c.Category))
                cards.Add(Ui.Card(category.Key, category.Select(c => CheatRow(c, edits.FirstOrDefault(e => e.Name == c.Name))).ToArray()));
            // No cards means the catalog came back empty: the file is missing or unreadable, or it
            // holds an empty array.
            if (cards.Count == 0)
                cards.Add(Ui.Card("치트 목록이 없습니다", Ui.Text("포트의 cheats\\cheats.json을 찾지 못했습니다: " + Cheats.CatalogPath(Launcher), "Caption")));
            return Ui.Page("치트", Cheats.ProfileCaption(Launcher) + "\n안전 설정으로 실행하면 치트가 모두 꺼집니다.", cards.ToArray());
        }
    }
}
