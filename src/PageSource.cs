using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Imiji {
    /// <summary>
    /// A paged document or picture set: pages are addressed by zero-based index below PageCount.
    /// </summary>
    internal interface IPageSource : IDisposable
    {
        int PageCount { get; }
        Size PageSize(int index);
        /// <summary>
        /// pixelWidth sets the rendered width; rotate and printing are passed through to the
        /// source.
        /// </summary>
        BitmapSource Render(int index, int pixelWidth, int rotate, bool printing);
        string PageName(int index);
        bool HasText { get; }
        AnimFrames GetAnimation(int index, int rotate);
        List<KeyValuePair<string, string>> GetInfo(int index);
    }

    /// <summary>
    /// Text lookup on pages; character positions are indexes within one page, counted up to
    /// CharCount.
    /// </summary>
    internal interface ITextPages
    {
        List<Rect[]> Find(int page, string text, bool matchCase);
        int CharAt(int page, double x, double y, bool nearest);
        int CharCount(int page);
        void WordAt(int page, int index, out int start, out int end);
        Rect[] RangeRects(int page, int start, int count);
        string GetText(int page, int start, int count);
    }
    /// <summary>
    /// One recognised word with its box and whether a line ends after it.
    /// </summary>
    internal struct OcrWord
    {
        public string Text;
        public double X, Y, W, H;
        public bool LineEnd;
    }
}
