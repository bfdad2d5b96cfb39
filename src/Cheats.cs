using System.IO;
using System.Text;

namespace SakatsukuLauncher
{
    // 포트의 cheats 폴더: 게임이 쓰는 live 상태·표와, 런처가 쓰는 profile 폴더의 편집 파일
    public static class Cheats
    {
        public static string Dir(Launcher launcher)
        {
            return Path.Combine(launcher.Dir, "cheats");
        }

        public static string ProfileDir(Launcher launcher)
        {
            return Path.Combine(Dir(launcher), "profile");
        }

        public static string ProfileCaption(Launcher launcher)
        {
            return "고친 값은 " + ProfileDir(launcher) + " 폴더에 저장되고, 게임이 실행 중에 그 파일을 읽어 씁니다.";
        }

        /// <summary>
        /// The file's lines read as UTF-8; none when the file does not exist.
        /// </summary>
        public static string[] Lines(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path, Encoding.UTF8) : new string[0];
        }
    }
}
