/*
 * Gives each test its own temp port folder with a Launcher over it, and Dispose deletes the
 * folder. Write places files by relative path and creates their folders. The static builders
 * produce the byte formats the launcher parses: PARAM.SFO, text tables, the static-data archive,
 * plus big-endian and concat helpers that the ELF builder in the game-data tests also uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SakatsukuLauncher.Tests
{
    // 테스트마다 새 포트 폴더 (임시 폴더)와, 그 안에 놓을 게임 파일을 코드 주석의 배치대로 만드는 도구
    public sealed class Port : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form gives each Port a folder name no other test shares.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "saka-test-" + Guid.NewGuid().ToString("N"));
        public readonly Launcher Launcher;

        public Port()
        {
            Directory.CreateDirectory(Dir);
            // The folder exists before the Launcher is built over it.
            Launcher = new Launcher(Dir);
        }

        /// <summary>Writes bytes at a path relative to the port folder, making its folders.</summary>
        public string Write(string relative, byte[] bytes)
        {
            // Backslash paths in tests are turned into the platform separator.
            string path = Path.Combine(Dir, relative.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public string Write(string relative, string text)
        {
            // UTF-8 without a BOM, so text files read back exactly as written, which the full-text
            // ini comparison relies on.
            return Write(relative, new UTF8Encoding(false).GetBytes(text));
        }

        public void Dispose()
        {
            // Delete failures are swallowed, so a file still held open does not fail the test
            // during cleanup.
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        /// <summary>PARAM.SFO: a 20-byte header, a 16-byte entry per key, the keys, then UTF-8 values.</summary>
        public static byte[] Sfo(params string[] keyValues)
        {
            // One entry per key/value pair. A trailing unpaired key is ignored.
            int count = keyValues.Length / 2;
            var keys = new MemoryStream();
            var values = new MemoryStream();
            var entries = new MemoryStream();
            for (int i = 0; i < count; i++)
            {
                // Values are null-terminated, and both the used length and the max length are set
                // to that byte count.
                byte[] value = Encoding.UTF8.GetBytes(keyValues[2 * i + 1] + "\0");
                // Each 16-byte entry holds the key offset (UInt16), a UInt16 format field, the
                // value length, the max length and the data offset (Int32 each), written in
                // BitConverter's byte order.
                entries.Write(Concat(BitConverter.GetBytes((ushort)keys.Length), BitConverter.GetBytes((ushort)0x0204),
                    BitConverter.GetBytes(value.Length), BitConverter.GetBytes(value.Length), BitConverter.GetBytes((int)values.Length)), 0, 16);
                byte[] key = Encoding.ASCII.GetBytes(keyValues[2 * i] + "\0");
                keys.Write(key, 0, key.Length);
                values.Write(value, 0, value.Length);
            }
            // The key table starts after the 20-byte header and the entries, and the data table
            // after the keys. Two pairs put the key table at 20 + 32 = 52.
            int keyTable = 20 + 16 * count, dataTable = keyTable + (int)keys.Length;
            return Concat(new byte[] { 0, (byte)'P', (byte)'S', (byte)'F', 1, 1, 0, 0 }, BitConverter.GetBytes(keyTable),
                BitConverter.GetBytes(dataTable), BitConverter.GetBytes(count), entries.ToArray(), keys.ToArray(), values.ToArray());
        }

        /// <summary>A text table: a UInt16 count at 2, 8-byte (id, offset) entries, then length-prefixed UTF-16LE strings.</summary>
        public static byte[] Txb(Dictionary<int, string> names)
        {
            var head = new MemoryStream();
            var text = new MemoryStream();
            // Two zero bytes, then the count as UInt16 at offset 2. Entries start at 4.
            head.Write(Concat(new byte[2], BitConverter.GetBytes((ushort)names.Count)), 0, 4);
            foreach (var name in names)
            {
                // An Int32 id and an Int32 offset measured from the start of the string area, not
                // of the file.
                head.Write(Concat(BitConverter.GetBytes(name.Key), BitConverter.GetBytes((int)text.Length)), 0, 8);
                byte[] bytes = Encoding.Unicode.GetBytes(name.Value);
                // Each string is a UInt16 byte length followed by UTF-16LE bytes with no
                // terminator. "日本", for example, is length 4.
                text.Write(Concat(BitConverter.GetBytes((ushort)bytes.Length), bytes), 0, bytes.Length + 2);
            }
            return Concat(head.ToArray(), text.ToArray());
        }

        /// <summary>The static-data archive: an Int32 count at 0, table offsets at 16, then the tables.</summary>
        public static byte[] Arch(params byte[][] tables)
        {
            // Table offsets are relative to the first table. Tables of 10 and 20 bytes get offsets
            // 0 and 10.
            var offsets = new List<byte>();
            int at = 0;
            foreach (var table in tables) { offsets.AddRange(BitConverter.GetBytes(at)); at += table.Length; }
            // Twelve zero bytes pad the Int32 count so the offset list starts at 16.
            return Concat(new[] { BitConverter.GetBytes(tables.Length), new byte[12], offsets.ToArray() }.Concat(tables).ToArray());
        }

        public static byte[] BigEndian(ulong value, int size)
        {
            var bytes = new byte[size];
            // The most significant byte comes first, and bits above size bytes are dropped.
            // BigEndian(0x1234, 2) gives {0x12, 0x34}.
            for (int i = 0; i < size; i++) bytes[size - 1 - i] = (byte)(value >> (8 * i));
            return bytes;
        }

        public static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(p => p).ToArray();
        }
    }
}
