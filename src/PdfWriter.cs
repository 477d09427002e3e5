/*
 * Builds a PDF step by step on the caller's stream. The constructor writes the header. Each
 * AddPage writes an image, a content stream and a page object, and records their byte offsets.
 * Finish then writes the catalog, the page tree, the cross-reference table and the trailer. Object
 * ids are positions in _offsets, and ids 1 and 2 are reserved up front so pages can name their
 * parent before it is written. Finish must follow the last AddPage, and the stream must report
 * Position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Imiji
{
    /// <summary>
    /// PDF writer — every page a JPEG, either aspect-fit on A4 with 28.35pt margins
    /// or at its own 96 dpi size. Classic-xref layout, compression off. Pages are
    /// written one at a time, so the caller can drop each composited bitmap as soon
    /// as it is added.
    /// </summary>
    internal sealed class PdfWriter : IDisposable
    {
        const double A4W = 595.28, A4H = 841.89, Margin = 28.35;

        readonly Stream _s;
        readonly bool _fitA4;
        readonly int _quality;
        /// <summary>
        /// A position in this list is an object id; entry 0 stands for the free object 0, which the
        /// xref lists with generation 65535.
        /// </summary>
        readonly List<long> _offsets = new List<long> { 0 };
        readonly List<int> _pageIds = new List<int>();
        const int PagesId = 2;

        public PdfWriter(Stream s, bool fitA4, int quality)
        {
            _s = s;
            _fitA4 = fitA4;
            _quality = quality;
            Raw("%PDF-1.4\n%âãÏÓ\n");
            _offsets.Add(0);
            // These two placeholders make the first Begin return id 3, so page objects follow the
            // catalog (1) and page tree (2).
            _offsets.Add(0);        // catalog, PagesId slots (fill in Finish)
        }

        /// <summary>Encode one already-composited page now and let the caller drop it.</summary>
        public void AddPage(BitmapSource img)
        {
            BitmapSource enc = ImageEdit.Encodable(img);
            // The image is declared as 8-bit DeviceRGB, so it is forced to three-channel Bgr24
            // before JPEG encoding, which drops any alpha.
            if (enc.Format != PixelFormats.Bgr24)
                enc = new FormatConvertedBitmap(enc, PixelFormats.Bgr24, null, 0);
            byte[] jpg = ImageEdit.Encode(enc, "jpg", _quality);
            int iw = enc.PixelWidth, ih = enc.PixelHeight;

            double pw, ph, x, y, w, h;
            if (_fitA4)
            {
                bool land = iw > ih;
                pw = land ? A4H : A4W;
                ph = land ? A4W : A4H;
                double maxW = pw - 2 * Margin, maxH = ph - 2 * Margin;
                // Example: a 1000×1400 portrait image gets scale min(538.58/1000, 785.19/1400) =
                // 0.5386, so it is drawn 538.58×754.01 at (28.35, 43.94).
                double scale = Math.Min(maxW / iw, maxH / ih);
                w = iw * scale;
                h = ih * scale;
                x = (pw - w) / 2;
                y = (ph - h) / 2;
            }
            else
            {
                // Pixels count as 96 dpi, so an 800×600 image makes a 600×450 point page that it
                // fills.
                pw = iw * 72.0 / 96.0;
                ph = ih * 72.0 / 96.0;
                x = 0;
                y = 0;
                w = pw;
                h = ph;
            }

            int imgId = Begin();
            Raw("<< /Type /XObject /Subtype /Image /Width " + iw + " /Height " + ih
                + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpg.Length + " >>\nstream\n");
            _s.Write(jpg, 0, jpg.Length);
            Raw("\nendstream\nendobj\n");

            // The cm matrix stretches the image's unit square to w×h at (x, y), measured from the
            // bottom-left corner; each page names its image /Im0 in its own resources.
            string content = "q " + N(w) + " 0 0 " + N(h) + " " + N(x) + " " + N(y) + " cm /Im0 Do Q";
            int contentId = Begin();
            Raw("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream\nendobj\n");

            int pageId = Begin();
            Raw("<< /Type /Page /Parent " + PagesId + " 0 R /MediaBox [0 0 " + N(pw) + " " + N(ph)
                + "] /Resources << /XObject << /Im0 " + imgId + " 0 R >> >> /Contents " + contentId + " 0 R >>\nendobj\n");
            _pageIds.Add(pageId);
        }

        public int PageCount { get { return _pageIds.Count; } }

        public void Finish()
        {
            if (_pageIds.Count == 0) throw new InvalidOperationException("넣은 쪽이 없습니다.");
            _offsets[1] = _s.Position;      // catalog
            Raw("1 0 obj\n<< /Type /Catalog /Pages " + PagesId + " 0 R >>\nendobj\n");
            _offsets[2] = _s.Position;      // pages
            var kids = new StringBuilder();
            foreach (int id in _pageIds) kids.Append(id).Append(" 0 R ");
            Raw("2 0 obj\n<< /Type /Pages /Kids [" + kids.ToString().TrimEnd() + "] /Count " + _pageIds.Count + " >>\nendobj\n");

            long xrefPos = _s.Position;
            var xref = new StringBuilder();
            xref.Append("xref\n0 ").Append(_offsets.Count).Append('\n');
            xref.Append("0000000000 65535 f \n");
            // Ten-digit offset, generation 0 and a two-character line end keep every entry exactly
            // 20 bytes.
            for (int i = 1; i < _offsets.Count; i++) xref.Append(_offsets[i].ToString("D10")).Append(" 00000 n \n");
            xref.Append("trailer\n<< /Size ").Append(_offsets.Count).Append(" /Root 1 0 R >>\nstartxref\n")
                .Append(xrefPos).Append("\n%%EOF\n");
            Raw(xref.ToString());
            _s.Flush();
        }

        int Begin()
        {
            int id = _offsets.Count;
            _offsets.Add(_s.Position);
            Raw(id + " 0 obj\n");
            return id;
        }

        void Raw(string t)
        {
            // Code page 28591 maps each character below 256 to one byte, so string lengths and
            // stream positions stay in step.
            byte[] b = Encoding.GetEncoding(28591).GetBytes(t);
            _s.Write(b, 0, b.Length);
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal point; example: 754.0116 becomes
        /// 754.012.
        /// </summary>
        static string N(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        public void Dispose() { }
    }
}
