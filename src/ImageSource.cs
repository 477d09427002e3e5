using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Imiji
{
    /// <summary>
    /// 사진 묶음 — 한 폴더의 사진들 또는 만화 압축 파일 안의 그림들. 장마다 이름 순서로 번호가 붙는다.
    /// Render, GetInfo, GetAnimation and LoadFull run on several worker threads at once; each call
    /// opens its own stream through OpenPage.
    /// </summary>
    internal abstract class ImageSource : IPageSource
    {
        private static readonly string[] ImageExts =
            { ".jpg", ".jpeg", ".jfif", ".png", ".gif", ".bmp", ".tif", ".tiff", ".webp", ".heic", ".heif", ".avif", ".ico" };

        /// <summary>장마다 전체 경로 또는 압축 안의 이름 (이름 순서).</summary>
        protected string[] Names = new string[0];
        private int[] _pw = new int[0], _ph = new int[0];

        public static bool IsImage(string path) => ImageExts.Contains(Ext(path));

        public static bool IsArchive(string path) => Ext(path) == ".zip" || Ext(path) == ".cbz";

        private static string Ext(string path) => (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();

        /// <summary>
        /// 사람이 보는 이름 순서 — 숫자는 값으로 ("2"가 "10"보다 앞), 나머지는 대소문자 없이.
        /// </summary>
        public static int CompareNames(string a, string b)
        {
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (IsDigit(a[i]) && IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && IsDigit(a[i])) i++;
                    while (j < b.Length && IsDigit(b[j])) j++;
                    // Leading zeros are dropped, so a longer run of digits is the larger number
                    // and runs of the same length compare digit by digit.
                    string x = a.Substring(si, i - si).TrimStart('0'), y = b.Substring(sj, j - sj).TrimStart('0');
                    int c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            int r = (a.Length - i).CompareTo(b.Length - j);
            // Names equal by these rules ("01" and "1", "A" and "a") still get a fixed order.
            return r != 0 ? r : string.CompareOrdinal(a, b);
        }

        private static bool IsDigit(char c) => c >= '0' && c <= '9';

        /// <summary>장 이름들을 정렬해 두고 그림마다 픽셀 크기를 읽는다 (머리만 읽음).</summary>
        protected void SetPages(IEnumerable<string> names)
        {
            var list = names.ToList();
            list.Sort(CompareNames);
            Names = list.ToArray();
            _pw = new int[Names.Length];
            _ph = new int[Names.Length];
        }

        /// <summary>
        /// Reads every picture's pixel size from its header, off the UI thread (the constructors run
        /// in Task.Run), so PageSize never touches the disk. A picture Windows cannot decode keeps 0 × 0.
        /// </summary>
        protected void ReadSizes()
        {
            for (int i = 0; i < Names.Length; i++)
            {
                try { ReadSize(i); }
                catch { }
            }
        }

        private void ReadSize(int index)
        {
            using (Stream s = OpenPage(index))
            {
                BitmapFrame f = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                _pw[index] = f.PixelWidth;
                _ph[index] = f.PixelHeight;
            }
        }

        /// <summary>그림 파일의 내용을 읽는 새 스트림 (앞뒤로 옮길 수 있어야 한다).</summary>
        protected abstract Stream OpenPage(int index);
        protected abstract DateTime Modified(int index);

        public int PageCount => Names.Length;

        public string PageName(int index) => Path.GetFileName(Names[index]);

        public bool HasText => false;

        /// <summary>포인트 단위 — 픽셀 × 72 / 96, 그래서 100%에서 한 픽셀이 화면 한 칸.</summary>
        public Size PageSize(int index) => new Size(_pw[index] * 72.0 / 96.0, _ph[index] * 72.0 / 96.0);

        public abstract string SourceName { get; }
        public abstract string OutputFolder { get; }
        public abstract void Dispose();

        /// <summary>
        /// pixelWidth is the width after turning, so an odd number of quarter turns decodes to that
        /// height instead; the picture is decoded at that size, never larger than it is.
        /// </summary>
        public BitmapSource Render(int index, int pixelWidth, int rotate, bool printing)
        {
            bool odd = rotate % 2 == 1;
            int have = odd ? _ph[index] : _pw[index];
            int want = have > 0 ? Math.Min(pixelWidth, have) : pixelWidth;
            BitmapSource bmp = Decode(index, odd ? 0 : want, odd ? want : 0);
            return Turn(bmp, rotate);
        }

        public BitmapSource LoadFull(int index) => Decode(index, 0, 0);

        private BitmapSource Decode(int index, int width, int height)
        {
            using (Stream s = OpenPage(index))
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = s;
                if (width > 0) bi.DecodePixelWidth = width;
                if (height > 0) bi.DecodePixelHeight = height;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
        }

        private static BitmapSource Turn(BitmapSource bmp, int rotate)
        {
            if (rotate % 4 == 0) return bmp;
            var t = new TransformedBitmap(bmp, new RotateTransform(90 * (rotate % 4)));
            t.Freeze();
            return t;
        }

        /// <summary>
        /// 움직이는 GIF면 장면마다 온전한 그림으로 합친 것과 머무는 시간. 그 밖에는 null.
        /// Each GIF frame covers only its own rectangle at an offset; its disposal says what the
        /// next frame starts from (1 keep, 2 clear the rectangle, 3 go back to before the frame).
        /// </summary>
        public AnimFrames GetAnimation(int index, int rotate)
        {
            if (Ext(Names[index]) != ".gif") return null;
            GifBitmapDecoder dec;
            using (Stream s = OpenPage(index))
                dec = new GifBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (dec.Frames.Count < 2) return null;

            int w = Query(dec.Metadata, "/logscrdesc/Width", dec.Frames[0].PixelWidth);
            int h = Query(dec.Metadata, "/logscrdesc/Height", dec.Frames[0].PixelHeight);
            var canvas = new byte[w * h * 4];
            var anim = new AnimFrames();
            foreach (BitmapFrame f in dec.Frames)
            {
                var m = f.Metadata as BitmapMetadata;
                int x = Query(m, "/imgdesc/Left", 0), y = Query(m, "/imgdesc/Top", 0);
                int disposal = Query(m, "/grctlext/Disposal", 0), delay = Query(m, "/grctlext/Delay", 0);
                byte[] before = disposal == 3 ? (byte[])canvas.Clone() : null;

                var px = new FormatConvertedBitmap(f, PixelFormats.Bgra32, null, 0);
                int fw = px.PixelWidth, fh = px.PixelHeight;
                var buf = new byte[fw * fh * 4];
                px.CopyPixels(buf, fw * 4, 0);
                // Transparent pixels of the frame leave what is underneath.
                for (int r = 0; r < fh && y + r < h; r++)
                    for (int c = 0; c < fw && x + c < w; c++)
                    {
                        int from = (r * fw + c) * 4;
                        if (buf[from + 3] != 0) Buffer.BlockCopy(buf, from, canvas, ((y + r) * w + x + c) * 4, 4);
                    }

                BitmapSource shot = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, canvas, w * 4);
                shot.Freeze();
                anim.Frames.Add(Turn(shot, rotate));
                // GIF delays are in hundredths of a second; 0 plays as 100 ms, as browsers do.
                anim.Delays.Add(TimeSpan.FromMilliseconds(delay == 0 ? 100 : delay * 10));

                if (disposal == 2)
                    for (int r = y; r < Math.Min(h, y + fh); r++)
                        Array.Clear(canvas, (r * w + x) * 4, Math.Max(0, Math.Min(fw, w - x)) * 4);
                else if (before != null) canvas = before;
            }
            return anim;
        }

        private static int Query(BitmapMetadata m, string query, int fallback)
        {
            try
            {
                object v = m?.GetQuery(query);
                return v == null ? fallback : Convert.ToInt32(v);
            }
            catch { return fallback; }
        }

        /// <summary>정보 창의 줄들 — 파일 정보, 그리고 사진에 들어 있으면 촬영 정보. 값이 null인 줄은 제목.</summary>
        public List<KeyValuePair<string, string>> GetInfo(int index)
        {
            var rows = new List<KeyValuePair<string, string>>();
            using (Stream s = OpenPage(index))
            {
                long bytes = s.Length;
                BitmapFrame f = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                rows.Add(Row("파일 정보", null));
                rows.Add(Row("이름", PageName(index)));
                rows.Add(Row("크기", f.PixelWidth + " × " + f.PixelHeight + " 픽셀"));
                rows.Add(Row("용량", EditDialog.SizeText(bytes)));
                rows.Add(Row("고친 날", Modified(index).ToString("yyyy-MM-dd HH:mm")));

                var shot = new List<KeyValuePair<string, string>>();
                var m = f.Metadata as BitmapMetadata;
                string maker = Try(() => m.CameraManufacturer), model = Try(() => m.CameraModel);
                // Many cameras repeat the maker in the model name ("Canon Canon EOS R5").
                string camera = model != null && maker != null && model.StartsWith(maker, StringComparison.OrdinalIgnoreCase)
                    ? model : ((maker ?? "") + " " + (model ?? "")).Trim();
                if (camera.Length > 0) shot.Add(Row("카메라", camera));
                string taken = Try(() => m.DateTaken);
                if (taken != null) shot.Add(Row("찍은 날", taken));
                // EXIF exposure time and f-number are rationals: numerator in the low 32 bits.
                ulong exp = Rational(m, 33434), fn = Rational(m, 33437);
                if (exp != 0 && (exp >> 32) != 0)
                {
                    double sec = (double)(uint)exp / (exp >> 32);
                    shot.Add(Row("노출", sec < 1 ? "1/" + Math.Round(1 / sec) + "초" : sec.ToString("0.#") + "초"));
                }
                if (fn != 0 && (fn >> 32) != 0) shot.Add(Row("조리개", "f/" + ((double)(uint)fn / (fn >> 32)).ToString("0.#")));
                int iso = Query(m, "/app1/ifd/exif/{ushort=34855}", 0);
                if (iso > 0) shot.Add(Row("ISO", iso.ToString()));
                if (shot.Count > 0)
                {
                    rows.Add(Row("촬영 정보", null));
                    rows.AddRange(shot);
                }
            }
            return rows;
        }

        private static ulong Rational(BitmapMetadata m, int tag)
        {
            try { return Convert.ToUInt64(m?.GetQuery("/app1/ifd/exif/{ushort=" + tag + "}") ?? 0UL); }
            catch { return 0; }
        }

        private static string Try(Func<string> get)
        {
            try { string v = get(); return string.IsNullOrWhiteSpace(v) ? null : v.Trim(); }
            catch { return null; }
        }

        private static KeyValuePair<string, string> Row(string key, string value) => new KeyValuePair<string, string>(key, value);
    }
}
