using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Imiji
{

// One pane of the reader: continuous or flip layout, paired spreads, RTL,
// zoom (fit-to-page / fit-to-width / custom), rotation, search highlights and
// text selection. Pages render on a worker into a size-limited cache and are
// re-rendered sharper when you zoom.
internal sealed class PageViewer
{
  private static readonly double[] Steps =
      { 0.10, 0.25, 0.33, 0.50, 0.67, 0.75, 0.90, 1.0, 1.1, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0, 4.0, 5.0, 6.0, 8.0 };
  private const double Gap = 14;       // continuous: vertical gap between spreads
  private const double SpreadGap = 6;  // horizontal gap between the two pages of a spread
  private const double Margin = 18;    // continuous: top/bottom margin
  private const double MinZoom = 0.05;
  private const double MaxZoom = 8.0;
  private const long CacheLimitPixels = 60_000_000; // ~240 MB of BGRA
  private static readonly Brush HitBrush = Frozen(Color.FromArgb(102, 255, 212, 0));
  private static readonly Brush HitCurrentBrush = Frozen(Color.FromArgb(128, 255, 122, 0));
  private static readonly Brush HitCurrentLine = Frozen(Color.FromRgb(180, 35, 24));
  private static readonly Brush SelBrush = Frozen(Color.FromArgb(72, 30, 120, 230));

  private readonly ScrollViewer _sv;
  private readonly Canvas _canvas;
  private IPageSource _src;
  private ITextPages _text;            // null when the source has no text layer
  private int _docGen;                 // bumps on every document change; stale renders are discarded

  // ----- view model -----
  private Size[] _base = new Size[0];  // unrotated page sizes (points)
  private int _rot;                    // quarter turns 0..3, clockwise
  private double _zoom = 1.0;
  private int _current;                // current page index

  // ----- layout model -----
  private bool _layingOut;             // suppress ScrollChanged feedback while placing pages
  private ViewLayout _layout;
  private int _perSpread = 1;
  private bool _rtl;
  private bool _cover;
  private List<int[]> _spreads = new List<int[]>();
  private int[] _spreadOf = new int[0];
  private double[] _x = new double[0], _top = new double[0], _w = new double[0], _h = new double[0];
  private double[] _sTop = new double[0], _sH = new double[0];
  private int _curSpread;

  // ----- visible page visuals -----
  private readonly Dictionary<int, PageVisual> _visuals = new Dictionary<int, PageVisual>();

  // ----- render cache -----
  private readonly Dictionary<int, CacheEntry> _cache = new Dictionary<int, CacheEntry>();
  private readonly HashSet<int> _failed = new HashSet<int>();
  private long _cachePixels;
  private bool _pumping;
  private bool _relayoutQueued;

  // ----- search overlays (document coords, unrotated, 0..1) -----
  private List<SearchHit> _hits = new List<SearchHit>();
  private int _hitIndex = -1;

  // ----- text selection (contiguous in reading order; document refs) -----
  private int _selPageA = -1, _selIdxA, _selPageB = -1, _selIdxB;
  private int _anchorPage = -1, _anchorIdx = -1;
  private bool _dragging, _dragMoved;
  private Point _downPoint;
  private readonly Dictionary<int, Rect[]> _selRects = new Dictionary<int, Rect[]>();
  private double _commonW = -1;        // continuous fit basis: robust width of the spreads
  private int _commonRot = -1;

  // ----- animated pages -----
  private sealed class AnimState { public AnimFrames Anim; public int Index; public DispatcherTimer Timer; }
  private readonly Dictionary<int, AnimState> _anims = new Dictionary<int, AnimState>();
  private readonly HashSet<int> _animChecked = new HashSet<int>();

  public PageViewer(ScrollViewer sv, Canvas canvas)
  {
    _sv = sv;
    _canvas = canvas;
    // ScrollChanged events raised by the viewer's own repositioning are ignored through
    // _layingOut; otherwise Relayout would re-enter itself through the resize path.
    _sv.ScrollChanged += (s, e) =>
    {
      if (_layingOut) return;
      if (e.ViewportWidthChange != 0 || e.ViewportHeightChange != 0) OnViewportResized();
      else UpdateVisible();
    };
    // Deferred to Loaded priority so ActualWidth and ActualHeight already hold the new size when
    // fit zoom is recomputed.
    _sv.SizeChanged += (s, e) =>
        _sv.Dispatcher.BeginInvoke(new Action(OnViewportResized), DispatcherPriority.Loaded);
    _sv.PreviewMouseWheel += OnWheel;

    // Selection mouse handling on the canvas. The canvas's default
    // HitTestVisible reports nothing over the background (no fill), so paint a
    // transparent fill to make the whole element hittable.
    _canvas.Background = Brushes.Transparent;
    _canvas.MouseLeftButtonDown += OnMouseDown;
    _canvas.MouseMove += OnMouseMove;
    _canvas.MouseLeftButtonUp += OnMouseUp;
    _canvas.LostMouseCapture += (s, e) => { if (_dragging) EndDrag(); };
  }

  // ---------------- public surface ----------------

  public event Action CurrentPageChanged;
  public event Action ZoomChanged;
  public event Action SelectionChanged;
  public event Action<int> PageFailed;

  /// <summary>Background thumbnail pump: return the next page index to render, or
  /// null when this pane needs none right now.</summary>
  public Func<int?> NextThumb;
  /// <summary>Device-pixel width to render for a page's thumbnail.</summary>
  public Func<int, int> ThumbPixelWidth;
  /// <summary>A background thumbnail render finished at the given rotation (null = failed).</summary>
  public Action<int, BitmapSource, int> ThumbRendered;
  /// <summary>Flip layout: a wheel tick at the first/last spread could not step
  /// further; the owner decides where it goes.</summary>
  public event Action<int> EdgeReached;         // -1 = top edge reached, +1 = bottom
  /// <summary>A page's true size became known once rendered; layout may change.</summary>
  public Action<int> PageSizeLearned;

  public bool HasDocument { get { return _src != null; } }
  /// <summary>Text layer present (selection, clipboard).</summary>
  public bool HasText { get { return _text != null; } }
  public int PageCount { get { return _base.Length; } }
  public int CurrentPage { get { return _current; } }
  public double Zoom { get { return _zoom; } }
  public ZoomMode Mode { get; private set; }
  /// <summary>Never enlarge past 100% (fit-to-page only).</summary>
  public bool NoEnlarge { get; set; }
  /// <summary>Current rotation in quarter turns, clockwise (0..3).</summary>
  public int Rotation { get { return _rot; } }
  public ViewLayout Layout { get { return _layout; } }
  public int PagesPerSpread { get { return _perSpread; } }
  public bool RightToLeft { get { return _rtl; } }
  public bool CoverAlone { get { return _cover; } }

  /// <summary>Pages are laid out as spreads; horizontal scrolling applies to a
  /// spread when its width exceeds the viewport (zoomed past the window).</summary>
  public bool CanScrollHorizontally { get { return _sv.ExtentWidth > _sv.ViewportWidth + 1; } }

  /// <summary>Open a document source.</summary>
  public void Open(IPageSource src, ViewLayout layout, int perSpread, bool rtl, bool cover, int startPage)
  {
    _src = src;
    _text = src as ITextPages;
    _docGen++;
    _cache.Clear(); _cachePixels = 0;
    _failed.Clear();
    _hits = new List<SearchHit>(); _hitIndex = -1;
    ResetSelection();
    _canvas.Cursor = _text != null ? Cursors.IBeam : Cursors.Arrow;

    _rot = 0;
    int n = src.PageCount;
    _base = new Size[n];
    for (int i = 0; i < n; i++) _base[i] = src.PageSize(i);
    _x = new double[n]; _top = new double[n]; _w = new double[n]; _h = new double[n];
    _commonW = -1;

    _layout = layout; _perSpread = perSpread; _rtl = rtl; _cover = cover;
    // Spreads must be built before _spreadOf is indexed below; with zero pages _spreadOf is empty
    // and the current spread falls back to 0.
    BuildSpreads();
    // With n == 0 this yields 0, which is not a valid index; the guards on PageCount protect later
    // uses.
    _current = Math.Max(0, Math.Min(n - 1, startPage));
    _curSpread = _spreadOf.Length > 0 ? _spreadOf[_current] : 0;

    ClearVisuals();
    Mode = layout == ViewLayout.Flip ? ZoomMode.FitWidth : ZoomMode.FitPage;
    _zoom = FitZoom(Mode);
    Relayout();
    _sv.ScrollToHorizontalOffset(0);
    _sv.ScrollToVerticalOffset(0);
    // Forces the new extent into the ScrollViewer before GoToPage computes offsets against it.
    _sv.UpdateLayout();
    GoToPage(_current);
    UpdateVisible();
    RaiseZoom();
    RaisePage();
  }

  /// <summary>Close the document; the pane shows the empty state.</summary>
  public void Close()
  {
    _src = null;
    _text = null;
    _docGen++;
    _cache.Clear(); _cachePixels = 0;
    _base = new Size[0];
    _x = new double[0]; _top = new double[0]; _w = new double[0]; _h = new double[0];
    _spreads = new List<int[]>(); _spreadOf = new int[0];
    _hits = new List<SearchHit>();
    ResetSelection();
    _canvas.Cursor = null;
    ClearVisuals();
    _canvas.Width = 0; _canvas.Height = 0;
  }

  /// <summary>Change paired-spread settings without reloading, keeping the page in view.</summary>
  public void SetLayout(ViewLayout layout, int perSpread, bool rtl, bool cover)
  {
    if (PageCount == 0) return;
    int page = _current;
    // Fit mode is reset only when the layout kind changes; changing pairing, RTL or cover keeps
    // the user's chosen mode.
    bool kindChanged = layout != _layout;
    _layout = layout; _perSpread = perSpread; _rtl = rtl; _cover = cover;
    BuildSpreads();
    // The spread is taken before Relayout because flip layout lays out only _curSpread.
    _curSpread = _spreadOf[page];
    _commonW = -1;
    ClearVisuals();
    if (kindChanged) Mode = layout == ViewLayout.Flip ? ZoomMode.FitWidth : ZoomMode.FitPage;
    if (Mode != ZoomMode.Custom) _zoom = FitZoom(Mode);
    Relayout();
    _sv.UpdateLayout();
    _current = _spreads[_curSpread][0];
    GoToPage(page);
    UpdateVisible();
    RaiseZoom();
    RaisePage();
  }

  public void GoToPage(int page)
  {
    if (PageCount == 0) return;
    page = Math.Max(0, Math.Min(PageCount - 1, page));
    int s = _spreadOf[page];
    if (_layout == ViewLayout.Flip)
    {
      if (s != _curSpread)
      {
        _curSpread = s;
        ClearVisuals();
        // In flip layout each spread can differ in size, so fit zoom is computed for the target
        // spread rather than the one being left.
        if (Mode != ZoomMode.Custom) _zoom = FitZoom(Mode, s);   // fit the target spread
        Relayout();
        _sv.UpdateLayout();
        RaiseZoom();
      }
      _sv.ScrollToVerticalOffset(0);
      CenterHorizontally(s);
      UpdateVisible();
    }
    else
    {
      // Leaves half the gap above the spread, so its shadow edge stays visible.
      _sv.ScrollToVerticalOffset(Math.Max(0, _sTop[s] - Gap / 2));
      CenterHorizontally(s);
    }
    int first = _spreads[s][0];
    if (first != _current) { _current = first; RaisePage(); }
  }

  public void Step(int dir)
  {
    if (PageCount == 0) return;
    // Clamped, so stepping past either end stays on the first or last spread instead of throwing.
    int s = Math.Max(0, Math.Min(_spreads.Count - 1, _spreadOf[_current] + dir));
    GoToPage(_spreads[s][0]);
  }

  public bool CanStep(int dir)
  {
    if (PageCount == 0) return false;
    int s = _spreadOf[_current] + dir;
    return s >= 0 && s < _spreads.Count;
  }

  public void SetZoom(double zoom, Point? anchor = null) { ApplyZoom(zoom, ZoomMode.Custom, anchor); }
  public void ZoomIn(Point? anchor = null) { ApplyZoom(NextStep(_zoom, +1), ZoomMode.Custom, anchor); }
  public void ZoomOut(Point? anchor = null) { ApplyZoom(NextStep(_zoom, -1), ZoomMode.Custom, anchor); }

  public void Fit(ZoomMode mode)
  {
    if (PageCount == 0) return;
    int page = _current;
    ApplyZoom(FitZoom(mode), mode, null);
    GoToPage(page);
  }

  /// <summary>Clockwise quarter turn of the current view (reader rotation).</summary>
  public void Rotate()
  {
    if (PageCount == 0) return;
    int page = _current;
    _rot = (_rot + 1) % 4;
    _commonW = -1;
    StopAnimations();
    // Cached bitmaps are rotation-specific; images are blanked until UpdateVisible or Pump
    // supplies bitmaps at the new angle.
    foreach (var v in _visuals.Values) v.Image.Source = null;
    if (Mode != ZoomMode.Custom) _zoom = FitZoom(Mode);
    Relayout();
    _sv.UpdateLayout();
    GoToPage(page);
    UpdateVisible();
    RaiseZoom();
  }

  /// <summary>Replace the highlight set; <paramref name="index"/> is the current hit (-1 = none).</summary>
  public void SetHits(List<SearchHit> hits, int index)
  {
    _hits = hits ?? new List<SearchHit>();
    _hitIndex = index;
    RedrawOverlays();
  }

  public void ShowHit(int index)
  {
    _hitIndex = index;
    if (index < 0 || index >= _hits.Count) return;
    var hit = _hits[index];
    if (hit.Page >= PageCount) return;
    if (_layout == ViewLayout.Flip && _spreadOf[hit.Page] != _curSpread) GoToPage(hit.Page);
    // Scrolling targets the first rect of the hit only; Rects is assumed non-empty.
    Rect r = RotateRect(hit.Rects[0], _rot);
    int p = hit.Page;
    double py = _top[p] + r.Y * _h[p];
    double px = _x[p] + r.X * _w[p];
    double vy = _sv.VerticalOffset, vh = _sv.ViewportHeight;
    // The view scrolls only when the hit lies within 20 units of either edge, placing it a third
    // of the way down; hits already comfortably visible don't move the view.
    if (py < vy + 20 || py + r.Height * _h[p] > vy + vh - 20)
      _sv.ScrollToVerticalOffset(Math.Max(0, py - vh / 3));
    double vx = _sv.HorizontalOffset, vw = _sv.ViewportWidth;
    if (px < vx || px > vx + vw - 40)
      _sv.ScrollToHorizontalOffset(Math.Max(0, px - vw / 3));
    RedrawOverlays();
  }

  /// <summary>Start/continue the background renders (called at document/layout changes).</summary>
  public void Kick() { Pump(); }

  // ---------------- layout ----------------

  private void BuildSpreads()
  {
    int n = PageCount;
    _spreads = new List<int[]>();
    _spreadOf = new int[n];
    int i = 0;
    // With cover-alone, page 0 stands alone and pairs start at 1; e.g. 5 pages become
    // {0},{1,2},{3,4}.
    if (_perSpread == 2 && _cover && n > 0) { _spreads.Add(new[] { 0 }); i = 1; }
    while (i < n)
    {
      // An odd trailing page forms a single-page spread.
      if (_perSpread == 2 && i + 1 < n) { _spreads.Add(new[] { i, i + 1 }); i += 2; }
      else { _spreads.Add(new[] { i }); i += 1; }
    }
    for (int s = 0; s < _spreads.Count; s++)
      foreach (int p in _spreads[s]) _spreadOf[p] = s;
    _sTop = new double[_spreads.Count]; _sH = new double[_spreads.Count];
  }

  /// <summary>The spread's display order: in RTL the two pages sit reversed.</summary>
  private int[] DisplayOrder(int s)
  {
    var sp = _spreads[s];
    return _rtl && sp.Length == 2 ? new[] { sp[1], sp[0] } : sp;
  }

  /// <summary>
  /// Page sizes are in points (1/72 inch) and WPF units are 1/96 inch, so zoom 1.0 gives a 612-pt
  /// page 816 units.
  /// </summary>
  private double Scale { get { return _zoom * 96.0 / 72.0; } }

  private Size Rotated(int i)
  {
    Size b = _base[i];
    return (_rot % 2 == 0) ? b : new Size(b.Height, b.Width);
  }

  private Size SpreadSize(int s, double scale)
  {
    double w = 0, h = 0;
    var sp = _spreads[s];
    for (int i = 0; i < sp.Length; i++)
    {
      Size r = Rotated(sp[i]);
      w += r.Width * scale; h = Math.Max(h, r.Height * scale);
    }
    if (sp.Length == 2) w += SpreadGap;
    // The 4-unit floor keeps degenerate page sizes from producing zero widths that later divide
    // normalized coordinates.
    return new Size(Math.Max(4, w), Math.Max(4, h));
  }

  private void Relayout()
  {
    _layingOut = true;
    try
    {
      double scale = Scale;
      // Before the first layout pass the viewport reports 0, so the control's own size is used
      // instead.
      double vw = _sv.ViewportWidth > 0 ? _sv.ViewportWidth : _sv.ActualWidth;
      double vh = _sv.ViewportHeight > 0 ? _sv.ViewportHeight : _sv.ActualHeight;

      if (PageCount == 0) { _canvas.Width = 0; _canvas.Height = 0; return; }

      if (_layout == ViewLayout.Flip)
      {
        Size sp = SpreadSize(_curSpread, scale);
        // The canvas is at least the viewport, with a 36-unit border (18 per side), so a small
        // spread can be centered in it.
        _canvas.Width = Math.Max(sp.Width + 36, Math.Max(0, vw));
        _canvas.Height = Math.Max(sp.Height + 36, Math.Max(0, vh));
        double sx = (_canvas.Width - sp.Width) / 2;
        double sy = (_canvas.Height - sp.Height) / 2;
        PlaceSpread(_curSpread, sx, sy, sp.Height, scale);
        _sTop[_curSpread] = sy; _sH[_curSpread] = sp.Height;
      }
      else
      {
        double maxW = 0;
        var sizes = new Size[_spreads.Count];
        for (int s = 0; s < _spreads.Count; s++) { sizes[s] = SpreadSize(s, scale); maxW = Math.Max(maxW, sizes[s].Width); }
        _canvas.Width = Math.Max(maxW + 36, Math.Max(0, vw));

        double y = Margin;
        for (int s = 0; s < _spreads.Count; s++)
        {
          // Never less than the margin, so a spread wider than the canvas starts at the left edge
          // instead of at a negative offset.
          double sx = Math.Max(Margin, (_canvas.Width - sizes[s].Width) / 2); // centered; larger than viewport ⇒ left-aligned
          PlaceSpread(s, sx, y, sizes[s].Height, scale);
          _sTop[s] = y; _sH[s] = sizes[s].Height;
          y += sizes[s].Height + Gap;
        }
        _canvas.Height = y - Gap + Margin;
      }

      foreach (var kv in _visuals) Place(kv.Key, kv.Value);
    }
    finally { _layingOut = false; }
  }

  private void PlaceSpread(int s, double sx, double sy, double sh, double scale)
  {
    double cx = sx;
    foreach (int p in DisplayOrder(s))
    {
      Size r = Rotated(p);
      _w[p] = Math.Max(4, r.Width * scale); _h[p] = Math.Max(4, r.Height * scale);
      _x[p] = cx;
      _top[p] = sy + (sh - _h[p]) / 2;
      cx += _w[p] + SpreadGap;
    }
  }

  private void OnViewportResized()
  {
    if (PageCount == 0) return;
    if (Mode != ZoomMode.Custom)
    {
      double z = FitZoom(Mode);
      // A changed fit value goes through ApplyZoom so the anchor position is kept; it relayouts
      // itself, so returning avoids a second pass.
      if (Math.Abs(z - _zoom) > 0.001) { ApplyZoom(z, Mode, null); return; }
    }
    Relayout(); UpdateVisible();
  }

  // ---------------- fit math ----------------

  private double FitZoom(ZoomMode mode)
  {
    return FitZoom(mode, _spreadOf.Length > 0 ? _spreadOf[Math.Max(0, Math.Min(PageCount - 1, _current))] : 0);
  }

  private double FitZoom(ZoomMode mode, int spread)
  {
    if (PageCount == 0 || _spreads.Count == 0) return 1.0;
    // The scrollbar width and the 36-unit border are always reserved, so fitting does not toggle
    // the scrollbar; 900×700 stands in before the first measure.
    double vw = (_sv.ActualWidth > 0 ? _sv.ActualWidth : 900) - SystemParameters.VerticalScrollBarWidth - 36;
    double vh = (_sv.ActualHeight > 0 ? _sv.ActualHeight : 700) - 36;
    // Scale 4/3 is zoom 1.0 (96/72), so the result is the zoom itself.
    Size sp = SpreadSize(Math.Max(0, Math.Min(_spreads.Count - 1, spread)), 4.0 / 3.0);
    double z;
    if (mode == ZoomMode.FitPage)
    {
      z = Math.Min(vw / sp.Width, vh / sp.Height);
      if (NoEnlarge) z = Math.Min(z, 1.0);
    }
    else z = _layout == ViewLayout.Flip
        ? vw / sp.Width
        : vw / CommonWidth();
    return Math.Max(MinZoom, Math.Min(MaxZoom, z));
  }

  /// <summary>Robust continuous-layout width: the median spread width (not the maximum —
  /// one oversized page, e.g. an inserted spread, must not shrink every other spread).</summary>
  private double CommonWidth()
  {
    // The cache is keyed by rotation as well, since a quarter turn swaps widths and heights; size
    // changes reset _commonW.
    if (_commonRot == _rot && _commonW > 0) return _commonW;
    var ws = new double[_spreads.Count];
    for (int s = 0; s < _spreads.Count; s++) ws[s] = SpreadSize(s, 4.0 / 3.0).Width;
    Array.Sort(ws);
    // ws.Length/2 is the upper median; e.g. widths {400,410,1600} give 410.
    _commonW = Math.Max(1, ws[ws.Length / 2]);
    _commonRot = _rot;
    return _commonW;
  }

  private void CenterHorizontally(int s)
  {
    if (s < 0 || s >= _spreads.Count) return;
    double vw = _sv.ViewportWidth;
    if (_canvas.Width <= vw + 1) return;
    var sp = DisplayOrder(s);
    double a = _x[sp[0]], b = _x[sp[sp.Length - 1]] + _w[sp[sp.Length - 1]];
    double want = (a + b) / 2 - vw / 2;
    _sv.ScrollToHorizontalOffset(Math.Max(0, Math.Min(_canvas.Width - vw, want)));
  }

  private static double NextStep(double z, int dir)
  {
    // The 0.005 tolerance skips the step equal to the current zoom, so 1.0 goes to 1.1 and not to
    // 1.0 again.
    if (dir > 0) { foreach (double v in Steps) if (v > z + 0.005) return v; return MaxZoom; }
    for (int i = Steps.Length - 1; i >= 0; i--) if (Steps[i] < z - 0.005) return Steps[i];
    return MinZoom;
  }

  private void ApplyZoom(double zoom, ZoomMode mode, Point? anchor)
  {
    if (PageCount == 0) return;
    zoom = Math.Max(MinZoom, Math.Min(MaxZoom, zoom));
    Point a = anchor ?? new Point(_sv.ViewportWidth / 2, _sv.ViewportHeight / 2);
    double wy = _sv.VerticalOffset + a.Y;
    // The anchor is stored as a fraction of its spread's height and of the canvas width, so the
    // same content stays under the pointer after the zoom.
    int s = FindSpread(wy);
    double fy = _sH[s] > 0 ? (wy - _sTop[s]) / _sH[s] : 0;
    double fx = _canvas.Width > 0 ? (_sv.HorizontalOffset + a.X) / _canvas.Width : 0.5;

    _zoom = zoom; Mode = mode;
    Relayout();
    _sv.UpdateLayout();
    _layingOut = true;
    try
    {
      _sv.ScrollToVerticalOffset(Math.Max(0, _sTop[s] + fy * _sH[s] - a.Y));
      _sv.ScrollToHorizontalOffset(Math.Max(0, fx * _canvas.Width - a.X));
    }
    finally { _layingOut = false; }

    _sv.UpdateLayout();
    UpdateVisible();
    RaiseZoom();
  }

  private int FindSpread(double y)
  {
    if (_spreads.Count == 0) return 0;
    if (_layout == ViewLayout.Flip) return _curSpread;
    int lo = 0, hi = _spreads.Count - 1;
    while (lo < hi)
    {
      // Upper-middle choice avoids an infinite loop when lo advances; returns the last spread
      // whose top is at or above y, or 0 above the first.
      int mid = (lo + hi + 1) / 2;
      if (_sTop[mid] <= y) lo = mid; else hi = mid - 1;
    }
    return lo;
  }

  // ---------------- progressive load ----------------

  /// <summary>Rendering revealed a page's true size differs from the catalog value:
  /// update the model and relayout once (zoom and current page preserved).</summary>
  private void CheckLearnedSize(int page)
  {
    if (_src == null || page >= PageCount) return;
    Size learned = _src.PageSize(page);
    Size old = _base[page];
    // Differences under half a point are ignored, so rounding in the source does not trigger a
    // relayout.
    if (Math.Abs(learned.Width - old.Width) < 0.5 && Math.Abs(learned.Height - old.Height) < 0.5) return;
    _base[page] = learned;
    _commonW = -1;
    PageSizeLearned?.Invoke(page);
    // Several size discoveries in one render burst collapse into one background relayout.
    if (_relayoutQueued) return;
    _relayoutQueued = true;
    _sv.Dispatcher.BeginInvoke(new Action(() =>
    {
      _relayoutQueued = false;
      RelayoutKeepingPosition();
    }), DispatcherPriority.Background);
  }

  private void RelayoutKeepingPosition()
  {
    if (PageCount == 0) return;
    int s = FindSpread(_sv.VerticalOffset);
    // The position is kept as an offset inside the spread, which survives size changes to earlier
    // spreads.
    double off = _sv.VerticalOffset - _sTop[s];
    if (Mode != ZoomMode.Custom) _zoom = FitZoom(Mode);
    Relayout();
    _sv.UpdateLayout();
    _layingOut = true;
    try
    {
      if (_layout == ViewLayout.Continuous) _sv.ScrollToVerticalOffset(Math.Max(0, _sTop[s] + off));
    }
    finally { _layingOut = false; }
    if (_layout == ViewLayout.Flip) CenterHorizontally(_curSpread);
    UpdateVisible();
    RaiseZoom();
  }

  // ---------------- visible visuals ----------------

  private void UpdateVisible()
  {
    if (PageCount == 0) return;
    var show = new HashSet<int>();
    if (_layout == ViewLayout.Flip)
    {
      foreach (int p in _spreads[_curSpread]) show.Add(p);
    }
    else
    {
      double vy = _sv.VerticalOffset, vh = Math.Max(1, _sv.ViewportHeight);
      // Half a viewport above and a screen-and-a-half below are kept live, so scrolling
      // reveals already-rendered pages.
      int first = FindSpread(vy - vh * 0.5), last = FindSpread(vy + vh * 1.5);
      for (int s = first; s <= last; s++) foreach (int p in _spreads[s]) show.Add(p);

      // current page = spread at the viewport's reading anchor (a third down); at either
      // end of the scroll range the nearest spread wins, so paging reaches the last/first
      int cs = FindSpread(vy + vh / 3);
      // At the scroll ends the anchor a third down may never reach the first or last spread, so
      // those are forced.
      if (vy + vh >= _sv.ExtentHeight - 2) cs = _spreads.Count - 1;
      if (vy <= 1) cs = 0;
      int current = _spreads[cs][0];
      if (current != _current) { _current = current; RaisePage(); }
    }

    foreach (int p in _visuals.Keys.Where(k => !show.Contains(k)).ToList())
    {
      _canvas.Children.Remove(_visuals[p].Root);
      _visuals.Remove(p);
      StopAnimation(p);
    }
    foreach (int p in show)
    {
      if (!_visuals.ContainsKey(p))
      {
        PageVisual v = MakeVisual();
        _visuals[p] = v;
        _canvas.Children.Add(v.Root);
        Place(p, v);
        CacheEntry c;
        // A cached bitmap at another rotation is not shown; the visual stays blank until Pump
        // re-renders it.
        if (_cache.TryGetValue(p, out c) && c.Rot == _rot) v.Image.Source = c.Bitmap;
      }
    }
    Pump();
    StartAnimations();
  }

  private void Place(int i, PageVisual v)
  {
    v.Root.Width = _w[i]; v.Root.Height = _h[i];
    Canvas.SetLeft(v.Root, _x[i]);
    Canvas.SetTop(v.Root, _top[i]);
    DrawOverlay(i, v);
  }

  private static PageVisual MakeVisual()
  {
    var img = new Image { Stretch = Stretch.Fill };
    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
    var ov = new Canvas { IsHitTestVisible = false };
    var root = new Grid
    {
      Background = Brushes.White,
      Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 1, Opacity = 0.12, Color = Colors.Black }
    };
    root.Children.Add(img);
    root.Children.Add(ov);
    return new PageVisual { Root = root, Image = img, Overlay = ov };
  }

  private void ClearVisuals()
  {
    StopAnimations();
    foreach (var v in _visuals.Values) _canvas.Children.Remove(v.Root);
    _visuals.Clear();
  }

  // ---------------- wheel paging at the scroll edges ----------------

  private void OnWheel(object sender, MouseWheelEventArgs e)
  {
    // flip layout only: a wheel tick that can't scroll further steps to the
    // next/previous spread, or reports the edge when there is none
    if (_layout != ViewLayout.Flip || PageCount == 0) return;
    // Ctrl+wheel is left to the owner, which zooms with it.
    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) return;
    bool down = e.Delta < 0;
    bool noScroll = _sv.ExtentHeight <= _sv.ViewportHeight + 1;
    bool atTop = _sv.VerticalOffset <= 1;
    bool atBottom = _sv.VerticalOffset + _sv.ViewportHeight >= _sv.ExtentHeight - 1;
    if (noScroll || (down && atBottom) || (!down && atTop))
    {
      e.Handled = true;
      if (!CanStep(down ? +1 : -1)) { EdgeReached?.Invoke(down ? +1 : -1); return; }
      Step(down ? +1 : -1);
      // stepping back lands at the previous spread's bottom
      if (!down && !noScroll) _sv.ScrollToBottom();
    }
  }

  private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

  // ---------------- search overlays ----------------

  private void RedrawOverlays()
  {
    foreach (var kv in _visuals) DrawOverlay(kv.Key, kv.Value);
  }

  private void DrawOverlay(int page, PageVisual v)
  {
    v.Overlay.Children.Clear();
    double w = _w[page], h = _h[page];
    var sel = SelectionRects(page);
    if (sel != null)
      foreach (var raw in sel)
      {
        Rect r = RotateRect(raw, _rot);
        var rect = new Rectangle
        {
          Width = Math.Max(1, r.Width * w), Height = Math.Max(1, r.Height * h),
          Fill = SelBrush
        };
        Canvas.SetLeft(rect, r.X * w); Canvas.SetTop(rect, r.Y * h);
        v.Overlay.Children.Add(rect);
      }
    if (_hits.Count == 0) return;
    for (int i = 0; i < _hits.Count; i++)
    {
      SearchHit hit = _hits[i];
      if (hit.Page != page) continue;
      bool cur = i == _hitIndex;
      foreach (Rect raw in hit.Rects)
      {
        Rect r = RotateRect(raw, _rot);
        var rect = new Rectangle
        {
          Width = Math.Max(2, r.Width * w), Height = Math.Max(2, r.Height * h),
          Fill = cur ? HitCurrentBrush : HitBrush,
          Stroke = cur ? HitCurrentLine : null,
          StrokeThickness = cur ? 1.5 : 0,
          RadiusX = 2, RadiusY = 2
        };
        Canvas.SetLeft(rect, r.X * w); Canvas.SetTop(rect, r.Y * h);
        v.Overlay.Children.Add(rect);
      }
    }
  }

  /// <summary>Map a normalized rect from unrotated document pixels to the
  /// displayed (rotated) page.</summary>
  private static Rect RotateRect(Rect r, int rot)
  {
    switch (((rot % 4) + 4) % 4)
    {
      // Each case matches UnrotatePoint's inverse; e.g. at 90° the point (0.2,0.1) maps to
      // (0.9,0.2).
      case 1: return new Rect(1.0 - r.Bottom, r.Left, r.Height, r.Width);   // 90° CW
      case 2: return new Rect(1.0 - r.Right, 1.0 - r.Bottom, r.Width, r.Height);
      case 3: return new Rect(r.Top, 1.0 - r.Right, r.Height, r.Width);     // 270° CW
      default: return r;
    }
  }

  /// <summary>Inverse of <see cref="RotateRect"/>: a point on the displayed page
  /// back to unrotated document coords (rot=90 → (Y, 1-X), etc.).</summary>
  private static Point UnrotatePoint(Point p, int rot)
  {
    switch (((rot % 4) + 4) % 4)
    {
      case 1: return new Point(p.Y, 1 - p.X);
      case 2: return new Point(1 - p.X, 1 - p.Y);
      case 3: return new Point(1 - p.Y, p.X);
      default: return p;
    }
  }

  // ---------------- text selection & copy ----------------

  /// <summary>True when a (non-empty) selection exists.</summary>
  public bool HasSelection { get { return _selPageA >= 0 && _selPageB >= 0; } }

  private void ResetSelection()
  {
    _selPageA = _selPageB = -1;
    _anchorPage = _anchorIdx = -1;
    _dragging = false;
    _selRects.Clear();
  }

  /// <summary>Drop any selection and repaint.</summary>
  public void ClearSelection()
  {
    if (!HasSelection) return;
    ResetSelection();
    RedrawOverlays();
    RaiseSelection();
  }

  /// <summary>Select the whole document (text layer present).</summary>
  public void SelectAll()
  {
    if (PageCount == 0 || _text == null) return;
    // int.MaxValue is clamped to the last character of each page in RangeOf.
    SetSelection(0, 0, PageCount - 1, int.MaxValue);   // clamped per page later
    RaiseSelection();
  }

  /// <summary>Select one page's text (from the page list's context menu).</summary>
  public void SelectPage(int page)
  {
    if (PageCount == 0 || _text == null) return;
    page = Math.Max(0, Math.Min(PageCount - 1, page));
    SetSelection(page, 0, page, int.MaxValue);
    RaiseSelection();
  }

  /// <summary>The page under a point in this viewer's own coordinate space
  /// (clamped to the nearest page), for routing a context-menu action.</summary>
  public int PageAtView(Point inView)
  {
    if (PageCount == 0) return 0;
    Point local;
    return HitPage(new Point(inView.X + _sv.HorizontalOffset, inView.Y + _sv.VerticalOffset), out local);
  }

  /// <summary>Selected text in reading order (empty when nothing is selected).</summary>
  public string SelectedText()
  {
    if (!HasSelection || _text == null) return "";
    var sb = new System.Text.StringBuilder();
    for (int p = _selPageA; p <= _selPageB; p++)
    {
      int start, count;
      if (!RangeOf(p, out start, out count)) continue;
      string t = _text.GetText(p, start, count);
      // A break is inserted between pages only when the previous text did not already end with
      // one.
      if (sb.Length > 0 && t.Length > 0 && !EndsWithBreak(sb)) sb.Append("\r\n");
      sb.Append(t);
    }
    return sb.ToString();
  }

  /// <summary>True when the text collected so far already ends with a line break,
  /// so no synthetic break is needed between pages.</summary>
  private static bool EndsWithBreak(System.Text.StringBuilder sb)
  {
    char c = sb[sb.Length - 1];
    return c == '\n' || c == '\r';
  }

  private void SetSelection(int pa, int ia, int pb, int ib)
  {
    if (pb < pa || (pb == pa && ib < ia))
    {
      // Endpoints are normalized to reading order, so backward drags give the same range as
      // forward ones.
      int tp = pa; pa = pb; pb = tp; int ti = ia; ia = ib; ib = ti;
    }
    // Unchanged selections skip the overlay redraw, which fires on every mouse move.
    if (pa == _selPageA && ia == _selIdxA && pb == _selPageB && ib == _selIdxB) return;
    _selPageA = pa; _selIdxA = ia; _selPageB = pb; _selIdxB = ib;
    _selRects.Clear();
    RedrawOverlays();
  }

  /// <summary>Character range of a page within the selection: start/count, both
  /// page-local. Returns false when the page isn't part of the selection.</summary>
  private bool RangeOf(int page, out int start, out int count)
  {
    start = 0; count = 0;
    if (!HasSelection || _text == null || page < _selPageA || page > _selPageB) return false;
    int total = _text.CharCount(page);
    if (total <= 0) return false;
    // Indices are clamped, so the selection of a page that shrank or ended early still yields a
    // valid range.
    start = page == _selPageA ? Math.Min(_selIdxA, total - 1) : 0;
    int end = page == _selPageB ? Math.Min(_selIdxB, total - 1) : total - 1;
    count = end - start + 1;
    return count > 0;
  }

  private Rect[] SelectionRects(int page)
  {
    if (!HasSelection || _text == null || page < _selPageA || page > _selPageB) return null;
    Rect[] rects;
    if (_selRects.TryGetValue(page, out rects)) return rects;
    int start, count;
    rects = RangeOf(page, out start, out count)
        ? _text.RangeRects(page, start, count) : new Rect[0];
    _selRects[page] = rects;
    return rects;
  }

  /// <summary>The page containing a canvas point (nearest when in the gap), with
  /// the point mapped to the page's displayed normalized coords.</summary>
  private int HitPage(Point pt, out Point local)
  {
    int s = FindSpread(pt.Y);
    // Continuous layout: a point in the gap belongs to whichever neighbouring spread is closer.
    if (_layout == ViewLayout.Continuous && s < _spreads.Count - 1
        && pt.Y > _sTop[s] + _sH[s] && pt.Y - (_sTop[s] + _sH[s]) > _sTop[s + 1] - pt.Y)
      s++;
    var sp = _spreads[s];
    int best = sp[0]; double bestDist = double.MaxValue;
    foreach (int p in sp)
    {
      double dx = pt.X < _x[p] ? _x[p] - pt.X : pt.X > _x[p] + _w[p] ? pt.X - (_x[p] + _w[p]) : 0;
      if (dx < bestDist) { bestDist = dx; best = p; }
    }
    // Coordinates are clamped to 0..1, so points in margins or gaps map to the nearest page edge.
    double rx = (pt.X - _x[best]) / _w[best], ry = (pt.Y - _top[best]) / _h[best];
    var n = new Point(Math.Max(0, Math.Min(1, rx)), Math.Max(0, Math.Min(1, ry)));
    local = UnrotatePoint(n, _rot);
    return best;
  }

  private void OnMouseDown(object sender, MouseButtonEventArgs e)
  {
    if (_src == null || PageCount == 0) return;
    _sv.Focus();                                       // so Ctrl+C targets this viewer
    if (_text == null) return;
    Point local;
    int p = HitPage(e.GetPosition(_canvas), out local);
    if (e.ClickCount == 2)
    {
      int c = _text.CharAt(p, local.X, local.Y, false);
      if (c >= 0)
      {
        int a, b;
        _text.WordAt(p, c, out a, out b);
        SetSelection(p, a, p, b);
        RaiseSelection();
      }
      e.Handled = true;
      return;
    }
    _anchorPage = p;
    // The anchor may be -1 over blank space; OnMouseMove then sets it from the first character
    // reached.
    _anchorIdx = _text.CharAt(p, local.X, local.Y, true);
    _dragging = true; _dragMoved = false;
    _downPoint = e.GetPosition(_canvas);
    _canvas.CaptureMouse();
    e.Handled = true;
  }

  private void OnMouseMove(object sender, MouseEventArgs e)
  {
    if (!_dragging || _text == null) return;
    Point pos = e.GetPosition(_canvas);
    if (!_dragMoved)
    {
      // Movements under 3 units count as a click, which clears the selection on release.
      if (Math.Abs(pos.X - _downPoint.X) < 3 && Math.Abs(pos.Y - _downPoint.Y) < 3) return;
      _dragMoved = true;
    }
    // autoscroll while dragging past the viewer's edges (measured on the viewer,
    // not the canvas, so it works at any zoom and in either layout)
    Point vp = e.GetPosition(_sv);
    // Scroll speed grows with distance past the 24-unit edge zone and is capped at 60 units per
    // move.
    if (vp.Y < 24) _sv.ScrollToVerticalOffset(_sv.VerticalOffset - Math.Min(60, 24 - vp.Y + 8));
    else if (vp.Y > _sv.ViewportHeight - 24)
      _sv.ScrollToVerticalOffset(_sv.VerticalOffset + Math.Min(60, vp.Y - _sv.ViewportHeight + 32));
    Point local;
    int p = HitPage(pos, out local);
    int c = _text.CharAt(p, local.X, local.Y, true);
    if (_anchorPage < 0 || _anchorIdx < 0)
    {
      if (c < 0) return;
      _anchorPage = p; _anchorIdx = c;
    }
    if (c < 0) return;
    SetSelection(_anchorPage, _anchorIdx, p, c);
  }

  private void OnMouseUp(object sender, MouseButtonEventArgs e)
  {
    if (!_dragging) return;
    EndDrag();
    // A plain click without a drag clears the selection.
    if (!_dragMoved) ClearSelection();
    else RaiseSelection();
    e.Handled = true;
  }

  private void EndDrag()
  {
    _dragging = false;
    if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
  }

  // ---------------- render cache + worker pump ----------------

  /// <summary>Device pixels per WPF unit (non-1.0 under system DPI scaling).</summary>
  private double DeviceScale()
  {
    var src = PresentationSource.FromVisual(_sv);
    return src != null && src.CompositionTarget != null ? src.CompositionTarget.TransformToDevice.M11 : 1.0;
  }

  private int WantedPx(int page)
  {
    double wantW = _w[page] * DeviceScale();
    // Widths round up to multiples of 32 device pixels, so nearby zoom levels share one request
    // size, and are capped at 8000; e.g. a 700-unit page at 1.5 scaling wants 1050, which rounds
    // to 1056.
    return (int)Math.Min(8000, Math.Ceiling(wantW / 32) * 32);
  }

  /// <summary>Most urgent missing work: visible pages nearest the current one,
  /// then background thumbnails.</summary>
  private Job PickNext()
  {
    if (_src == null || PageCount == 0) return null;
    // Visible pages are rendered nearest the current page first.
    foreach (int p in _visuals.Keys.OrderBy(k => Math.Abs(k - _current)))
    {
      if (_failed.Contains(p)) continue;
      int want = WantedPx(p);
      CacheEntry c;
      // A cached bitmap is reused while it is at least 92% of the wanted width and at the current
      // rotation; the slack avoids re-rendering on small zoom changes, e.g. want 1024 accepts a
      // 960-px entry (960 ≥ 942).
      if (!_cache.TryGetValue(p, out c) || c.Rot != _rot || c.Px < want * 0.92)
        return new Job { Page = p, Px = want, Rot = _rot };
    }
    if (NextThumb != null)
    {
      int? p = NextThumb();
      if (p.HasValue && p.Value >= 0 && p.Value < PageCount)
        return new Job { Page = p.Value, Px = ThumbPixelWidth != null ? ThumbPixelWidth(p.Value) : 200, Rot = _rot, Thumb = true };
    }
    return null;
  }

  private async void Pump()
  {
    // Pump is re-entered from UpdateVisible on every scroll; this flag keeps a single async loop
    // running, and that loop re-picks work after each await so it follows the latest viewport.
    if (_pumping) return;
    _pumping = true;
    try
    {
      while (true)
      {
        Job job = PickNext();
        if (job == null) break;
        int gen = _docGen;
        IPageSource src = _src;
        BitmapSource bmp = null;
        // The worker only sees locals captured here (document generation, source, job), so a
        // document swap during the await cannot leak a stale bitmap into the new document's cache.
        try { bmp = await Task.Run(() => src.Render(job.Page, job.Px, job.Rot, false)); }
        catch { bmp = null; }     // treat as a page failure, not a silent stall (the pump won't retry)
        // A render that finishes after Open or Close has bumped _docGen belongs to the old
        // document; it is dropped before it can touch _base, the cache or the thumbnail callback.
        if (gen != _docGen) continue; // document replaced meanwhile
        // Only a successful render is allowed to update the page size; a failed one leaves the
        // catalog value in place.
        if (bmp != null) CheckLearnedSize(job.Page);
        if (job.Thumb) { ThumbRendered?.Invoke(job.Page, bmp, job.Rot); continue; }
        if (bmp == null) { _failed.Add(job.Page); PageFailed?.Invoke(job.Page); continue; }
        Store(job.Page, bmp, job.Px, job.Rot);
      }
    }
    finally { _pumping = false; }
  }

  private void Store(int page, BitmapSource bmp, int px, int rot)
  {
    CacheEntry old;
    // The replaced entry's pixels are subtracted first so the running total counts each page once.
    if (_cache.TryGetValue(page, out old)) _cachePixels -= old.Pixels;
    var e = new CacheEntry { Bitmap = bmp, Px = px, Rot = rot, Pixels = (long)bmp.PixelWidth * bmp.PixelHeight };
    _cache[page] = e; _cachePixels += e.Pixels;
    PageVisual v;
    // An animated page's visual is driven by its timer; writing the still bitmap here would
    // overwrite the current frame.
    if (rot == _rot && !_anims.ContainsKey(page) && _visuals.TryGetValue(page, out v))
      v.Image.Source = bmp;
    // evict non-visible entries, farthest from the current page first
    if (_cachePixels > CacheLimitPixels)
    {
      // Only entries without a visual are evicted, so the cache can stay above the limit when
      // every cached page is on screen. The farthest page from the current one is removed first.
      foreach (int k in _cache.Keys.Where(k => !_visuals.ContainsKey(k)).OrderByDescending(k => Math.Abs(k - _current)).ToList())
      {
        _cachePixels -= _cache[k].Pixels; _cache.Remove(k);
        // Eviction stops at 80% of the limit (48M pixels), giving hysteresis so the next few
        // stores don't evict again.
        if (_cachePixels <= CacheLimitPixels * 8 / 10) break;
      }
    }
  }

  private sealed class Job { public int Page, Px, Rot; public bool Thumb; }
  private sealed class PageVisual { public Grid Root; public Image Image; public Canvas Overlay; }
  private sealed class CacheEntry { public BitmapSource Bitmap; public int Px, Rot; public long Pixels; }

  // ---------------- animated pages (GIF/APNG) ----------------

  private async void StartAnimations()
  {
    if (_src == null) return;
    foreach (int p in _visuals.Keys.ToList())
    {
      // A page that left the view while an earlier page's query ran is skipped unmarked, so it is
      // checked again when it reappears.
      if (_animChecked.Contains(p) || !_visuals.ContainsKey(p)) continue;
      // Marked before the await so overlapping StartAnimations calls don't query the same page
      // twice; StopAnimation clears the mark so the page is checked again when it reappears.
      _animChecked.Add(p);
      int gen = _docGen;
      int rot = _rot;
      IPageSource src = _src;
      AnimFrames anim = null;
      try { anim = await Task.Run(() => src.GetAnimation(p, rot)); }
      catch { anim = null; }
      // The animation is dropped if the document, the rotation or the visibility changed during
      // the await, or if another pass already started one for this page. Single-frame images stay
      // as still renders.
      if (anim == null || anim.Frames.Count < 2 || gen != _docGen || rot != _rot
          || !_visuals.ContainsKey(p) || _anims.ContainsKey(p)) continue;
      var st = new AnimState { Anim = anim, Index = 0 };
      st.Timer = new DispatcherTimer { Interval = anim.Delays[0] };
      st.Timer.Tick += (s, e) =>
      {
        PageVisual v;
        // The timer stops itself once its page has scrolled out of view.
        if (!_visuals.TryGetValue(p, out v)) { StopAnimation(p); return; }
        st.Index = (st.Index + 1) % st.Anim.Frames.Count;
        v.Image.Source = st.Anim.Frames[st.Index];
        st.Timer.Interval = st.Anim.Delays[st.Index];
      };
      _anims[p] = st;
      _visuals[p].Image.Source = anim.Frames[0];
      st.Timer.Start();
    }
  }

  private void StopAnimation(int page)
  {
    AnimState st;
    if (_anims.TryGetValue(page, out st)) { st.Timer.Stop(); _anims.Remove(page); }
    // Removing the check mark lets the page's animation restart when it becomes visible again.
    _animChecked.Remove(page);
  }

  private void StopAnimations()
  {
    foreach (var st in _anims.Values) st.Timer.Stop();
    _anims.Clear();
    _animChecked.Clear();
  }

  // ---------------- events ----------------

  private void RaisePage() { CurrentPageChanged?.Invoke(); }
  private void RaiseZoom() { ZoomChanged?.Invoke(); }
  private void RaiseSelection() { SelectionChanged?.Invoke(); }
}

}
