using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Printing;

namespace Imiji
{
    /// <summary>
    /// 문서 인쇄 — WPF 표준 인쇄 대화상자. 인쇄는 표시와 달리 원본을 300dpi에
    /// 가깝게 그려 넘긴다(종이에 맺혀야 하므로). 장마다 프린터의 인쇄 가능
    /// 영역에 맞춰 그린다.
    /// </summary>
    internal static class PagePrint
    {
        public static void Print(Window owner, IPageSource doc, int currentPage, string title)
        {
            var dialog = new PrintDialog
            {
                UserPageRangeEnabled = true,
                CurrentPageEnabled = true,      // 현재 장만
                MinPage = 1,
                MaxPage = (uint)doc.PageCount,
                PageRange = new PageRange(1, doc.PageCount)
            };
            if (dialog.ShowDialog() != true) return;

            int from = 0, to = doc.PageCount - 1;
            if (dialog.PageRangeSelection == PageRangeSelection.UserPages)
            {
                // The dialog is 1-based while pages here are 0-based; from and to are clamped to
                // the document and to never falls below from.
                from = Math.Max(0, dialog.PageRange.PageFrom - 1);
                to = Math.Min(doc.PageCount - 1, Math.Max(from, dialog.PageRange.PageTo - 1));
            }
            else if (dialog.PageRangeSelection == PageRangeSelection.CurrentPage)
            {
                // CurrentPage assumes currentPage is a valid 0-based index.
                from = to = currentPage;
            }

            var paper = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            // 프린터가 실제로 찍을 수 있는 영역 — 레이저는 네 둘레가 종이에 못 닿는다
            var box = new Rect(paper);
            try
            {
                PageImageableArea area = dialog.PrintQueue.GetPrintCapabilities(dialog.PrintTicket)
                    .PageImageableArea;
                // The imageable area is used only when it is non-empty and fits on the paper, with
                // 1 unit of rounding slack.
                if (area != null && area.ExtentWidth > 0 && area.ExtentHeight > 0
                    && area.OriginWidth + area.ExtentWidth <= paper.Width + 1
                    && area.OriginHeight + area.ExtentHeight <= paper.Height + 1)
                    box = new Rect(area.OriginWidth, area.OriginHeight, area.ExtentWidth, area.ExtentHeight);
            }
            catch { /* 능력치를 못 읽으면 용지 전체를 쓴다 */ }

            Mouse.OverrideCursor = Cursors.Wait;
            try { dialog.PrintDocument(new Paginator(doc, from, to, paper, box), title); }
            finally { Mouse.OverrideCursor = null; }
        }

        private sealed class Paginator : DocumentPaginator
        {
            const double Dpi = 300;
            readonly IPageSource _doc;
            readonly int _from, _to;
            readonly Rect _box;                // 여백을 뺀 인쇄 가능 영역
            Size _paper;

            public Paginator(IPageSource doc, int from, int to, Size paper, Rect box)
            { _doc = doc; _from = from; _to = to; _paper = paper; _box = box; }

            public override DocumentPage GetPage(int pageNumber)
            {
                int p = _from + pageNumber;
                Size s = _doc.PageSize(p);
                bool landscape = s.Width > s.Height;
                bool boxWide = _box.Width > _box.Height;
                // A page is turned 90° when its orientation differs from the printable box, so it
                // fills the sheet instead of shrinking.
                int rot = landscape != boxWide ? 1 : 0; // 용지대로 돌려서 — 넘치지 않게
                // Page sizes come in points (1/72 inch) and are converted to WPF's 96-per-inch
                // units; example: 595 pt becomes about 793 units.
                double pw = (rot == 1 ? s.Height : s.Width) * 96.0 / 72.0;   // 96 DPI 논리 단위
                double ph = (rot == 1 ? s.Width : s.Height) * 96.0 / 72.0;
                double scale = Math.Min(_box.Width / pw, _box.Height / ph);
                double w = pw * scale, h = ph * scale;
                // The bitmap is sized for 300 dpi at its printed width; example: 700 units wide is
                // 7.29 inches, so 2188 pixels.
                int pixelWidth = (int)Math.Ceiling(w / 96.0 * Dpi);

                var visual = new DrawingVisual();
                using (DrawingContext dc = visual.RenderOpen())
                {
                    try
                    {
                        BitmapSource img = _doc.Render(p, pixelWidth, rot, true);
                        // The image is centred in the printable box, not on the whole sheet.
                        dc.DrawImage(img, new Rect(_box.X + (_box.Width - w) / 2, _box.Y + (_box.Height - h) / 2, w, h));
                    }
                    catch { /* 못 그린 장은 비워둔다 — 한 장 때문에 인쇄 전체가 서지 않게 */ }
                }
                // Every page reports the full paper size, even though the image sits inside the
                // printable box.
                return new DocumentPage(visual, _paper, new Rect(_paper), new Rect(_paper));
            }

            public override bool IsPageCountValid { get { return true; } }
            public override int PageCount { get { return _to - _from + 1; } }
            public override Size PageSize { get { return _paper; } set { _paper = value; } }
            public override IDocumentPaginatorSource Source { get { return null; } }
        }
    }
}
