/*
 * Builds one fake game folder that every test in the class shares. It holds name tables in the
 * hdd0 archive, fallback files on the disc, legend and real-staff tag lists, and a big-endian ELF
 * whose load segments hold fixed-size records. The tests check GameText lookups and GameData table
 * reads against it. xUnit creates GameFolder once through IClassFixture, hands it to each test's
 * constructor, and disposes it after the last test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SakatsukuLauncher.Tests
{
    // GameText와 GameData는 프로그램이 도는 동안 캐시를 지니므로, 이 클래스 전체가 포트 폴더 하나를 쓴다.
    public sealed class GameFolder : IDisposable
    {
        public readonly Port Port = new Port();

        /// <summary>
        /// Arguments alternate id, name. An odd count runs past the end of the array.
        /// </summary>
        static Dictionary<int, string> Names(params object[] idNames)
        {
            var names = new Dictionary<int, string>();
            for (int i = 0; i < idNames.Length; i += 2) names[(int)idNames[i]] = (string)idNames[i + 1];
            return names;
        }

        /// <summary>
        /// Returns a zero-filled record of the given size with (offset, value, byte width) triples
        /// written big-endian. Record(60, 2, 99, 1), for example, puts the byte 99 at offset 2.
        /// </summary>
        static byte[] Record(int size, params int[] offsetValueSize)
        {
            var record = new byte[size];
            for (int i = 0; i < offsetValueSize.Length; i += 3)
                Port.BigEndian((ulong)offsetValueSize[i + 1], offsetValueSize[i + 2]).CopyTo(record, offsetValueSize[i]);
            return record;
        }

        // 빅엔디언 ELF64: 프로그램 헤더(56바이트)마다 형식, 파일 위치, 가상 주소, 파일 크기
        static byte[] Elf(params Tuple<uint, uint, byte[]>[] segments)
        {
            var header = new byte[64];
            // e_phoff is 64, at header offset 32, so the program headers follow the 64-byte header
            // directly. e_phentsize is 56, at 54, and e_phnum, at 56, is the segment count.
            Port.BigEndian(64, 8).CopyTo(header, 32);
            Port.BigEndian(56, 2).CopyTo(header, 54);
            Port.BigEndian((ulong)segments.Length, 2).CopyTo(header, 56);
            var tables = new List<byte[]>();
            // Segment data begins after all program headers. With five segments that is 64 + 5 ×
            // 56 = 344.
            ulong at = 64 + 56 * (ulong)segments.Length;
            foreach (var s in segments)
            {
                var entry = new byte[56];
                // p_type goes at 0, p_offset at 8, p_vaddr at 16 and p_filesz at 32. p_flags,
                // p_paddr, p_memsz and p_align stay zero.
                Port.BigEndian(s.Item1, 4).CopyTo(entry, 0);
                Port.BigEndian(at, 8).CopyTo(entry, 8);
                Port.BigEndian(s.Item2, 8).CopyTo(entry, 16);
                Port.BigEndian((ulong)s.Item3.Length, 8).CopyTo(entry, 32);
                tables.Add(entry);
                at += (ulong)s.Item3.Length;
            }
            // The header, every program header, then each segment's bytes in the same order, so
            // the file offsets computed above hold.
            return Port.Concat(new[] { header }.Concat(tables).Concat(segments.Select(s => s.Item3)).ToArray());
        }

        public GameFolder()
        {
            // There are eleven tables, all empty except 0 (players), 2 (nations), 9 (staff) and 10
            // (scouts). Player 3's empty name later shows as "#3".
            var empty = Port.Txb(new Dictionary<int, string>());
            var tables = Enumerable.Repeat(empty, 11).ToArray();
            tables[0] = Port.Txb(Names(1, "ロナウド", 2, "カズ", 3, "", 10001, "ジーコ"));
            tables[2] = Port.Txb(Names(81, "日本"));
            tables[9] = Port.Txb(Names(1, "監督A", 2, "監督B"));
            tables[10] = Port.Txb(Names(1, "スカウトA"));
            Port.Write(@"game\dev_hdd0\game\BLJM61064\USRDIR\data\text\txt_static_data.arch", Port.Arch(tables));
            // The disc archive also names player 1, but the tests expect the hdd0 name, so hdd0
            // takes precedence over the disc.
            Port.Write(@"game\dev_bdvd\PS3_GAME\USRDIR\data\text\txt_static_data.arch", Port.Arch(Port.Txb(Names(1, "ディスク"))));
            // Play styles exist only on the disc, so they are read from it. Ability names cover
            // only ids 0 and 45; the ids in between get placeholders.
            Port.Write(@"game\dev_bdvd\PS3_GAME\USRDIR\data\text2\playstyle_name.txb", Port.Txb(Names(1, "スタイル")));
            Port.Write(@"game\dev_bdvd\PS3_GAME\USRDIR\data\text3\pledit_ability_name.txb", Port.Txb(Names(0, "スピード", 45, "最後")));
            // The "#" line is a comment. Legend 99 matches no player, so it adds no entry.
            Port.Write(@"cheats\legends.txt", "# 레전드\r\n1\tPele\r\n99\tNobody\r\n");
            // Lines are kind, id, real name. Coach 9 matches no staff member.
            Port.Write(@"cheats\staff_models.txt", "# 실존\r\ncoach\t1\tReal Coach\r\nscout\t1\tReal Scout\r\ncoach\t9\tNobody\r\n");

            // Only type 1 (PT_LOAD) segments are read. The type 4 segment shares an address with a
            // load segment, but its nation 99 never appears in PlayerNations. The first segment's
            // two 100-byte records give staff nations 81 and 3 at offset 4, ages 45 and 50 at 8,
            // and grades 15 and 13 at 9. The record in the 0xD9A080 segment lands at player id
            // 10000.
            Port.Write(@"game\EBOOT.ELF", Elf(
                Tuple.Create(1u, 0xBBA60Cu, Port.Concat(Record(100, 4, 81, 4, 8, 45, 1, 9, 15, 1), Record(100, 4, 3, 4, 8, 50, 1, 9, 13, 1))),
                Tuple.Create(4u, 0xC7D6CCu, Record(60, 2, 99, 1)),
                Tuple.Create(1u, 0xC7D6CCu, Port.Concat(Record(60, 2, 81, 1, 0x10, 20, 1, 0x13, 7, 1), Record(60, 2, 2, 1))),
                Tuple.Create(1u, 0xD9A080u, Record(60, 2, 5, 1, 0x10, 33, 1)),
                Tuple.Create(1u, 0xE1F6ACu, Record(60, 4, 9, 4, 8, 4, 1))));
        }

        public void Dispose() { Port.Dispose(); }
    }

    public class GameTextDataTests : IClassFixture<GameFolder>
    {
        readonly Launcher launcher;

        public GameTextDataTests(GameFolder folder) { launcher = folder.Port.Launcher; }

        [Fact]
        public void NamesComeFromTheHdd0ArchiveWithLegendAndStaffTags()
        {
            var players = GameText.Players(launcher);
            // A legend is tagged as " (레전드: name)" after the game name. Players without a legend,
            // such as 10001, keep the bare name.
            Assert.Equal("ロナウド (레전드: Pele)", players[1]);
            Assert.Equal("カズ", players[2]);
            Assert.Equal("ジーコ", players[10001]);
            Assert.False(players.ContainsKey(99));
            Assert.Equal("日本", GameText.Nations(launcher)[81]);
            // Staff come back in id order, and only coach 1 has a real-name tag.
            Assert.Equal(new[] { "監督A (실존: Real Coach)", "監督B" }, GameText.Staff(launcher).Values);
            Assert.Equal("スカウトA (실존: Real Scout)", GameText.Scouts(launcher)[1]);
        }

        [Fact]
        public void TablesFallBackToTheDiscAndPlaceholders()
        {
            Assert.Equal("スタイル", GameText.PlayStyles(launcher)[1]);
            Assert.Empty(GameText.Skills(launcher));
            var abilities = GameText.Abilities(launcher);
            // The length is the highest ability id plus one: 45 + 1 = 46. Gaps are filled with "능력
            // n".
            Assert.Equal(46, abilities.Length);
            Assert.Equal(new[] { "スピード", "능력 1", "最後" }, new[] { abilities[0], abilities[1], abilities[45] });
            var players = GameText.Players(launcher);
            // Name falls back to "#id" both for an empty name (3) and for an id missing from the
            // table (7).
            Assert.Equal(new[] { "カズ", "#3", "#7" }, new[] { GameText.Name(players, 2), GameText.Name(players, 3), GameText.Name(players, 7) });
        }

        [Fact]
        public void TagPosFindsTheEarliestTag()
        {
            // TagPos returns the index of the space before whichever tag comes first, or -1 when
            // the name has no tag.
            Assert.Equal(4, GameText.TagPos("ロナウド (레전드: Pele) (실존: x)"));
            Assert.Equal(2, GameText.TagPos("監督 (실존: x) (레전드: y)"));
            Assert.Equal(-1, GameText.TagPos("カズ"));
        }

        [Fact]
        public void GameDataReadsTablesFromTheElfsLoadSegments()
        {
            Assert.Equal(new Dictionary<int, int> { { 0, 81 }, { 1, 2 }, { 10000, 5 } }, GameData.PlayerNations(launcher));
            Assert.Equal(new Dictionary<int, int> { { 0, 81 }, { 1, 3 } }, GameData.StaffNations(launcher));
            Assert.Equal(new Dictionary<int, int> { { 0, 9 } }, GameData.ScoutNations(launcher));
            // Coach grades come from offset 9 of the 100-byte records. The "euro" grade 7 comes
            // from offset 0x13 of the first 60-byte record.
            Assert.Equal(new Dictionary<int, int> { { 0, 15 }, { 1, 13 } }, GameData.Grades(launcher, "coach"));
            Assert.Equal(new Dictionary<int, int> { { 0, 4 } }, GameData.Grades(launcher, "scout"));
            Assert.Equal(7, GameData.Grades(launcher, "euro")[0]);
            Assert.Equal(new Dictionary<int, int> { { 0, 45 }, { 1, 50 } }, GameData.Ages(launcher, "coach"));
            // No scout record in this ELF gives an age, so the scout age table is empty.
            Assert.Empty(GameData.Ages(launcher, "scout"));
            Assert.Equal(33, GameData.Ages(launcher, "euro")[10000]);
        }

        [Fact]
        public void GradeTextGivesCoachLetters()
        {
            // For "coach", each tested grade gets a letter before the number. Any other kind
            // returns the number alone.
            Assert.Equal(new[] { "SS 15", "S 14", "A 13", "B 11", "C 9", "D 7", "E 6" },
                new[] { 15, 14, 13, 11, 9, 7, 6 }.Select(g => GameData.GradeText("coach", g)));
            Assert.Equal("12", GameData.GradeText("euro", 12));
        }
    }
}
