/*
 * Tests for listing save folders, making and restoring zip backups, reading live game state and
 * edit sidecars, choosing a data source, and storing player and list edits. Each test that touches
 * disk makes a scratch Port inside a using block, writes files under it, and calls the static APIs
 * with port.Launcher. Results are then checked through return values and files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SakatsukuLauncher.Tests
{
    public class SaveStoreTests
    {
        /// <summary>
        /// Relative to the scratch folder; each subfolder under it is one save.
        /// </summary>
        const string Saves = @"gamedata\dev_hdd0\home\00000001\savedata\";

        [Fact]
        public void ListReadsEachSaveFolder()
        {
            using (var port = new Port())
            {
                port.Write(Saves + @"BLJM61064-SAVEDATA\PARAM.SFO", Port.Sfo("TITLE", "제목", "SUB_TITLE", "부제", "DETAIL", "설명"));
                // Write returns the full path it wrote, which is compared with save.Icon below.
                string icon = port.Write(Saves + @"BLJM61064-SAVEDATA\ICON0.PNG", new byte[100]);
                port.Write(Saves + @"BLJM61064-SAVEDATA\sub\deep.bin", new byte[1000]);
                port.Write(Saves + @"NPJB00000\PARAM.SFO", Port.Sfo("TITLE", "다른 게임"));

                // The NPJB00000 folder has a PARAM.SFO too, yet only the BLJM61064 folder is
                // expected back.
                var save = Assert.Single(SaveStore.List(port.Launcher));
                Assert.Equal("BLJM61064-SAVEDATA", save.Name);
                Assert.Equal(new[] { "제목", "부제", "설명" }, new[] { save.Title, save.SubTitle, save.Detail });
                Assert.Equal(icon, save.Icon);
                // Size is PARAM.SFO plus the 100-byte icon, so the 1000-byte file under sub\ is
                // not counted.
                Assert.Equal(new FileInfo(Path.Combine(save.Dir, "PARAM.SFO")).Length + 100, save.Size);
            }
        }

        [Fact]
        public void BackupThenRestoreBringsBackADeletedSave()
        {
            using (var port = new Port())
            {
                // With no saves yet, Backup returns null instead of an empty zip.
                Assert.Null(SaveStore.Backup(port.Launcher, "manual"));
                port.Write(Saves + @"BLJM61064-SAVEDATA\MAIN00.DAT", "first");
                port.Write(Saves + @"BLJM61064-SYSTEM\SYS.DAT", "system");
                string backup = SaveStore.Backup(port.Launcher, "manual");
                Assert.EndsWith("-manual.zip", backup);

                // Both kinds of damage are made at once: one folder removed and one file changed.
                Directory.Delete(Path.Combine(port.Launcher.SavesDir, "BLJM61064-SYSTEM"), true);
                port.Write(Saves + @"BLJM61064-SAVEDATA\MAIN00.DAT", "changed");
                SaveStore.Restore(port.Launcher, backup);

                Assert.Equal("first", File.ReadAllText(Path.Combine(port.Launcher.SavesDir, "BLJM61064-SAVEDATA", "MAIN00.DAT")));
                Assert.Equal("system", File.ReadAllText(Path.Combine(port.Launcher.SavesDir, "BLJM61064-SYSTEM", "SYS.DAT")));
                // Restore first saves the current state as a "-before-restore" backup.
                Assert.Contains(SaveStore.Backups(port.Launcher), b => b.EndsWith("-before-restore.zip"));
                // No directories may stay behind in the backups folder after a restore.
                Assert.Empty(Directory.GetDirectories(port.Launcher.BackupsDir));
            }
        }

        [Fact]
        public void RestoreBringsBackTheOldestOfTheKeptBackups()
        {
            using (var port = new Port())
            {
                port.Write(Saves + @"BLJM61064-SAVEDATA\MAIN00.DAT", "oldest");
                // Renaming with an older timestamp makes this the oldest of the backups.
                string oldest = Path.Combine(port.Launcher.BackupsDir, "savedata-20260101-000000-auto.zip");
                File.Move(SaveStore.Backup(port.Launcher, "manual"), oldest);
                port.Write(@"gamedata\backups\savedata-20260102-000000-auto.zip", "newer");
                port.Write(@"gamedata\backups\savedata-20260103-000000-auto.zip", "newer");
                // With three kept and a before-restore backup added by Restore, pruning could drop
                // the zip being restored; the check below shows its contents still come back.
                port.Launcher.SetSetting("BackupsToKeep", "3");
                port.Write(Saves + @"BLJM61064-SAVEDATA\MAIN00.DAT", "current");

                SaveStore.Restore(port.Launcher, oldest);

                Assert.Equal("oldest", File.ReadAllText(Path.Combine(port.Launcher.SavesDir, "BLJM61064-SAVEDATA", "MAIN00.DAT")));
                // Index 0 is the newest, so Backups lists newest first.
                Assert.EndsWith("-before-restore.zip", SaveStore.Backups(port.Launcher)[0]);
            }
        }

        [Fact]
        public void BackupKeepsOnlyTheNewestBackupsToKeep()
        {
            using (var port = new Port())
            {
                port.Write(Saves + @"BLJM61064-SAVEDATA\MAIN00.DAT", "save");
                foreach (string old in new[] { "000001", "000002", "000003" })
                    port.Write(@"gamedata\backups\savedata-20200101-" + old + "-auto.zip", "old");
                port.Launcher.SetSetting("BackupsToKeep", "2");
                string backup = SaveStore.Backup(port.Launcher, "manual");
                // After the new backup the limit of two keeps it and 000003, dropping 000001 and
                // 000002, newest first.
                Assert.Equal(new[] { backup, Path.Combine(port.Launcher.BackupsDir, "savedata-20200101-000003-auto.zip") }, SaveStore.Backups(port.Launcher));
            }
        }

        [Fact]
        public void DescribeReadsTimeAndKindFromTheName()
        {
            // The directory part is ignored; 20261201-102030 becomes 2026-12-01 10:20:30 and
            // "auto" maps to a fixed label.
            Assert.Equal("2026-12-01 10:20:30 · 실행 전 자동", SaveStore.Describe(@"x\savedata-20261201-102030-auto.zip"));
            Assert.Equal("2026-12-01 10:20:30 · 복원 전", SaveStore.Describe("savedata-20261201-102030-before-restore.zip"));
            Assert.Equal("2026-12-01 10:20:30 · 직접", SaveStore.Describe("savedata-20261201-102030-manual.zip"));
            // A kind without a known label is shown as written.
            Assert.Equal("2026-12-01 10:20:30 · mine", SaveStore.Describe("savedata-20261201-102030-mine.zip"));
            // Month 13 fails to parse, so the plain file name comes back.
            Assert.Equal("savedata-20261341-102030-auto.zip", SaveStore.Describe("savedata-20261341-102030-auto.zip"));
            Assert.Equal("old.zip", SaveStore.Describe("old.zip"));
        }
    }

    public class LiveStateTests
    {
        const int Roster = 0x1B4;   // Roster - SaveBase

        /// <summary>
        /// Returns a zeroed buffer with firstId stored big-endian at the roster offset, enough for
        /// PlayerId(0) to read it.
        /// </summary>
        public static byte[] Save(uint firstId, int length = 40000)
        {
            var save = new byte[length];
            Port.BigEndian(firstId, 4).CopyTo(save, Roster);
            return save;
        }

        /// <summary>
        /// 64-bit FNV-1a from index at to the end, used to build sidecar hashes that match what
        /// FromSave checks.
        /// </summary>
        static ulong Fnv(byte[] bytes, int at)
        {
            ulong h = 14695981039346656037UL;
            for (int i = at; i < bytes.Length; i++) { h ^= bytes[i]; h *= 1099511628211UL; }
            return h;
        }

        /// <summary>
        /// Builds "SAKA", a record count, then one record of address, length and bytes, the
        /// integers in machine byte order; the count is written as given, so it may promise more
        /// records than follow.
        /// </summary>
        public static byte[] StateBin(uint addr, byte[] bytes, int records)
        {
            return Port.Concat(Encoding.ASCII.GetBytes("SAKA"), BitConverter.GetBytes(records),
                BitConverter.GetBytes(addr), BitConverter.GetBytes(bytes.Length), bytes);
        }

        [Fact]
        public void LoadKeepsRecordsBeforeATruncatedOne()
        {
            using (var port = new Port())
            {
                // A second record header that claims 100 bytes but carries only 10, matching the
                // count of 2 given below.
                var cut = Port.Concat(BitConverter.GetBytes(0xEE2954u + 536), BitConverter.GetBytes(100), new byte[10]);
                port.Write(@"cheats\live\state.bin", Port.Concat(StateBin(0xEE2954u, Port.BigEndian(1234, 4), 2), cut));
                var state = LiveState.Load(port.Launcher);
                Assert.Equal(1234u, state.PlayerId(0));
                Assert.True(state.Has(0xEE2954u, 4));
                Assert.False(state.Has(0xEE2954u + 536, 4));
                // State read from state.bin reports an empty Source.
                Assert.Equal("", state.Source);
            }
        }

        [Fact]
        public void FromSaveUsesTheEditSidecarOnlyWhileItsHashesMatch()
        {
            using (var port = new Port())
            {
                byte[] save = Save(5);
                string path = port.Write(@"saves\MAIN00.DAT", save);
                // 848 bytes is two 0x1A8-byte entries, each with a big-endian UTF-16 name at
                // offset 0x82.
                var payload = new byte[848];
                Encoding.BigEndianUnicode.GetBytes("エディット").CopyTo(payload, 0x82);
                Encoding.BigEndianUnicode.GetBytes("ABC").CopyTo(payload, 0x1A8 + 0x82);
                // Sidecar layout: "SKEDIT3\0", hash of the whole save, hash of the payload, then
                // the payload.
                var sidecar = Port.Concat(Encoding.ASCII.GetBytes("SKEDIT3\0"), BitConverter.GetBytes(Fnv(save, 0)), BitConverter.GetBytes(Fnv(payload, 0)), payload);
                port.Write(@"saves\.sakatsuku-port\MAIN00.DAT.edit3", sidecar);

                var state = LiveState.FromSave(path);
                Assert.Equal(path, state.Source);
                Assert.Equal(5u, state.PlayerId(0));
                // Entry 0 maps to id 0x7FFB and entry 1 to 0x7FFC; 0x7FFD has no entry and gives
                // "".
                Assert.Equal("エディット", state.EditName(0x7FFB));
                Assert.Equal("ABC", state.EditName(0x7FFC));
                Assert.Equal("", state.EditName(0x7FFD));

                // Changing one save byte breaks the stored save hash, so the sidecar's names are
                // no longer used.
                save[0] = 1;
                File.WriteAllBytes(path, save);
                Assert.Equal("", LiveState.FromSave(path).EditName(0x7FFB));
            }
        }

        [Fact]
        public void LooksLikeSaveNeedsTheRosterAndAPlayer()
        {
            using (var port = new Port())
            {
                // 12764 bytes passes and 12763 fails, so that length is the minimum; a first id of
                // 0 also fails.
                Assert.True(LiveState.LooksLikeSave(port.Write("a.dat", Save(18081, 12764))));
                Assert.False(LiveState.LooksLikeSave(port.Write("b.dat", Save(18081, 12763))));
                Assert.False(LiveState.LooksLikeSave(port.Write("c.dat", Save(0))));
                Assert.False(LiveState.LooksLikeSave(Path.Combine(port.Dir, "missing.dat")));
            }
        }

        [Fact]
        public void ValidPlayerAtItsBounds()
        {
            // Valid ids run from 1 to 18081 and from 32763 to 32767; 32763 is 0x7FFB, the first
            // edit id above.
            Assert.Equal(new[] { false, true, true, false, false, true, true, false },
                new uint[] { 0, 1, 18081, 18082, 32762, 32763, 32767, 32768 }.Select(LiveState.ValidPlayer));
        }
    }

    public class GameSourceTests
    {
        const string Slots = @"gamedata\dev_hdd0\home\00000001\savedata\BLJM61064-SAVEDATA\";

        [Fact]
        public void LoadTakesThePickThenLiveStateThenTheNewestSlot()
        {
            using (var port = new Port())
            {
                // With no slots, state file or pick, Load returns null.
                Assert.Null(GameSource.Load(port.Launcher));
                string first = port.Write(Slots + "MAIN00.DAT", LiveStateTests.Save(1));
                string second = port.Write(Slots + "MAIN01.DAT", LiveStateTests.Save(2));
                // Ageing MAIN01 by an hour makes MAIN00 the newest slot.
                File.SetLastWriteTime(second, DateTime.Now.AddHours(-1));
                Assert.Equal(first, GameSource.Load(port.Launcher).Source);

                port.Write(@"cheats\live\state.bin", LiveStateTests.StateBin(0xEE2954u, Port.BigEndian(3, 4), 1));
                // A live state.bin wins over the save slots.
                Assert.Equal(3u, GameSource.Load(port.Launcher).PlayerId(0));

                // An explicit DataSource pick wins over live state.
                port.Launcher.SetState("DataSource", second);
                Assert.Equal(2u, GameSource.Load(port.Launcher).PlayerId(0));
                File.Delete(second);
                // Once the picked file is gone, Load falls back to live state.
                Assert.Equal(3u, GameSource.Load(port.Launcher).PlayerId(0));
            }
        }

        [Fact]
        public void NamesSlotsAndMissingData()
        {
            // The two-digit number in MAINnn is shown plus one, so MAIN02 is the third slot; other
            // names pass through.
            Assert.Equal("세이브 3번 칸", GameSource.SlotName(@"x\MAIN02.DAT"));
            Assert.Equal("SYS.DAT", GameSource.SlotName("SYS.DAT"));
            Assert.Equal("데이터 없음", GameSource.Describe(null));
        }
    }

    public class EditsTests
    {
        [Fact]
        public void PlayerEditsSetLoadAndClear()
        {
            using (var port = new Port())
            {
                PlayerEdits.Set(port.Launcher, 5, "b5", 30, true);
                PlayerEdits.Set(port.Launcher, 5, "a0", 90, false);
                PlayerEdits.Set(port.Launcher, 6, "a0", 80, true);
                // A null value removes the entry for that id and field; the earlier Set with the
                // same key was replaced, not added.
                PlayerEdits.Set(port.Launcher, 5, "a0", null);
                var edits = PlayerEdits.Load(port.Launcher);
                Assert.Equal(new[] { "5 b5 30 True", "6 a0 80 True" }, edits.Select(e => e.Id + " " + e.Field + " " + e.Value + " " + e.Lock));

                // Clear drops every edit for one id.
                PlayerEdits.Clear(port.Launcher, 5);
                Assert.Equal(6u, Assert.Single(PlayerEdits.Load(port.Launcher)).Id);
            }
        }

        [Fact]
        public void PlayerEditsSplitXsAndReadAMissingLockAsLocked()
        {
            using (var port = new Port())
            {
                // Tab-separated lines with a BOM and CRLF; "broken line" is skipped and a missing
                // lock column reads as locked.
                port.Write(@"cheats\profile\players.txt", "\uFEFF7\txs\t3\t0\r\n7\txh\t9\r\nbroken line\r\n8\txs\t4\t1\r\n");
                var edits = PlayerEdits.Load(port.Launcher);
                // "xs" splits into xp and xh with the same value and lock; for id 7 the later xh
                // line overrides the split xh.
                Assert.Equal(new[] { "7 xh 9 True", "7 xp 3 False", "8 xp 4 True", "8 xh 4 True" },
                    edits.Select(e => e.Id + " " + e.Field + " " + e.Value + " " + e.Lock));
            }
        }

        [Fact]
        public void ListEditsKeepOneEntryPerListAndSlot()
        {
            using (var port = new Port())
            {
                ListEdits.Set(port.Launcher, "coach", 0, 5, false);
                // Set on the same list and slot replaces the earlier entry.
                ListEdits.Set(port.Launcher, "coach", 0, 6, true);
                ListEdits.Set(port.Launcher, "scout", 0, 7, false);
                Assert.Equal(new[] { "coach 0 6 True", "scout 0 7 False" },
                    ListEdits.Load(port.Launcher).Select(e => e.List + " " + e.Slot + " " + e.Id + " " + e.Lock));
                // A null id removes that list-and-slot entry.
                ListEdits.Set(port.Launcher, "coach", 0, null, false);
                Assert.Equal("scout", Assert.Single(ListEdits.Load(port.Launcher)).List);
            }
        }
    }
}
