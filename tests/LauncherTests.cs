/*
 * Tests six things. IniFile edits that keep the existing layout. Play-time bookkeeping in
 * launcher.ini. GameFiles.Check and the first problem Game.Problem reports. PcInfo.Size
 * formatting. How Diagnosis.Of turns an exit code and log text into a title and a detail. Logs
 * listing, tailing and trimming over the launcher log folder.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SakatsukuLauncher.Tests
{
    public class IniAndPlayTimeTests
    {
        [Fact]
        public void SetKeepsTheLayoutAndAddsMissingKeysAndSections()
        {
            using (var port = new Port())
            {
                // The file has a comment line, spaces around '=' and a blank line between
                // sections, all of which must survive a save.
                string path = port.Write("launcher.ini", "; 런처 상태\r\n[Launcher]\r\nPlayTimeSeconds = 10\r\n\r\n[Settings]\r\nFps60=1\r\n");
                var ini = new IniFile(path);
                ini.Set("Launcher", "PlayTimeSeconds", "20");
                // Section names match case-insensitively, so "settings" updates the existing
                // [Settings].
                ini.Set("settings", "Fps60", "0");
                ini.Set("Launcher", "LastPlayed", "2026-12-01 10:00");
                ini.Set("Other", "Key", "v");
                ini.Save();
                // The edited key keeps its " = " spacing, and a new key lands after its section's
                // last key, before the blank line. A new section is appended after a blank line,
                // and new lines use a bare '='.
                Assert.Equal("; 런처 상태\r\n[Launcher]\r\nPlayTimeSeconds = 20\r\nLastPlayed=2026-12-01 10:00\r\n\r\n[Settings]\r\nFps60=0\r\n\r\n[Other]\r\nKey=v\r\n",
                    File.ReadAllText(path));
                // Get ignores case in both the section and the key, and it returns the given
                // default when the key is absent.
                Assert.Equal("20", new IniFile(path).Get("launcher", "playtimeseconds", "?"));
                Assert.Equal("?", new IniFile(path).Get("Settings", "Missing", "?"));
            }
        }

        [Fact]
        public void AddPlayTimeAddsSecondsAndSetsLastPlayed()
        {
            using (var port = new Port())
            {
                port.Launcher.AddPlayTime(TimeSpan.FromSeconds(90));
                port.Launcher.AddPlayTime(TimeSpan.FromMinutes(2));
                // 90 s + 120 s = 210, stored as a running total of whole seconds.
                Assert.Equal("210", port.Launcher.State("PlayTimeSeconds", "0"));
                // Only the date part is compared, since the time written depends on when the test
                // runs.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), port.Launcher.State("LastPlayed", "").Substring(0, 10));
            }
        }
    }

    public class GameFilesTests
    {
        [Fact]
        public void CheckReadsDiscAndPatchAndProblemNamesWhatIsMissing()
        {
            using (var port = new Port())
            {
                port.Write(@"game\dev_bdvd\PS3_GAME\PARAM.SFO", Port.Sfo("TITLE_ID", "BLJM61064", "APP_VER", "01.00", "TITLE", "디스크 제목"));
                // The disc gets both PARAM.SFO and an empty USRDIR folder. The patch SFO says
                // 01.02, which is below the required version, so Patch is false.
                Directory.CreateDirectory(Path.Combine(port.Launcher.Bdvd, "PS3_GAME", "USRDIR"));
                port.Write(@"game\dev_hdd0\game\BLJM61064\PARAM.SFO", Port.Sfo("TITLE_ID", "BLJM61064", "APP_VER", "01.02"));
                port.Write(@"game\EBOOT.ELF", new byte[4]);

                var files = GameFiles.Check(port.Launcher);
                Assert.Equal("디스크 제목", files.Title);
                Assert.Equal("01.00", files.DiscVersion);
                Assert.Equal("01.02", files.PatchVersion);
                Assert.True(files.Eboot && files.Disc);
                Assert.False(files.Patch);
                Assert.False(files.Ready);
                // The missing exe is reported before the outdated patch.
                Assert.Contains("SakatsukuRecomp.exe", Game.Problem(port.Launcher));

                port.Write(@"build-release\SakatsukuRecomp.exe", new byte[4]);
                // With the exe present, the next problem is the patch version, and the message
                // shows the installed version.
                Assert.Contains("1.03 패치가 없습니다 (지금 01.02)", Game.Problem(port.Launcher));

                // With 01.03 every check passes, Ready turns true and Problem returns null.
                port.Write(@"game\dev_hdd0\game\BLJM61064\PARAM.SFO", Port.Sfo("TITLE_ID", "BLJM61064", "APP_VER", "01.03"));
                Assert.True(GameFiles.Check(port.Launcher).Ready);
                Assert.Null(Game.Problem(port.Launcher));
            }
        }

    }

    public class PcInfoTests
    {
        [Fact]
        public void SizeAtItsBounds()
        {
            // Zero gives "?". Counts under 1 KB still show as "1 KB". KB and MB values are cut to
            // whole units (1536 → "1 KB", 1 MB − 1 → "1023 KB"), while GB keeps one decimal (1.5
            // GB → "1.5 GB").
            Assert.Equal("?", PcInfo.Size(0));
            Assert.Equal("1 KB", PcInfo.Size(1));
            Assert.Equal("1 KB", PcInfo.Size(1536));
            Assert.Equal("1023 KB", PcInfo.Size(1024 * 1024 - 1));
            Assert.Equal("5 MB", PcInfo.Size(5242880));
            Assert.Equal("1023 MB", PcInfo.Size(1024L * 1024 * 1024 - 1));
            Assert.Equal("3 GB", PcInfo.Size(3221225472));
            Assert.Equal("1.5 GB", PcInfo.Size(1610612736));
        }
    }

    public class DiagnosisTests
    {
        /// <summary>
        /// A recognised log line such as a failed ELF open or a removed device wins over the exit
        /// code, and the log line itself becomes the detail. With an empty log the code alone
        /// chooses the message, and -1 and 1 both read as killed from outside. In the log case, the
        /// trimmed "fatal" line is chosen over "load failed" and over the '#' marker line; a log
        /// with no such line falls back to "종료 코드 7".
        /// </summary>
        [Theory]
        [InlineData(-1073741819, "ERROR: cannot open ELF game\\EBOOT.ELF", "EBOOT.ELF를 읽지 못했습니다", "ERROR: cannot open ELF game\\EBOOT.ELF")]
        [InlineData(3, "D3D12: DXGI_ERROR_DEVICE_REMOVED", "그래픽카드 오류로 끝났습니다", "D3D12: DXGI_ERROR_DEVICE_REMOVED")]
        [InlineData(-1073741801, "", "메모리가 부족했습니다", "게임이 메모리를 더 받지 못했습니다.")]
        [InlineData(-1073741515, "", "필요한 DLL이 없습니다", "게임 폴더의 DLL(SDL2.dll 등)을 찾지 못했습니다 (0xC0000135).")]
        [InlineData(-1, "", "게임이 강제로 종료되었습니다", "작업 관리자 등 밖에서 게임을 끝냈습니다 (종료 코드 -1).")]
        [InlineData(1, "", "게임이 강제로 종료되었습니다", "작업 관리자 등 밖에서 게임을 끝냈습니다 (종료 코드 1).")]
        [InlineData(-1073741819, "", "게임이 오류로 멈췄습니다", "종료 코드 0xC0000005 (메모리 접근 오류)")]
        [InlineData(7, "load failed: a.bin\r\n  fatal: no pad  \r\n# failed run marker\r\nbye", "게임이 오류로 끝났습니다", "fatal: no pad")]
        [InlineData(7, "bye", "게임이 오류로 끝났습니다", "종료 코드 7")]
        public void OfRanksLogTextAboveExitCodes(int code, string log, string title, string detail)
        {
            var diagnosis = Diagnosis.Of(code, log);
            Assert.Equal(title, diagnosis.Title);
            Assert.Equal(detail, diagnosis.Detail);
        }

        [Fact]
        public void CleanExitIsNoProblem()
        {
            // Exit code 0 gives null even when the log contains error text.
            Assert.Null(Diagnosis.Of(0, "DXGI_ERROR"));
        }
    }

    public class LogsTests
    {
        [Fact]
        public void ListReadsLogsAsGameRunnerWritesThemNewestFirst()
        {
            using (var port = new Port())
            {
                string dir = port.Launcher.LogsDir;
                // This log has a "(safe settings)" start line plus exit code and play time trailer
                // lines. The next log has no trailer, so its ExitCode and PlayTime stay null.
                port.Write(@"logs\launcher\saka-20261201-102030.log", "# Sakatsuku launcher log\r\n# started: 2026-12-01 10:20:30 (safe settings)\r\n# exe: x\r\nline\r\n" +
                    "# exit code: -1073741819 (0xC0000005)\r\n# play time: 01:02:03\r\n");
                port.Write(@"logs\launcher\saka-20261202-080000.log", "# Sakatsuku launcher log\r\n# started: 2026-12-02 08:00:00\r\n# exe: x\r\nstill going\r\n");
                // An unparsable start time makes List fall back to the file's creation time.
                string badDate = port.Write(@"logs\launcher\saka-20261130-000000.log", "# Sakatsuku launcher log\r\n# started: 2026-13-45 99:99:99\r\n");
                // Files outside the saka-*.log naming are ignored by List and by Trim.
                port.Write(@"logs\launcher\other.log", "x");

                // Logs are sorted newest first by Started: the 12-02 log, then 12-01, then the
                // bad-date file.
                var logs = Logs.List(dir);
                Assert.Equal(3, logs.Count);
                Assert.Equal(File.GetCreationTime(badDate), logs[2].Started);
                Assert.Equal(new DateTime(2026, 12, 2, 8, 0, 0), logs[0].Started);
                Assert.False(logs[0].Safe);
                Assert.Null(logs[0].ExitCode);
                Assert.Null(logs[0].PlayTime);
                Assert.Equal(new DateTime(2026, 12, 1, 10, 20, 30), logs[1].Started);
                Assert.True(logs[1].Safe);
                Assert.Equal("-1073741819", logs[1].ExitCode);
                Assert.Equal("01:02:03", logs[1].PlayTime);

                Assert.Equal("still going\r\n", Logs.Tail(logs[0].Path, 2));
                // A missing file gives an empty string rather than an exception.
                Assert.Equal("", Logs.Tail(Path.Combine(dir, "missing.log"), 2));

                // Trim keeps the newest N logs, here only one, and deletes the rest.
                Logs.Trim(dir, 1);
                Assert.Equal(logs[0].Path, Assert.Single(Logs.List(dir)).Path);
                Assert.True(File.Exists(Path.Combine(dir, "other.log")));
            }
        }
    }
}
