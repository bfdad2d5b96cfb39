/*
 * Turns a game's exit code and its log text into a title, a detail line, a piece of advice and a
 * flag saying whether safe settings may help. Of checks the log for known patterns first and then
 * the exit code read as an unsigned status, and returns the first case that matches in a fixed
 * order, so a log match wins over the code. LastError supplies the detail from the most recent
 * error-like log line, or a given fallback.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace SakatsukuLauncher
{
    // 게임 종료 코드와 로그를 사람 말로 바꾼다
    public class Diagnosis
    {
        public string Title;
        public string Detail;
        public string Advice;
        /// <summary>
        /// Set by each branch of Of: true for the graphics, memory, high-status and generic cases,
        /// false for the ELF, DLL and forced-termination cases.
        /// </summary>
        public bool SafeModeHelps;

        private static Diagnosis Make(string title, string detail, string advice, bool safeModeHelps)
        {
            return new Diagnosis { Title = title, Detail = detail, Advice = advice, SafeModeHelps = safeModeHelps };
        }

        /// <summary>
        /// Returns null for code 0 before looking at the log. Branch order decides ties: a log
        /// containing bad_alloc with code 1 reports memory, not forced termination.
        /// </summary>
        public static Diagnosis Of(int code, string log)
        {
            var text = log ?? "";
            // Reinterprets the signed code as unsigned so it can be compared and printed as hex,
            // e.g. -1 becomes 0xFFFFFFFF.
            var status = unchecked((uint)code);
            if (code == 0) return null;

            if (Regex.IsMatch(text, "cannot open ELF|failed to load ELF|ELF load failed|not an ELF", RegexOptions.IgnoreCase))
                return Make("EBOOT.ELF를 읽지 못했습니다", LastError(text, "game\\EBOOT.ELF가 손상되었거나 1.03 ELF가 아닙니다."),
                    "PORT_1.03_RUNTIME.md대로 1.03 ELF를 다시 넣어 주세요.", false);

            if (Regex.IsMatch(text, "DXGI_ERROR|DEVICE_REMOVED|DEVICE_HUNG|device removed|D3D12CreateDevice", RegexOptions.IgnoreCase))
                return Make("그래픽카드 오류로 끝났습니다", LastError(text, "그래픽 드라이버가 응답하지 않았습니다."),
                    "그래픽 드라이버를 최신으로 업데이트하고, 안전 설정(원래 30fps, 정점 캐시 끔)으로 실행해 보세요.", true);

            if (text.Contains("bad_alloc") || status == 0xC0000017)
                return Make("메모리가 부족했습니다", "게임이 메모리를 더 받지 못했습니다.",
                    "다른 프로그램을 닫고, 설정에서 정점 캐시 용량을 줄이거나 꺼 보세요.", true);

            if (status == 0xC0000135 || status == 0xC0000139 || status == 0xC000007B)
                return Make("필요한 DLL이 없습니다", "게임 폴더의 DLL(SDL2.dll 등)을 찾지 못했습니다 (0x" + status.ToString("X8") + ").",
                    "build_release.bat로 다시 빌드해 build-release 폴더에 DLL이 있는지 확인해 주세요.", false);

            if (status == 0xFFFFFFFF || code == 1)
                return Make("게임이 강제로 종료되었습니다", "작업 관리자 등 밖에서 게임을 끝냈습니다 (종료 코드 " + code + ").",
                    "직접 끄신 것이 아니라면 로그를 확인해 주세요.", false);

            // Catches every remaining code at or above 0xC0000000 that no earlier branch claimed;
            // only 0xC0000005 gets the extra note.
            if (status >= 0xC0000000)
                return Make("게임이 오류로 멈췄습니다", "종료 코드 0x" + status.ToString("X8") + (status == 0xC0000005 ? " (메모리 접근 오류)" : ""),
                    "안전 설정(원래 30fps, 정점 캐시 끔)으로 다시 실행해 보세요. 계속되면 로그를 함께 알려 주세요.", true);

            // Fallback for any other non-zero code; with no error-like line in the log the detail
            // is just the code number.
            return Make("게임이 오류로 끝났습니다", LastError(text, "종료 코드 " + code),
                "로그에서 마지막 오류를 확인해 주세요. 안전 설정으로 다시 실행해 볼 수 있습니다.", true);
        }

        /// <summary>
        /// Splits on '\n' and trims each line, which also removes a trailing '\r'. It returns the
        /// last line containing error, fatal or fail in any case. Lines starting with '#', such as
        /// the '# exit code:' lines that Logs reads, are skipped.
        /// </summary>
        private static string LastError(string text, string fallback)
        {
            var lines = text.Split('\n');
            var hit = lines.Select(l => l.Trim()).LastOrDefault(l => Regex.IsMatch(l, "error|fatal|fail", RegexOptions.IgnoreCase) && !l.StartsWith("#"));
            return hit ?? fallback;
        }
    }
}
