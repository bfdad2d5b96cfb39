using System;
using System.IO;

namespace SakatsukuLauncher.Tests
{
    // 테스트마다 새 포트 폴더 (임시 폴더)
    public sealed class Port : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "saka-test-" + Guid.NewGuid().ToString("N"));
        public readonly Launcher Launcher;

        public Port()
        {
            Directory.CreateDirectory(Dir);
            Launcher = new Launcher(Dir);
        }

        /// <summary>Writes bytes at a path relative to the port folder, making its folders.</summary>
        public string Write(string relative, byte[] bytes)
        {
            string path = Path.Combine(Dir, relative.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }
}
