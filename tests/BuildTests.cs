/*
 * Unit tests for three areas, checked against the built assembly and fresh temp folders. The
 * embedded theme must define every resource key the UI looks up. Katakana names are turned to
 * romaji and scored against a typed query. Launcher.ini settings are saved and then passed into
 * the game's environment variables. Each settings test runs in its own Port folder, which is
 * deleted when the test ends.
 */
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SakatsukuLauncher.Tests
{
    public class ThemeTests
    {
        [Fact]
        public void ExeCarriesThemeWithEveryKeyTheCodeLooksUp()
        {
            // XAML's x namespace, needed to read the x:Key attribute of each resource.
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // The resource must be embedded under exactly this name; otherwise the stream is null
            // and the NotNull check fails before XDocument.Load runs.
            using (var stream = typeof(Launcher).Assembly.GetManifestResourceStream("Theme.xaml"))
            {
                Assert.NotNull(stream);
                // Elements without x:Key cast to null, so they can never satisfy a Contains check
                // below.
                var keys = XDocument.Load(stream).Root.Elements().Select(e => (string)e.Attribute(x + "Key")).ToList();
                // This list has to be extended whenever code starts looking up a new theme key, or
                // a missing key slips through.
                foreach (var key in new[] { "Accent", "AccentSoft", "Line", "Muted", "Text", "SubText", "Good", "Bad", "WindowBackground",
                                            "Body", "Caption", "H1", "H2", "Icon", "Card", "Chip", "Switch", "AccentButton", "MonoFont" })
                    Assert.Contains(key, keys);
            }
        }
    }

    public class NameSearchTests
    {
        /// <summary>
        /// The cases show the rules. Small ャ/ュ/ョ and small vowels merge with the kana before them
        /// (ジャ → ja, ティ → ti, ヴァ → va). ッ doubles the next consonant (ッチ → tchi, ッシ → sshi). ー is
        /// dropped (ルーニー → runi). ・ and spaces become a single space, and hiragana is handled too.
        /// A name with any kanji or Latin letter yields an empty string, not a partial one.
        /// </summary>
        [Theory]
        [InlineData("キャプテン", "kyaputen")]
        [InlineData("シャビ", "shabi")]
        [InlineData("ジャン", "jan")]
        [InlineData("ファン", "fan")]
        [InlineData("ティエリ", "tieri")]
        [InlineData("ヴァン", "van")]
        [InlineData("マッチ", "matchi")]
        [InlineData("ロッシ", "rosshi")]
        [InlineData("ルーニー", "runi")]
        [InlineData("ロナウド・ナザーリオ", "ronaudo nazario")]
        [InlineData("ぴょん きち", "pyon kichi")]
        [InlineData("三浦カズ", "")]
        [InlineData("Zico", "")]
        public void Romaji(string name, string romaji)
        {
            Assert.Equal(romaji, NameSearch.Romaji(name));
        }

        [Fact]
        public void IsEnglishNeedsAnAsciiLetterAndNothingElse()
        {
            // A single ASCII letter is enough, even alongside a digit and a space as in "R 9".
            // Digits alone fail, and any kana fails even next to a letter.
            Assert.True(NameSearch.IsEnglish("kazu"));
            Assert.True(NameSearch.IsEnglish("R 9"));
            Assert.False(NameSearch.IsEnglish("1234"));
            Assert.False(NameSearch.IsEnglish("カズ"));
            Assert.False(NameSearch.IsEnglish("kカズ"));
        }

        [Fact]
        public void ScoreRanksStartThenWordThenInside()
        {
            // Scores are 0 for a match at the start of the romaji, 1 at the start of a later word,
            // 2 inside a word, and -1 for no match.
            Assert.Equal(0, NameSearch.Score("ロナウド・ナザーリオ", "rona"));
            Assert.Equal(0, NameSearch.Score("ロナウド・ナザーリオ", "LONA"));      // l = r, 대소문자 무시
            Assert.Equal(1, NameSearch.Score("ロナウド・ナザーリオ", "naza"));
            Assert.Equal(2, NameSearch.Score("ロナウド・ナザーリオ", "udo"));
            Assert.Equal(-1, NameSearch.Score("ロナウド・ナザーリオ", "pele"));
            // 꼬리(실존 이름)는 통째 이름으로 찾는다
            Assert.Equal(1, NameSearch.Score("ジーコ (실존: Arthur Zico)", "zico"));
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SettingsGoThroughLauncherIni()
        {
            using (var port = new Port())
            {
                var launcher = port.Launcher;
                // Without an ini file the defaults apply: a 1024 MB vertex cache and Fps60 turned
                // on.
                Assert.Equal("1024", launcher.Setting("VertexCacheMB"));
                Assert.True(launcher.On("Fps60"));
                launcher.SetSetting("Fps60", "0");
                launcher.SetSetting("VertexCacheMB", "512");
                // A fresh Launcher over the same folder sees the change, so SetSetting writes the
                // file at once instead of holding the value in memory.
                Assert.False(new Launcher(port.Dir).On("Fps60"));
                Assert.Equal("512", new Launcher(port.Dir).Setting("VertexCacheMB"));
                Assert.Contains("[Settings]", System.IO.File.ReadAllText(launcher.StatePath));
            }
        }

        [Fact]
        public void EnvironmentFollowsSettingsUnlessSafe()
        {
            using (var port = new Port())
            {
                var launcher = port.Launcher;
                launcher.SetSetting("VertexCacheMB", "512");
                // In normal mode SAKA_LOGIC60 follows Fps60, LD_VTX_CACHE stays unset, the cache
                // size is passed through, and SAKA_CHEATS is unset. Unset keys read as null
                // through the indexer.
                var env = Settings.Environment(launcher, false);
                Assert.Equal("1", env["SAKA_LOGIC60"]);
                Assert.Null(env["LD_VTX_CACHE"]);
                Assert.Equal("512", env["LD_VTX_CACHE_MB"]);
                Assert.Null(env["SAKA_CHEATS"]);

                // Safe mode ignores the saved settings. It clears SAKA_LOGIC60 and the cache size,
                // and it forces both the vertex cache and cheats off with "0".
                var safe = Settings.Environment(launcher, true);
                Assert.Null(safe["SAKA_LOGIC60"]);
                Assert.Equal("0", safe["LD_VTX_CACHE"]);
                Assert.Null(safe["LD_VTX_CACHE_MB"]);
                Assert.Equal("0", safe["SAKA_CHEATS"]);
            }
        }
    }
}
