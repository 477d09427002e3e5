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

    /// <summary>
    /// One search hit: the page and the boxes of the found text on it.
    /// </summary>
    internal sealed class SearchHit
    {
        public SearchHit(int page, Rect[] rects) { Page = page; Rects = rects; }
        public int Page { get; private set; }
        public Rect[] Rects { get; private set; }
    }

    /// <summary>
    /// A moving picture as whole frames, each with how long it stays on screen.
    /// </summary>
    internal sealed class AnimFrames
    {
        public List<BitmapSource> Frames = new List<BitmapSource>();
        public List<TimeSpan> Delays = new List<TimeSpan>();
    }

    /// <summary>
    /// 열지 못한 까닭을 사용자에게 그대로 보여 줄 수 있는 오류.
    /// </summary>
    internal sealed class OpenException : Exception
    {
        public OpenException(string message) : base(message) { }
    }
}
