/*
 * Tests two files. One is the cheat catalog, read from cheats\cheats.json. The other is the
 * per-profile cheats.txt, which stores, for each enabled cheat, its lock flag and its edited
 * values by index. CheatEdits.Set rewrites cheats.txt, keeping the order of the Set calls, and
 * CheatEdits.Load reads it back and skips lines it cannot parse.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace SakatsukuLauncher.Tests
{
    public class CheatsTests
    {
        [Fact]
        public void CatalogReadsEveryFieldFromCheatsJson()
        {
            using (var port = new Port())
            {
                // The first entry sets every field; the second sets only name and switch, so its
                // other fields fall back to their defaults.
                port.Write(@"cheats\cheats.json", Encoding.UTF8.GetBytes(@"[
                  { ""name"": ""money"", ""title"": ""돈"", ""origin"": ""Vita"", ""category"": ""구단"", ""codes"": 3,
                    ""once_default"": true, ""switch"": false, ""lockable"": true, ""note"": ""자금"",
                    ""values"": [ { ""index"": 2, ""label"": ""금액"", ""kind"": ""억"", ""min"": 1, ""max"": 99, ""default"": 10 } ] },
                  { ""name"": ""mode"", ""switch"": true }
                ]"));
                var catalog = Cheats.Catalog(port.Launcher);
                Assert.Equal(2, catalog.Count);
                var money = catalog[0];
                Assert.Equal(new object[] { "money", "돈", "Vita", "구단", 3, true, false, true, "자금" },
                    new object[] { money.Name, money.Title, money.Origin, money.Category, money.Codes, money.OnceDefault, money.Switch, money.Lockable, money.Note });
                var value = Assert.Single(money.Values);
                // Min, Max and Default are longs, so the expected values carry L. A boxed int 1
                // does not Equal a boxed long 1.
                Assert.Equal(new object[] { 2, "금액", "억", 1L, 99L, 10L },
                    new object[] { value.Index, value.Label, value.Kind, value.Min, value.Max, value.Default });
                // 없는 키는 기본값 그대로
                Assert.True(catalog[1].Switch);
                // A missing title stays null, while a missing note becomes "" and missing values
                // become an empty list.
                Assert.Null(catalog[1].Title);
                Assert.Equal("", catalog[1].Note);
                Assert.Empty(catalog[1].Values);
            }
        }

        [Fact]
        public void MissingOrBrokenCatalogGivesNone()
        {
            using (var port = new Port())
            {
                // With no cheats.json at all, and with unparsable JSON, Catalog returns an empty
                // list instead of throwing.
                Assert.Empty(Cheats.Catalog(port.Launcher));
                port.Write(@"cheats\cheats.json", Encoding.UTF8.GetBytes("{ not json"));
                Assert.Empty(Cheats.Catalog(port.Launcher));
            }
        }

        [Fact]
        public void CheatsTxtKeepsValuesAndLockAndRemovesOnlyTheCheatTurnedOff()
        {
            using (var port = new Port())
            {
                CheatEdits.Set(port.Launcher, "money", new Dictionary<int, long> { { 0, 5 }, { 2, -7 } }, true);
                CheatEdits.Set(port.Launcher, "speed", new Dictionary<int, long>(), false);
                var edits = CheatEdits.Load(port.Launcher);
                Assert.Equal(2, edits.Count);
                Assert.Equal("money", edits[0].Name);
                Assert.True(edits[0].Lock);
                Assert.Equal(new Dictionary<int, long> { { 0, 5 }, { 2, -7 } }, edits[0].Values);
                Assert.False(edits[1].Lock);
                // Each line holds the name, then 1 or 0 for lock, then tab-separated index=value
                // pairs, ended by CRLF. A cheat with no edited values ends right after the lock
                // flag.
                Assert.Equal("money\t1\t0=5\t2=-7\r\nspeed\t0\r\n",
                    File.ReadAllText(Path.Combine(Cheats.ProfileDir(port.Launcher), "cheats.txt")));

                // Null values remove the named cheat's line whatever the lock argument is, and the
                // line for "speed" survives.
                CheatEdits.Set(port.Launcher, "money", null, true);
                Assert.Equal("speed", Assert.Single(CheatEdits.Load(port.Launcher)).Name);
            }
        }

        [Fact]
        public void LoadDropsMalformedLinesAndTheBom()
        {
            using (var port = new Port())
            {
                // The file starts with a BOM. "bad\t2" has a lock field other than 0 or 1, "odd"
                // has a pair without '=', and "\t1" has an empty name, so all three lines are
                // dropped.
                port.Write(@"cheats\profile\cheats.txt", Encoding.UTF8.GetBytes("\uFEFFmoney\t1\t0=5\r\nbad\t2\r\nodd\t0\t1:3\r\n\t1\r\nspeed\t0\t1=2\r\n"));
                var edits = CheatEdits.Load(port.Launcher);
                Assert.Equal(new[] { "money", "speed" }, edits.ConvertAll(e => e.Name));
                // Values is keyed by the index written before '=', so "1=2" gives Values[1] == 2.
                Assert.Equal(2, edits[1].Values[1]);
            }
        }
    }
}
