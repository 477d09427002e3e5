/*
 * Wraps Windows OCR for the host: finding and matching recognizer languages, installing language
 * capabilities through an elevated PowerShell run, and reading one BGRA image into text plus word
 * boxes. OcrRunner drives recognition over a page list on a worker thread. It reads the engine's
 * size limit once, renders and recognizes each page with the chosen tag, and tidies its text. Join
 * then stitches the page results into one string. Catalog and HasKorean both go through Languages,
 * so an unusable OCR component shows up as nothing installed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Imiji
{
    /// <summary>
    /// The sole gate to Windows OCR. Each call into the WinRT OCR types lives in a
    /// method tagged NoInlining and wrapped in try/catch, so the host always starts,
    /// with whatever features work on this PC.
    /// </summary>
    internal static class WinOcr
    {
        /// <summary>설치된 인식 언어 태그·표시 이름 목록. 실패하면 빈 목록.</summary>
        public static List<KeyValuePair<string, string>> Languages()
        {
            // Any exception, including one from reaching the OCR types, yields an empty list.
            try { return LanguagesCore(); }
            catch { return new List<KeyValuePair<string, string>>(); }
        }

        /// <summary>Windows OCR 구성요소가 이 PC에 있는지 — 있어야 기능이 뜬다.</summary>
        public static bool Supported()
        {
            try { return SupportedCore(); }
            catch { return false; }
        }

        /// <summary>
        /// NoInlining keeps the OcrEngine reference in its own method, so a failure to resolve that
        /// type surfaces when this method is called, inside the caller's try, and not while the
        /// caller itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SupportedCore()
        {
            return OcrEngine.MaxImageDimension != 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<KeyValuePair<string, string>> LanguagesCore()
        {
            var list = new List<KeyValuePair<string, string>>();
            // The key keeps the engine's own tag, which Matches later compares with the Known
            // tags; the value is the NiceName label.
            foreach (var lang in OcrEngine.AvailableRecognizerLanguages)
                list.Add(new KeyValuePair<string, string>(lang.LanguageTag,
                    NiceName(lang.LanguageTag, lang.DisplayName)));
            return list;
        }

        /// <summary>표가 찾는 언어들의 설치 상태.</summary>
        public static List<OcrLangInfo> Catalog()
        {
            var have = Languages();
            var list = new List<OcrLangInfo>();
            // One entry per Known row, in table order; a single bare en recognizer marks both the
            // en-US and en-GB rows installed.
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                string tag = Known[i, 0];
                bool installed = false;
                foreach (var h in have) if (Matches(h.Key, tag)) installed = true;
                list.Add(new OcrLangInfo { Tag = tag, Name = Known[i, 1], Installed = installed });
            }
            return list;
        }

        /// <summary>한국어(ko-KR) OCR이 설치돼 있는가.</summary>
        public static bool HasKorean()
        {
            foreach (var h in Languages())
                if (Matches(h.Key, "ko-KR")) return true;
            return false;
        }

        /// <summary>
        /// 설치된 recognizer 태그가 찾는 태그와 같은 언어인가 — 결과를 믿는 기준.
        /// 중국어가 Hans·Hant 두 갈래라 단순 부분 문자열로는 서로를 놓친다.
        /// </summary>
        private static bool Matches(string installed, string tag)
        {
            // Both sides are lowered, so the comparison ignores case; a null installed tag is
            // treated as empty.
            string h = (installed ?? "").ToLowerInvariant();
            string t = tag.ToLowerInvariant();
            if (h == t) return true;
            // Simplified rows accept any zh-Hans tag, such as zh-Hans-CN, as well as a literal
            // zh-CN.
            if (t == "zh-cn") return h.StartsWith("zh-hans") || h == "zh-cn";
            // Traditional rows need exact variants: zh-Hant matches zh-TW but not zh-HK, and
            // zh-Hant-HK matches only zh-HK.
            if (t == "zh-tw") return h == "zh-tw" || h == "zh-hant" || h == "zh-hant-tw";
            if (t == "zh-hk") return h == "zh-hk" || h == "zh-hant-hk";
            // A regional installed tag never covers a different region: installed en-GB does not
            // match en-US.
            return h.IndexOf('-') < 0 && t.StartsWith(h + "-"); // ja가 ja-JP를 덮는다
        }

        /// <summary>
        /// 언어 성분을 설치한다(인터넷 필요). Windows의 Add-WindowsCapability를 쓴다.
        /// 관리자 권한을 요청하므로 승인창이 한 번 뜬다. 태그마다 결과(성공/실패 사유)를 돌려준다.
        /// </summary>
        public static Task<List<Tuple<string, bool, string>>> InstallAsync(IList<string> tags)
        {
            return Task.Run(() =>
            {
                // With shell execute, output cannot be redirected, so results come back through a
                // uniquely named temp file.
                string log = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "imiji-ocr-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt");
                var ps = new System.Text.StringBuilder();
                // Stop turns non-terminating errors into exceptions, so the per-tag catch sees
                // each failure.
                ps.Append("$ErrorActionPreference='Stop'; $out=@(); ");
                ps.Append("foreach($t in @(");
                // Tags are stripped to letters, digits and hyphens before quoting; example:
                // zh-Hans_CN becomes zh-HansCN.
                for (int i = 0; i < tags.Count; i++)
                    ps.Append(i > 0 ? "," : "").Append("'")
                        .Append(System.Text.RegularExpressions.Regex.Replace(tags[i] ?? "", "[^A-Za-z0-9-]", ""))
                        .Append("'");
                ps.Append(")){ try { Add-WindowsCapability -Online -Name ('Language.OCR~~~' + $t + '~0.0.1.0') | Out-Null; $out += ($t + '|ok|') } ");
                // Whitespace runs in the error are collapsed to single spaces, so a multi-line
                // message stays on one result line.
                ps.Append("catch { $out += ($t + '|fail|' + ($_.Exception.Message -replace '\\s+',' ')) } }; ");
                // Inner single quotes are doubled, which is PowerShell's escape inside
                // single-quoted strings.
                ps.Append("$out | Set-Content -LiteralPath '").Append(log.Replace("'", "''")).Append("' -Encoding UTF8");
                // -EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
                // gives, and no quoting of the script on the command line is needed.
                string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(ps.ToString()));
                // The runas verb with shell execute asks Windows for elevation, so one consent
                // prompt appears.
                var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                };
                try
                {
                    System.Diagnostics.Process p;
                    // Native error 1223 is what a declined elevation prompt yields; it becomes
                    // OperationCanceledException, while other start failures pass through
                    // unchanged.
                    try { p = System.Diagnostics.Process.Start(psi); }
                    catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
                        { throw new OperationCanceledException("관리자 확인을 취소했습니다."); }
                    if (p == null) throw new InvalidOperationException("설치 도구를 시작하지 못했습니다.");
                    using (p) p.WaitForExit();
                    // The exit code is not checked; each tag's outcome is read only from the log.
                    if (!System.IO.File.Exists(log)) throw new InvalidOperationException("설치 결과를 받지 못했습니다.");
                    var result = new List<Tuple<string, bool, string>>();
                    foreach (string line in System.IO.File.ReadAllLines(log, System.Text.Encoding.UTF8))
                    {
                        // A limit of three parts keeps any | inside an error message in the
                        // message.
                        var parts = line.Split(new[] { '|' }, 3);
                        // Lines with fewer than two fields are dropped; example: "ja-JP|ok|" gives
                        // (ja-JP, true, "").
                        if (parts.Length >= 2)
                            result.Add(Tuple.Create(parts[0], parts[1] == "ok", parts.Length > 2 ? parts[2] : ""));
                    }
                    return result;
                }
                finally
                {
                    // The log is removed on success and on exception alike, and a failed delete is
                    // swallowed so it cannot replace the real outcome.
                    try { if (System.IO.File.Exists(log)) System.IO.File.Delete(log); } catch { }
                }
            });
        }

        /// <summary>언어 태그 → 표시 이름. 모르는 태그는 태그 그대로.</summary>
        public static string NameOf(string tag)
        {
            // Only exact, case-insensitive Known tags match here, unlike NiceName, which also
            // resolves bare and script tags.
            for (int i = 0; i < Known.GetLength(0); i++)
                if (string.Equals(Known[i, 0], tag, StringComparison.OrdinalIgnoreCase))
                    return Known[i, 1];
            return tag;
        }

        /// <summary>
        /// 운영체제가 인식할 수 있는 최대 가로·세로 픽셀. 읽지 못하면 4000.
        /// </summary>
        public static int MaxSide()
        {
            try { return MaxSideCore(); }
            catch { return 4000; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int MaxSideCore()
        {
            return (int)OcrEngine.MaxImageDimension;
        }

        /// <summary>이미지 한 장에서 글자를 읽는다. 언어 엔진을 만들지 못하면 예외.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static async Task<OcrPageResult> RecognizeAsync(OcrImage img, string tag)
        {
            // TryCreateFromLanguage returns null when no recognizer for the tag is present, and
            // that null is turned into an exception naming the tag.
            var engine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(tag));
            if (engine == null) throw new InvalidOperationException("Windows OCR을 '" + tag + "' 언어로 시작하지 못했습니다.");
            // The buffer is read as Width×Height premultiplied BGRA pixels and copied into a
            // SoftwareBitmap that is disposed after recognition.
            using (var bmp = SoftwareBitmap.CreateCopyFromBuffer(img.Bgra.AsBuffer(),
                       BitmapPixelFormat.Bgra8, img.Width, img.Height, BitmapAlphaMode.Premultiplied))
            {
                var r = await engine.RecognizeAsync(bmp).AsTask().ConfigureAwait(false);
                var res = new OcrPageResult { ImageWidth = img.Width, ImageHeight = img.Height };
                var text = new System.Text.StringBuilder();
                foreach (OcrLine line in r.Lines)
                {
                    text.AppendLine(line.Text);
                    var words = line.Words;
                    // lineStart marks where this line's words begin, so the check below can tell
                    // whether any of them was kept.
                    int lineStart = res.Words.Count;
                    for (int i = 0; i < words.Count; i++)
                    {
                        var b = words[i].BoundingRect;
                        // 그림에서 읽힌 조각의 상자가 0·음수 크기로 오는 일이 있으면 화면이 빈 막대로 그려진다
                        if (string.IsNullOrWhiteSpace(words[i].Text) || b.Width <= 0 || b.Height <= 0) continue;
                        res.Words.Add(new OcrWord
                        {
                            Text = words[i].Text, X = b.X, Y = b.Y, W = b.Width, H = b.Height,
                            LineEnd = i == words.Count - 1
                        });
                    }
                    // When the line's last word was skipped, the last kept word ends the line, so
                    // the line does not merge into the next one.
                    if (res.Words.Count > lineStart)
                    {
                        // Example: a line with "Total" and a blank piece keeps only "Total", whose
                        // LineEnd starts false and is set true here; the word is stored back at
                        // its index.
                        var last = res.Words[res.Words.Count - 1];
                        last.LineEnd = true;
                        res.Words[res.Words.Count - 1] = last;
                    }
                }
                // The text comes from whole OCR lines, so it can hold pieces that were left out of
                // Words.
                res.Text = text.ToString();
                return res;
            }
        }

        /// <summary>인식기 언어 태그(zh-Hans-CN 등)를 보기 이름으로.</summary>
        private static string NiceName(string tag, string display)
        {
            // Prefix checks come first so each Korean, Japanese or Chinese variant gets one fixed
            // name; zh-Hans-CN and zh-CN both give 중국어(간체).
            string t = (tag ?? "").ToLowerInvariant();
            if (t.StartsWith("ko")) return "한국어";
            if (t == "en" || t.StartsWith("en-us")) return "영어";
            if (t.StartsWith("en-gb")) return "영어(영국)";
            if (t.StartsWith("ja")) return "일본어";
            if (t.StartsWith("zh-hans") || t == "zh-cn") return "중국어(간체)";
            if (t.StartsWith("zh-hant") || t == "zh-tw") return "중국어(번체)";
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                string k = Known[i, 0].ToLowerInvariant();
                // A bare tag takes the first Known row of its language; example: fr resolves to
                // the fr-FR row, which comes before fr-CA.
                if (k == t || (t.IndexOf('-') < 0 && k.StartsWith(t + "-"))) return Known[i, 1];
            }
            // Tags that fit nothing, such as en-CA, fall back to the engine's display name, or to
            // the tag when that is empty.
            return string.IsNullOrEmpty(display) ? tag : display;
        }

        /// <summary>
        /// 표가 찾는 언어 — 태그, 보기 이름.
        /// </summary>
        private static readonly string[,] Known = {
            {"ko-KR", "한국어"},
            {"en-US", "영어(미국)"}, {"en-GB", "영어(영국)"},
            {"ja-JP", "일본어"},
            {"zh-CN", "중국어(간체)"}, {"zh-TW", "중국어(번체)"}, {"zh-HK", "중국어(홍콩)"},
            {"de-DE", "독일어"}, {"fr-FR", "프랑스어"}, {"fr-CA", "프랑스어(캐나다)"},
            {"es-ES", "스페인어"}, {"es-MX", "스페인어(멕시코)"}, {"it-IT", "이탈리아어"},
            {"pt-BR", "포르투갈어(브라질)"}, {"pt-PT", "포르투갈어"}, {"ru-RU", "러시아어"},
            {"ar-SA", "아랍어"}, {"tr-TR", "터키어"}, {"nl-NL", "네덜란드어"},
            {"pl-PL", "폴란드어"}, {"sv-SE", "스웨덴어"}, {"da-DK", "덴마크어"},
            {"nb-NO", "노르웨이어"}, {"fi-FI", "핀란드어"}, {"cs-CZ", "체코어"},
            {"sk-SK", "슬로바키아어"}, {"hu-HU", "헝가리어"}, {"ro-RO", "루마니아어"},
            {"el-GR", "그리스어"}, {"bg-BG", "불가리아어"}, {"hr-HR", "크로아티아어"},
            {"sl-SI", "슬로베니아어"}, {"sr-LATN-RS", "세르비아어(라틴)"},
            {"sr-CYRL-RS", "세르비아어(키릴)"}, {"bs-LATN-BA", "보스니아어"}
        };
    }

    internal static class OcrRunner
    {
        /// <summary>
        /// 쪽들의 글자를 읽는다 — 쪽마다 원본을 그 크기로 새로 그려 OCR 입력 한계에
        /// 맞게 낮춰 읽히고, 쪽 번호를 붙인다. 진행과 취소 지원.
        /// </summary>
        public static Task<List<OcrPageResult>> RunAsync(
            ImageSource doc, IList<int> pages, string tag,
            Action<int, int> progress, System.Threading.CancellationToken ct)
        {
            // A token that is already canceled keeps the loop from starting at all; otherwise
            // cancellation takes effect only between pages.
            return Task.Run(async () =>
            {
                var list = new List<OcrPageResult>();
                // The limit is read once per run and used as the downscale target for every page.
                int maxSide = WinOcr.MaxSide();
                for (int i = 0; i < pages.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Called on the worker thread; with three pages it reports (0,3), (1,3), (2,3)
                    // and finally (3,3).
                    progress(i, pages.Count);
                    // An exception from loading or reading one page ends the whole run, and the
                    // results gathered so far are not returned.
                    var r = await WinOcr.RecognizeAsync(OcrImage.From(doc.LoadFull(pages[i]), maxSide), tag)
                        .ConfigureAwait(false);
                    r.Page = pages[i];
                    r.Text = Tidy(r.Text);
                    list.Add(r);
                }
                progress(pages.Count, pages.Count);
                return list;
            }, ct);
        }

        /// <summary>쪽 결과를 한 문서로 잇는다 — 여러 장이면 구분선과 쪽 번호.</summary>
        public static string Join(IList<OcrPageResult> list)
        {
            var sb = new System.Text.StringBuilder();
            foreach (OcrPageResult r in list)
            {
                // Page holds the zero-based index, so page 0 gets the heading "──────── 1장
                // ────────".
                if (list.Count > 1) sb.AppendLine("──────── " + (r.Page + 1) + "장 ────────");
                sb.AppendLine(r.Text);
            }
            return sb.ToString().TrimEnd() + Environment.NewLine;
        }

        /// <summary>
        /// 읽은 글자의 빈 줄을 정리한다 — 연달은 빈 줄은 하나로 줄이고 앞·뒤는
        /// 모두 지운다. 글자 자체는 손대지 않는다.
        /// </summary>
        private static string Tidy(string s)
        {
            // Null or empty input and text that is all whitespace both end in the same
            // placeholder.
            if (string.IsNullOrEmpty(s)) return "(읽은 글자 없음)";
            // CRLF is normalized first, so no split line keeps a stray \r.
            string[] lines = s.Replace("\r\n", "\n").Split('\n');
            var sb = new System.Text.StringBuilder();
            int blanks = 0;
            foreach (string raw in lines)
            {
                // Trailing spaces are cut so a line of spaces counts as blank; leading indentation
                // stays.
                string line = raw.TrimEnd();
                if (line.Length == 0)
                {
                    // Example: lines "a", "", "", "b" become "a", "", "b".
                    if (++blanks > 1) continue;
                }
                else blanks = 0;
                sb.AppendLine(line);
            }
            // Trim drops the leading and trailing blank lines that the loop kept.
            string t = sb.ToString().Trim();
            return t.Length == 0 ? "(읽은 글자 없음)" : t;
        }
    }
}
