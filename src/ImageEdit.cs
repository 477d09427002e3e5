using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Imiji
{
    /// <summary>
    /// 편집 · 판서 · PDF · 한꺼번에 변환이 함께 쓰는 그림 고치기와 파일 만들기.
    /// </summary>
    internal static class ImageEdit
    {
        /// <summary>고를 수 있는 저장 형식 (EditDialog.FormatLabels에서 "원래대로" 다음 순서).</summary>
        public static readonly string[] Formats = { "jpg", "png", "bmp", "tiff" };

        /// <summary>저장할 형식: 고른 형식, 아니면 원본 확장자의 형식 (WPF가 쓸 수 없는 형식은 jpg).</summary>
        public static string FormatFor(string name, EditOptions o)
        {
            if (o.Format != null) return o.Format;
            switch (Path.GetExtension(name)?.ToLowerInvariant())
            {
                case ".png": return "png";
                case ".gif": return "gif";
                case ".bmp": return "bmp";
                case ".tif":
                case ".tiff": return "tiff";
                // .jpg .jpeg .jfif, and webp heic heif avif ico, which WPF can read but not write.
                default: return "jpg";
            }
        }

        /// <summary>Apply가 그 크기의 그림으로 만들 픽셀 크기.</summary>
        public static Size ResultSize(Size picture, EditOptions o)
        {
            Plan(Px(picture.Width), Px(picture.Height), o, out _, out _, out int fw, out int fh);
            return new Size(fw, fh);
        }

        /// <summary>
        /// Apply와 ResultSize가 함께 쓰는 크기 계산이라 둘은 어긋나지 않습니다. tw × th는 돌리고 기울인
        /// 그림, 돌려주는 네모는 그 안에서 남길 곳, fw × fh는 만들 크기입니다.
        /// </summary>
        private static Int32Rect Plan(int pw, int ph, EditOptions o, out int tw, out int th, out int fw, out int fh)
        {
            int w = o.Rotate % 2 == 0 ? pw : ph, h = o.Rotate % 2 == 0 ? ph : pw;
            // A w × h picture tilted by the angle needs a w·cos + h·sin by w·sin + h·cos box to hold its
            // corners. With AngleCrop it is cut back instead by k, the largest scale at which a w × h
            // rectangle around the centre still lies inside the tilted picture.
            double a = o.Angle * Math.PI / 180, c = Math.Abs(Math.Cos(a)), s = Math.Abs(Math.Sin(a));
            double k = Math.Min(w / (w * c + h * s), h / (w * s + h * c));
            tw = Px(o.AngleCrop ? k * w : w * c + h * s);
            th = Px(o.AngleCrop ? k * h : w * s + h * c);

            var r = o.Crop ?? new Rect(0, 0, 1, 1);
            int x = Math.Min(tw - 1, Math.Max(0, (int)Math.Round(r.X * tw)));
            int y = Math.Min(th - 1, Math.Max(0, (int)Math.Round(r.Y * th)));
            int cw = Math.Max(1, Math.Min(tw, (int)Math.Round(r.Right * tw)) - x);
            int ch = Math.Max(1, Math.Min(th, (int)Math.Round(r.Bottom * th)) - y);

            // The longer side becomes LongSide; a smaller picture grows only with Enlarge.
            int longest = Math.Max(cw, ch);
            double f = o.LongSide > 0 && (longest > o.LongSide || o.Enlarge) ? (double)o.LongSide / longest : 1;
            fw = Px(cw * f);
            fh = Px(ch * f);
            return new Int32Rect(x, y, cw, ch);
        }

        private static int Px(double v)
        {
            return Math.Max(1, (int)Math.Round(v));
        }

        /// <summary>돌리기 → 뒤집기 → 기울이기 → 자르기 → 크기 순서로 고친 그림 (얼려 둠, 작업 스레드에서도 씀).</summary>
        public static BitmapSource Apply(BitmapSource src, EditOptions o)
        {
            int pw = src.PixelWidth, ph = src.PixelHeight;
            var cut = Plan(pw, ph, o, out int tw, out int th, out int fw, out int fh);
            if (o.Rotate % 4 == 0 && !o.FlipH && o.Angle % 360 == 0 && cut.Width == pw && cut.Height == ph && fw == pw && fh == ph)
                return src;

            // One drawing from the original to the result: centre it on the origin, turn, mirror,
            // tilt, place it in the tw × th picture, shift the kept part to the corner and scale it
            // to fw × fh. Corners a tilt uncovers stay transparent (Encodable lays them on white).
            var m = new Matrix();
            m.Translate(-pw / 2.0, -ph / 2.0);
            m.Rotate(90 * o.Rotate);
            if (o.FlipH) m.Scale(-1, 1);
            m.Rotate(o.Angle);
            m.Translate(tw / 2.0 - cut.X, th / 2.0 - cut.Y);
            m.Scale((double)fw / cut.Width, (double)fh / cut.Height);

            var v = new DrawingVisual();
            RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.HighQuality);
            using (var dc = v.RenderOpen())
            {
                dc.PushTransform(new MatrixTransform(m));
                dc.DrawImage(src, new Rect(0, 0, pw, ph));
            }
            var rtb = new RenderTargetBitmap(fw, fh, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(v);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>투명한 곳을 흰 바탕에 얹은 Bgr24 그림. 투명한 곳이 없으면 그대로 둡니다.</summary>
        public static BitmapSource Encodable(BitmapSource src)
        {
            var f = src.Format;
            bool alpha = src.Palette != null
                ? src.Palette.Colors.Any(c => c.A < 255)
                : f == PixelFormats.Bgra32 || f == PixelFormats.Pbgra32 || f == PixelFormats.Rgba64
                  || f == PixelFormats.Prgba64 || f == PixelFormats.Rgba128Float || f == PixelFormats.Prgba128Float;
            if (!alpha) return src;

            var pb = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
            int w = pb.PixelWidth, h = pb.PixelHeight;
            var px = new byte[w * h * 4];
            pb.CopyPixels(px, w * 4, 0);
            var bgr = new byte[w * h * 3];
            // A premultiplied colour over white is colour + (255 - alpha) in each channel.
            for (int i = 0, j = 0; i < px.Length; i += 4, j += 3)
            {
                int white = 255 - px[i + 3];
                bgr[j] = (byte)Math.Min(255, px[i] + white);
                bgr[j + 1] = (byte)Math.Min(255, px[i + 1] + white);
                bgr[j + 2] = (byte)Math.Min(255, px[i + 2] + white);
            }
            var r = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, bgr, w * 3);
            r.Freeze();
            return r;
        }

        /// <summary>그 형식의 파일 내용 (JPG는 그 품질로). 촬영 정보는 넣지 않습니다.</summary>
        public static byte[] Encode(BitmapSource src, string fmt, int quality)
        {
            return Encode(new[] { src }, fmt, quality);
        }

        private static byte[] Encode(IEnumerable<BitmapSource> frames, string fmt, int quality)
        {
            BitmapEncoder enc = fmt switch
            {
                "jpg" => new JpegBitmapEncoder { QualityLevel = quality },
                "png" => new PngBitmapEncoder(),
                "bmp" => new BmpBitmapEncoder(),
                "tiff" => new TiffBitmapEncoder(),
                "gif" => new GifBitmapEncoder(),
                _ => throw new ArgumentException("모르는 형식: " + fmt),
            };
            // PNG and TIFF keep transparency; the others get it laid on white. The frame is made
            // without metadata, so nothing of the original's (camera, date, place) is written.
            foreach (var f in frames)
                enc.Frames.Add(BitmapFrame.Create(fmt == "png" || fmt == "tiff" ? f : Encodable(f), null, null, null));
            var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>움직이는 GIF는 장마다 고쳐서 움직이는 GIF로 만듭니다. 한 장뿐이면 멈춘 그림으로.</summary>
        public static byte[] Make(ImageSource src, int index, EditOptions o, string fmt)
        {
            var anim = fmt == "gif" ? src.GetAnimation(index, 0) : null;
            if (anim == null || anim.Frames.Count < 2)
                return Encode(Apply(src.LoadFull(index), o), fmt, o.Quality);
            return Animate(Encode(anim.Frames.Select(f => Apply(f, o)), "gif", o.Quality), anim.Delays);
        }

        /// <summary>
        /// GifBitmapEncoder는 머무는 시간도 되풀이도 쓰지 않으므로, 만든 GIF의 블록을 따라가며 끝없이
        /// 되풀이하는 NETSCAPE2.0 블록과 장마다 머무는 시간을 적은 그래픽 제어 블록을 넣습니다.
        /// </summary>
        private static byte[] Animate(byte[] gif, List<TimeSpan> delays)
        {
            var ms = new MemoryStream();
            // Header (6 bytes) and logical screen descriptor (7); bit 7 of its packed byte says a
            // global colour table of 3 × 2^(n+1) bytes follows, n being the low 3 bits.
            int p = 13;
            if ((gif[10] & 0x80) != 0) p += 3 << ((gif[10] & 7) + 1);
            ms.Write(Encoding.ASCII.GetBytes("GIF89a"));
            ms.Write(gif, 6, p - 6);
            // Application extension NETSCAPE2.0, sub-block 1 with loop count 0 = forever.
            ms.Write(new byte[] { 0x21, 0xFF, 11 });
            ms.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
            ms.Write(new byte[] { 3, 1, 0, 0, 0 });

            int frame = 0;
            while (p < gif.Length)
            {
                if (gif[p] == 0x21)
                {
                    // An extension the encoder wrote (introducer, label, sub-blocks) is dropped, so
                    // each frame ends up with exactly the control block written below.
                    p = SkipSubBlocks(gif, p + 2);
                }
                else if (gif[p] == 0x2C)
                {
                    // Graphic control extension: packed 0x04 = disposal 1 (leave the frame in place,
                    // every frame covers the whole picture), delay in hundredths of a second
                    // little-endian, no transparent colour (frames are laid on white).
                    int d = (int)Math.Min(65535, Math.Round(delays[Math.Min(frame++, delays.Count - 1)].TotalMilliseconds / 10));
                    ms.Write(new byte[] { 0x21, 0xF9, 4, 0x04, (byte)d, (byte)(d >> 8), 0, 0 });
                    // Image descriptor (10 bytes) with an optional local colour table, then the LZW
                    // minimum code size and the data sub-blocks, copied as they are.
                    int start = p;
                    p += 10;
                    if ((gif[start + 9] & 0x80) != 0) p += 3 << ((gif[start + 9] & 7) + 1);
                    p = SkipSubBlocks(gif, p + 1);
                    ms.Write(gif, start, p - start);
                }
                else break;     // 0x3B, the trailer
            }
            ms.WriteByte(0x3B);
            return ms.ToArray();
        }

        /// <summary>길이 0인 블록으로 끝나는 하위 블록들 다음 자리.</summary>
        private static int SkipSubBlocks(byte[] b, int p)
        {
            while (b[p] != 0) p += b[p] + 1;
            return p + 1;
        }

        /// <summary>Windows가 파일 이름에 허락하지 않는 글자(\ / : * ? " &lt; &gt; | 와 제어 글자)를 _로 바꿉니다. 어느 OS에서나 같습니다.</summary>
        public static string SafeName(string name)
        {
            return new string(name.Select(c => c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray());
        }

        /// <summary>folder\baseName.ext, 그 파일이 있으면 "baseName (2).ext", (3) … 있는 파일은 덮어쓰지 않습니다.</summary>
        public static string UniquePath(string folder, string baseName, string fmt)
        {
            string path = Path.Combine(folder, baseName + "." + fmt);
            for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, baseName + " (" + n + ")." + fmt);
            return path;
        }
    }
}
