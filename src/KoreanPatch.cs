/*
 * Installs a patch into a mods folder under the game directory without writing to the game's own
 * data. Install finds a zip archive inside the patch file with ZipStart and reads its
 * manifest.json. For each listed file it finds the current original under the hdd0 or bdvd data
 * roots, XORs it with the payload of the variant whose hash matches, and checks the SHA-256 of the
 * result. Output is built in a sibling '.new' folder and moved into place only after every file
 * succeeds. The installed.txt marker in that folder is what Installed and Info read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace SakatsukuLauncher
{
    // 한글패치를 게임의 mods/korean 으로 설치한다.
    // 패치 파일은 xor 패치(original → target)이므로, 게임이 실제로 읽는 원본 파일을 찾아
    // 차이를 입힌 결과를 mods/korean 에 쓴다.
    // 본 게임 파일은 전혀 건드리지 않는다.
    public static class KoreanPatch
    {
        public static string Dir(Launcher launcher)
        {
            return Path.Combine(launcher.GameDir, "mods", "korean");
        }

        /// <summary>
        /// installed.txt is written last, after every file, so its presence means an install ran to
        /// the end.
        /// </summary>
        private static string Marker(Launcher launcher)
        {
            return Path.Combine(Dir(launcher), "installed.txt");
        }

        public static bool Installed(Launcher launcher)
        {
            return File.Exists(Marker(launcher));
        }

        /// <summary>
        /// Returns the marker's trimmed text, or an empty string when it cannot be read, including
        /// when nothing is installed.
        /// </summary>
        public static string Info(Launcher launcher)
        {
            try { return File.ReadAllText(Marker(launcher), Encoding.UTF8).Trim(); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Deletes the whole folder recursively, marker included; does nothing if the folder is
        /// absent.
        /// </summary>
        public static void Remove(Launcher launcher)
        {
            var dir = Dir(launcher);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        // 패치 파일 하나를 mods/korean 으로 설치한다. 결과를 반환한다
        public static string Install(Launcher launcher, string patchExe)
        {
            // The whole patch file is read into memory; the ZipArchive below reads a window of
            // these bytes that begins at zipBase.
            var bytes = File.ReadAllBytes(patchExe);
            int zipBase = ZipStart(bytes);
            using (var zip = new ZipArchive(new MemoryStream(bytes, zipBase, bytes.Length - zipBase, false), ZipArchiveMode.Read))
            {
                var manifestEntry = zip.GetEntry("manifest.json");
                if (manifestEntry == null) throw new InvalidDataException("manifest.json이 없습니다. 사카츠쿠 한글패치 파일이 아닙니다.");
                // MaxJsonLength is raised to 64 MiB so a large manifest still parses; the cast
                // requires the JSON root to be an object.
                var manifest = (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 }.DeserializeObject(ReadText(manifestEntry));
                object value;
                var format = manifest.TryGetValue("format", out value) ? value as string : null;
                // Only this one format string is accepted; a missing format is shown as (없음) in
                // the error.
                if (format != "sakatsuku-xor-v2") throw new InvalidDataException("모르는 패치 형식입니다: " + (format ?? "(없음)"));
                var version = manifest.TryGetValue("version", out value) ? (value as string ?? "?") : "?";
                var files = (object[])manifest["files"];

                var dir = Dir(launcher);
                // Every file is written under dir + '.new'; a leftover folder from an earlier
                // attempt is cleared first.
                var tmp = dir + ".new";
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);

                // 지금 게임이 실제로 읽는 원본 — hdd0 / bdvd
                var roots = new[]
                {
                    Path.Combine(launcher.Hdd0, "game", "BLJM61064", "USRDIR", "data"),
                    Path.Combine(launcher.Bdvd, "PS3_GAME", "USRDIR", "data"),
                };
                int done = 0;
                using (var sha = SHA256.Create())
                {
                    foreach (var f in files)
                    {
                        var item = (Dictionary<string, object>)f;
                        // Manifest paths use '/'; they are turned into '\' before being joined to
                        // Windows paths.
                        var p = ((string)item["path"]).Replace('/', '\\');
                        var targetSize = Convert.ToInt32(item["target_size"]);
                        var targetSha = ((string)item["target_sha256"]).ToLowerInvariant();
                        // Inside rejects a path that escapes the data folder, such as one starting
                        // with '..'. In that case the partial output is removed and nothing is
                        // installed.
                        var dest = Inside(Path.Combine(tmp, "data"), p);
                        if (dest == null)
                        {
                            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                            throw new InvalidDataException(p + ": 패치 파일의 경로가 올바르지 않습니다. 아무것도 바꾸지 않았습니다.");
                        }
                        byte[] result = null;
                        // Roots are tried in order, so an hdd0 copy that yields a result wins over
                        // the bdvd copy.
                        foreach (var root in roots)
                        {
                            var source = Path.Combine(root, p);
                            if (!File.Exists(source)) continue;
                            var current = File.ReadAllBytes(source);
                            var currentSha = Hex(sha.ComputeHash(current));
                            if (currentSha == targetSha) { result = current; break; }   // 한글패치가 이미 입혀진 파일
                            // A variant is chosen by the SHA-256 of the current original; its
                            // payload is the XOR difference that turns that original into the
                            // target.
                            foreach (var v in (object[])item["variants"])
                            {
                                var variant = (Dictionary<string, object>)v;
                                if (((string)variant["sha256"]).ToLowerInvariant() != currentSha) continue;
                                var entry = zip.GetEntry((string)variant["payload"]);
                                // A missing payload entry, or a result whose hash does not match
                                // the target, ends the variant search for this root, and the next
                                // root is tried.
                                if (entry == null) break;
                                var payload = ReadBytes(entry);
                                // The output is exactly target_size bytes long; a byte past the
                                // end of the original or of the payload counts as zero. For
                                // example, with a 4-byte original, a 6-byte payload and
                                // target_size 6, bytes 4 and 5 are the payload bytes unchanged.
                                var outBytes = new byte[targetSize];
                                for (int i = 0; i < targetSize; i++)
                                    outBytes[i] = (byte)((i < current.Length ? current[i] : 0) ^ (i < payload.Length ? payload[i] : 0));
                                if (Hex(sha.ComputeHash(outBytes)) != targetSha) break;
                                result = outBytes;
                                break;
                            }
                            if (result != null) break;
                        }
                        // No root produced a file with the target hash, so the partial output is
                        // discarded and nothing is installed.
                        if (result == null)
                        {
                            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                            throw new InvalidDataException(p + ": 게임 원본 파일이 이 패치가 아는 버전과 달라 한글 파일을 만들 수 없습니다. 아무것도 바꾸지 않았습니다.");
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        File.WriteAllBytes(dest, result);
                        done++;
                    }
                }

                // The marker is UTF-8 without a BOM and records the version, the file count, the
                // patch file name and the local time.
                File.WriteAllText(Path.Combine(tmp, "installed.txt"), "한글패치 v" + version + ", 파일 " + done + "개 (" + Path.GetFileName(patchExe) + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + ")\r\n", new UTF8Encoding(false));
                // The old install is removed and then the new folder is renamed into place;
                // between these two calls no install folder exists.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.Move(tmp, dir);
                return "한글패치 v" + version + ", 파일 " + done + "개";
            }
        }

        // zip 데이터가 시작하는 곳 — 끝의 EOCD에서 거꾸로 찾는다
        private static int ZipStart(byte[] b)
        {
            // Scans backward for the end-of-central-directory signature. It starts at the last
            // offset where a 22-byte end record fits and covers up to 0xFFFF more bytes, which is
            // the largest archive comment the format allows.
            for (int i = b.Length - 22; i >= Math.Max(0, b.Length - 22 - 0xFFFF); i--)
                if (b[i] == 0x50 && b[i + 1] == 0x4B && b[i + 2] == 0x5 && b[i + 3] == 0x6)
                {
                    // The record holds the central directory size at offset 12 and its offset from
                    // the archive start at offset 16. Subtracting both from the record's position
                    // gives where the archive begins. For example, a record at 1000 with size 100
                    // and offset 400 gives a start of 500.
                    long size = BitConverter.ToUInt32(b, i + 12);
                    long offset = BitConverter.ToUInt32(b, i + 16);
                    long start = i - size - offset;
                    // A start of zero or less, or one past the end of the data, falls back to 0,
                    // which reads the whole file as the zip.
                    if (start <= 0 || start >= b.Length) return 0;
                    return (int)start;
                }
            throw new InvalidDataException("zip 데이터가 없습니다. 사카츠쿠 한글패치 파일이 아닙니다.");
        }

        // baseDir 안의 전체 경로. baseDir 밖을 가리키면 null
        private static string Inside(string baseDir, string relative)
        {
            // A trailing separator is forced onto root so that a sibling folder such as data2 does
            // not pass the prefix test for data.
            var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, relative));
            // The comparison ignores case, as Windows paths do; the length check also rejects a
            // path that resolves to the root itself.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length ? full : null;
        }

        private static string ReadText(ZipArchiveEntry entry)
        {
            using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        private static byte[] ReadBytes(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Produces lowercase hex to match the lowercased manifest hashes it is compared with.
        /// </summary>
        private static string Hex(byte[] hash)
        {
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
