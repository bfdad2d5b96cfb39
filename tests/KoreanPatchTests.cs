/*
 * Tests installing a text patch delivered as an exe with a zip appended. The zip's manifest lists
 * each game file with its target size and hash and one or more source variants. Each variant has
 * its own hash and an XOR payload. Install XORs the matching disc file with the payload into
 * KoreanPatch.Dir. The game gets that folder as PS3_USRDIR_OVERLAY only when the KoreanPatch
 * setting is on and safe mode is off.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace SakatsukuLauncher.Tests
{
    public class KoreanPatchTests
    {
        /// <summary>
        /// Source is 10 bytes and Target is 12, so the payload must cover bytes past the end of the
        /// source.
        /// </summary>
        static readonly byte[] Source = Encoding.ASCII.GetBytes("JAPANESE!!");
        static readonly byte[] Target = Encoding.ASCII.GetBytes("KOREAN TEXT!");

        static string Sha(byte[] bytes)
        {
            // Lowercase hex SHA-256 of the bytes.
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        // exe 앞부분 뒤에 zip(manifest.json + xor payload)을 붙인 한글패치 파일
        static string PatchExe(Port port, string format, string path, byte[] source)
        {
            // Each payload byte is the target XOR source. Past the source's end the source byte
            // counts as 0, so the last two target bytes are stored as they are.
            var payload = Target.Select((b, i) => (byte)(b ^ (i < source.Length ? source[i] : 0))).ToArray();
            // target_sha256 is written upper-case while the variant hash is lower-case, so a
            // passing install exercises both cases.
            string manifest = "{\"format\":\"" + format + "\",\"version\":\"1.2\",\"files\":[{\"path\":\"" + path + "\",\"target_size\":" + Target.Length +
                ",\"target_sha256\":\"" + Sha(Target).ToUpperInvariant() + "\",\"variants\":[{\"sha256\":\"" + Sha(source) + "\",\"payload\":\"payload/a.xor\"}]}]}";
            var zip = new MemoryStream();
            // leaveOpen is true so the MemoryStream can still be read. Disposing the archive is
            // what writes the zip's central directory.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var entry in new[] { Tuple.Create("manifest.json", Encoding.UTF8.GetBytes(manifest)), Tuple.Create("payload/a.xor", payload) })
                    using (var stream = archive.CreateEntry(entry.Item1).Open()) stream.Write(entry.Item2, 0, entry.Item2.Length);
            }
            // The zip sits behind "MZ" and 300 zero bytes, so the patch has to be found after an
            // exe-like prefix.
            return port.Write("Korean_Patch.exe", Port.Concat(Encoding.ASCII.GetBytes("MZ"), new byte[300], zip.ToArray()));
        }

        static string ModFile(Port port)
        {
            // The manifest path "text/a.bin" is installed under data\text inside the patch folder.
            return Path.Combine(KoreanPatch.Dir(port.Launcher), "data", "text", "a.bin");
        }

        [Fact]
        public void InstallWritesTheXorResultAndTheGameGetsTheOverlay()
        {
            using (var port = new Port())
            {
                port.Write(@"game\dev_bdvd\PS3_GAME\USRDIR\data\text\a.bin", Source);
                Assert.Equal("한글패치 v1.2, 파일 1개", KoreanPatch.Install(port.Launcher, PatchExe(port, "sakatsuku-xor-v2", "text/a.bin", Source)));
                Assert.Equal(Target, File.ReadAllBytes(ModFile(port)));
                Assert.True(KoreanPatch.Installed(port.Launcher));
                Assert.StartsWith("한글패치 v1.2, 파일 1개 (Korean_Patch.exe, ", KoreanPatch.Info(port.Launcher));

                // Installing alone sets no overlay. The variable appears only after the
                // KoreanPatch setting is turned on, and safe mode drops it again.
                Assert.Null(Settings.Environment(port.Launcher, false)["PS3_USRDIR_OVERLAY"]);
                port.Launcher.SetSetting("KoreanPatch", "1");
                Assert.Equal(KoreanPatch.Dir(port.Launcher), Settings.Environment(port.Launcher, false)["PS3_USRDIR_OVERLAY"]);
                Assert.Null(Settings.Environment(port.Launcher, true)["PS3_USRDIR_OVERLAY"]);

                KoreanPatch.Remove(port.Launcher);
                Assert.False(KoreanPatch.Installed(port.Launcher));
                Assert.False(Directory.Exists(KoreanPatch.Dir(port.Launcher)));
            }
        }

        /// <summary>
        /// The three ways to fail are an unknown format, a path that climbs out of the data folder,
        /// and a source whose hash matches no variant.
        /// </summary>
        [Theory]
        [InlineData("sakatsuku-xor-v1", "text/a.bin", true)]
        [InlineData("sakatsuku-xor-v2", "../../outside.bin", true)]
        [InlineData("sakatsuku-xor-v2", "text/a.bin", false)]
        public void AFailedInstallLeavesTheInstalledModAsItWas(string format, string path, bool knownSource)
        {
            using (var port = new Port())
            {
                port.Write(@"game\dev_bdvd\PS3_GAME\USRDIR\data\text\a.bin", Source);
                // 밖을 가리키는 경로에도 원본이 있어, 경로 검사만이 설치를 막는다
                port.Write(@"game\dev_bdvd\PS3_GAME\outside.bin", Source);
                // A good patch is installed first, so each failure can be checked against an
                // existing mod.
                KoreanPatch.Install(port.Launcher, PatchExe(port, "sakatsuku-xor-v2", "text/a.bin", Source));
                string bad = PatchExe(port, format, path, knownSource ? Source : Encoding.ASCII.GetBytes("OTHER"));
                Assert.Throws<InvalidDataException>(() => KoreanPatch.Install(port.Launcher, bad));
                Assert.Equal(Target, File.ReadAllBytes(ModFile(port)));
                Assert.True(KoreanPatch.Installed(port.Launcher));
                // A failed install leaves no ".new" staging folder behind.
                Assert.False(Directory.Exists(KoreanPatch.Dir(port.Launcher) + ".new"));
                Assert.False(File.Exists(Path.Combine(port.Dir, "game", "mods", "outside.bin")));
            }
        }
    }
}
