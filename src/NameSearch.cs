using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SakatsukuLauncher
{
    // 일본어 이름을 영어(로마자)로 찾는다: 가나를 헵번식으로 읽어 비교한다.
    public static class NameSearch
    {
        // 히라가나 한 글자의 읽기. 가타카나는 히라가나로 바꿔 찾는다.
        static readonly Dictionary<char, string> Kana = Table(
            "あa いi うu えe おo かka きki くku けke こko がga ぎgi ぐgu げge ごgo " +
            "さsa しshi すsu せse そso ざza じji ずzu ぜze ぞzo たta ちchi つtsu てte とto " +
            "だda ぢji づzu でde どdo なna にni ぬnu ねne のno はha ひhi ふfu へhe ほho " +
            "ばba びbi ぶbu べbe ぼbo ぱpa ぴpi ぷpu ぺpe ぽpo まma みmi むmu めme もmo " +
            "やya ゆyu よyo らra りri るru れre ろro わwa ゐi ゑe をo んn ゔvu ゕka ゖke " +
            "ぁa ぃi ぅu ぇe ぉo ゃya ゅyu ょyo ゎwa");

        static Dictionary<char, string> Table(string pairs)
        {
            return pairs.Split(' ').ToDictionary(p => p[0], p => p.Substring(1));
        }

        /// <summary>
        /// True when the text has an ASCII letter and nothing but ASCII, so digits alone stay a
        /// number search.
        /// </summary>
        public static bool IsEnglish(string text)
        {
            return text.Any(c => c < 128 && char.IsLetter(c)) && text.All(c => c < 128);
        }

        /// <summary>
        /// The Hepburn reading of a kana name in lowercase; "" when the name has no kana or has a
        /// kanji.
        /// </summary>
        public static string Romaji(string name)
        {
            var result = new StringBuilder();
            int last = -1;          // 앞 글자 읽기가 시작한 곳. 작은 글자가 여기에 붙는다
            bool doubled = false;   // ッ: 다음 자음을 겹친다
            bool kana = false;
            foreach (char raw in name)
            {
                // 가타카나(ァ~ヶ)는 같은 자리의 히라가나로
                char c = raw >= '\u30A1' && raw <= '\u30F6' ? (char)(raw - 0x60) : raw;
                string reading;
                if (c == '\u30FC') { kana = true; continue; }   // ー: 늘임은 읽지 않는다
                if (c == '・' || char.IsWhiteSpace(c))
                {
                    if (result.Length > 0 && result[result.Length - 1] != ' ') result.Append(' ');
                    last = -1;
                    continue;
                }
                if ((c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF') || c == '々') return "";
                if (c == 'っ') { kana = doubled = true; continue; }
                if (!Kana.TryGetValue(c, out reading))
                {
                    if (c < 128 && char.IsLetterOrDigit(c)) { result.Append(char.ToLowerInvariant(c)); last = -1; }
                    continue;
                }
                kana = true;
                bool small = "ぁぃぅぇぉゃゅょゎ".IndexOf(c) >= 0;
                if (small && last >= 0)
                {
                    // キャ kya, シャ sha, ジャ ja, ファ fa, ティ ti, ヴァ va, ウィ wi
                    string before = result.ToString(last, result.Length - last);
                    string stem = before.Substring(0, before.Length - 1);
                    if (stem.Length == 0) stem = before == "u" ? "w" : before == "i" ? "y" : "";
                    string vowel = reading.Substring(reading.Length - 1);
                    bool y = reading[0] == 'y' && !Regex.IsMatch(stem, "(sh|ch|j)$");
                    result.Remove(last, result.Length - last);
                    result.Append(stem + (y ? "y" : "") + vowel);
                    continue;
                }
                if (doubled && "aiueon".IndexOf(reading[0]) < 0) result.Append(reading.StartsWith("ch") ? 't' : reading[0]);
                doubled = false;
                last = result.Length;
                result.Append(reading);
            }
            return kana ? result.ToString().Trim() : "";
        }

        // 비교용: 소문자 알파벳만, l은 r로
        static string Letters(string text)
        {
            return new string(text.ToLowerInvariant().Where(c => c >= 'a' && c <= 'z').Select(c => c == 'l' ? 'r' : c).ToArray());
        }

        // 0 = 처음부터 맞음, 1 = 한 낱말이 맞음, 2 = 어딘가에 있음, -1 = 없음
        static int Match(string text, string search)
        {
            string all = Letters(text);
            if (all.StartsWith(search, StringComparison.Ordinal)) return 0;
            if (Regex.Split(text.ToLowerInvariant(), "[^a-z]+").Any(w => Letters(w).StartsWith(search, StringComparison.Ordinal))) return 1;
            return all.Contains(search) ? 2 : -1;
        }

        /// <summary>
        /// -1 when neither the romaji of the name's part before its tag nor the whole name holds
        /// the search; otherwise 0 when it starts with it, 1 when a word of it does, 2 when it
        /// holds it anywhere.
        /// </summary>
        public static int Score(string name, string search)
        {
            string wanted = Letters(search);
            if (wanted.Length == 0) return -1;
            int tag = GameText.TagPos(name);
            int romaji = Match(Romaji(tag < 0 ? name : name.Substring(0, tag)), wanted), whole = Match(name, wanted);
            return romaji < 0 ? whole : whole < 0 ? romaji : Math.Min(romaji, whole);
        }
    }
}
