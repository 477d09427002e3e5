/*
 * Opens a single picture, with the other pictures in its folder as pages, or a zip or cbz archive,
 * as an IPageSource and shows it through a PageViewer. The window keeps the toolbar, the two
 * thumbnail lists, search, the info panel, full screen and the slide show in step with the viewer
 * through the viewer's events and callbacks. Opening runs OpenWithDialogAsync, OnDrop or the
 * command line into OpenFileAsync, which builds the source on a worker thread while _busy is set,
 * then into ShowSource, which resets search, rebuilds _pages, opens the viewer and only then
 * disposes the previous source. Page changes come back through OnViewerPage, and thumbnail work is
 * pulled by the viewer through NextThumb and reported to OnThumbRendered. Search results and info
 * rows are computed off the UI thread, and late results are dropped by checking the current
 * source, a cancellation token or a generation counter.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Imiji
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cell size handed to every PageItem.SetBox call, both when a source is loaded and
        /// whenever the rotation or a learned page size changes.
        /// </summary>
        private const double ThumbBox = 100;

        /// <summary>
        /// Created once in the constructor and never replaced; zoom, rotation, layout, current page
        /// and selection are all read back from it rather than stored here.
        /// </summary>
        private readonly PageViewer _viewer;
        /// <summary>
        /// Shared as ItemsSource by SideList and StripList, so a list index is a page number:
        /// ShowSource adds one item per page in order from 0.
        /// </summary>
        private readonly ObservableCollection<PageItem> _pages = new ObservableCollection<PageItem>();

        /// <summary>
        /// Null until the first successful open; ShowSource swaps it and disposes the previous one,
        /// and the Closed handler disposes the last one.
        /// </summary>
        private IPageSource _src;
        /// <summary>
        /// Path of the picture or archive that was opened, not of the current page; it seeds the
        /// open dialog folder, the title and the neighbouring-archive lookup.
        /// </summary>
        private string _path;
        /// <summary>
        /// True only while OpenFileAsync builds a source; opening, dropping and printing refuse to
        /// start while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Raised while OnViewerPage pushes the current page into the lists, so the selection
        /// handlers do not send the same page back to the viewer.
        /// </summary>
        private bool _syncingSide;
        private ScrollViewer _sideScroll;     // 왼쪽 목록의 스크롤 (보이는 칸 계산용)

        // 찾기
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// Kept in page order even though pages are searched starting from the current one;
        /// _hitIndex is -1 whenever there is no current hit.
        /// </summary>
        private List<SearchHit> _hits = new List<SearchHit>();
        private int _hitIndex = -1;
        /// <summary>
        /// Text of the last search started; Enter or the arrow buttons compare the box against it
        /// to choose between a new search and moving to the next hit.
        /// </summary>
        private string _searchText = "";
        /// <summary>
        /// Becomes true only after every page has been searched; until then the count shows a
        /// trailing plus and a progress tooltip.
        /// </summary>
        private bool _searchDone;

        /// <summary>
        /// Semicolon-separated wildcards reused in two entries of the open dialog filter.
        /// </summary>
        private const string ImagePattern = "*.jpg;*.jpeg;*.jfif;*.png;*.gif;*.bmp;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif;*.ico";

        /// <summary>
        /// Reset to 0 in ShowSource because new items are boxed upright; OnViewerZoom compares it
        /// with the viewer's rotation to know when to re-box every item.
        /// </summary>
        private int _thumbRotShown;                               // 보이는 목록 그림이 이미 돌아간 상태
        /// <summary>
        /// Starts as Bottom; CycleList moves it Bottom, Left, Hidden, and full screen forces Hidden
        /// while saving the old value.
        /// </summary>
        private ListMode _listMode = ListMode.Bottom;
        /// <summary>
        /// Captured from the strip's scroll events, and null until the first one, in which case
        /// NextThumb uses a fixed range.
        /// </summary>
        private ScrollViewer _stripScroll;

        private int _infoGen;                 // 정보 창을 새로 그린 번호 (늦게 끝난 결과는 버린다)
        /// <summary>
        /// Set after the first codec prompt, so the extension question is asked at most once while
        /// this window lives.
        /// </summary>
        private bool _codecAsked;

        // 화면 모드·슬라이드 쇼
        private DispatcherTimer _slide;
        /// <summary>
        /// Interval of the last slide show started, used again when S starts one without the menu.
        /// </summary>
        private int _slideSec = 3;
        /// <summary>
        /// Created on the first toast and reused; each toast restarts it so the newest message
        /// stays up for the full two seconds.
        /// </summary>
        private DispatcherTimer _toastTimer;
        /// <summary>
        /// Together with _edgeAt, remembers the direction and time of the last attempt to step past
        /// the first or last page, for the two-press rule in OpenNeighbor.
        /// </summary>
        private int _edgeDir;
        private DateTime _edgeAt = DateTime.MinValue;

        // 전체 화면
        private bool _full;
        /// <summary>
        /// These fields hold what full screen changes, so leaving it can restore the list mode,
        /// info panel, window state, margin and view background.
        /// </summary>
        private ListMode _listBefore = ListMode.Bottom;
        private bool _infoBefore;
        private WindowState _stateBefore;
        private Thickness _marginBefore;
        private Brush _viewBgBefore;

        /// <summary>
        /// Named elements exist only after InitializeComponent, and _viewer must exist before the
        /// handlers, the menu and ApplyListMode refer to it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The chip shows the version followed by a marker of whether the app runs as an
            // installed or a portable copy.
            ChipVersion.Text = "v" + AppInfo.Version + (AppInfo.IsInstalled ? " · 설치판" : " · 휴대용");
            UpdateDefaultAppButton();
            // Rechecked on every activation, since the default app can be changed in the settings
            // window that OnDefaultApp opens.
            Activated += (s, e) => UpdateDefaultAppButton();

            SideList.ItemsSource = _pages;
            StripList.ItemsSource = _pages;
            // The viewer draws into ViewCanvas inside ViewScroll; this window only sends it
            // commands and listens to it.
            _viewer = new PageViewer(ViewScroll, ViewCanvas);
            _viewer.CurrentPageChanged += OnViewerPage;
            _viewer.ZoomChanged += OnViewerZoom;

            // 목록 그림을 보이는 것부터 그림
            _viewer.NextThumb = NextThumb;
            // Thumbnail size is asked per page through ThumbPx, so it follows the item's current
            // box and the screen's DPI.
            _viewer.ThumbPixelWidth = ThumbPx;
            _viewer.ThumbRendered = OnThumbRendered;
            // Page sizes can be unknown when the list is built; when the viewer learns one, the
            // item's aspect and box are redone from it.
            _viewer.PageSizeLearned = page =>
            {
                // A report for a page beyond the list, or with no source, is ignored.
                if (_src == null || page >= _pages.Count) return;
                Size s = _src.PageSize(page);
                // A width of zero or less means the size is still unknown; skipping also avoids
                // dividing by zero.
                if (s.Width <= 0) return;
                _pages[page].SetAspect(s.Height / s.Width);
                // 칸 크기는 지금 돌린 모양대로 다시 잡는다. 쪽 모양을 모를 때 0으로 두었던 칸도 여기서 정해진다.
                _pages[page].SetBox(ThumbBox, _viewer.Rotation % 2 == 1);
            };
            // The hint appears only when a selection exists; clearing a selection leaves the
            // status as it was.
            _viewer.SelectionChanged += () =>
            {
                if (_viewer.HasSelection) SetStatus("글자를 골랐습니다 · Ctrl+C로 복사", "StIdle");
            };
            BuildViewMenu();
            _viewer.PageFailed += OnPageFailed;
            // The viewer reports attempts to step past either end; in an archive these may move to
            // the next or previous archive file.
            _viewer.EdgeReached += dir => OpenNeighbor(dir);
            // With no document yet, these lay out the bottom strip and disable every document
            // control.
            ApplyListMode();
            UpdateToolbar();

            Loaded += OnLoaded;
            // Search is cancelled first so a running search loop stops at its next check before
            // the viewer and the source are closed.
            Closed += (s, e) =>
            {
                CancelSearch();
                _viewer.Close();
                if (_src != null) _src.Dispose();
            };
        }

        /// <summary>
        /// Command-line arguments after the executable path are scanned, and the first one that can
        /// be opened and exists is shown before any update check runs.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // 탐색기에서 연결해 켰으면 그 사진을 바로 연다
            string arg = Environment.GetCommandLineArgs().Skip(1).FirstOrDefault(a => CanOpen(a) && File.Exists(a));
            if (arg != null) await OpenFileAsync(arg);

            // Right after an update the post-update steps and the install repair run; otherwise
            // the automatic check runs and is given a way to read _busy.
            if (App.JustUpdated)
            {
                UpdateService.AfterUpdate(this);
                await UpdateService.RepairInstallAsync(this);
            }
            else await UpdateService.AutoCheckAsync(this, () => _busy);
        }

        // 오른쪽 아래 버전 표시를 누르면 업데이트를 확인한다 (늘 묻는다)
        private async void OnVersionChip(object sender, MouseButtonEventArgs e)
        {
            // Passes the same _busy reader as the automatic check.
            await UpdateService.ManualCheckAsync(this, () => _busy);
        }

        // ---------------- 열기 ----------------

        private async void OnOpen(object sender, RoutedEventArgs e) => await OpenWithDialogAsync();

        /// <summary>
        /// Accepts anything ImageSource classes as a picture or as an archive; File.Exists is
        /// checked separately by the callers.
        /// </summary>
        private static bool CanOpen(string path) => ImageSource.IsImage(path) || ImageSource.IsArchive(path);

        /// <summary>
        /// The filter offers three entries: every openable type, pictures only, and zip or cbz
        /// archives only.
        /// </summary>
        private async Task OpenWithDialogAsync()
        {
            if (_busy) return;
            var dlg = new OpenFileDialog
            {
                Title = "파일 열기",
                Filter = "볼 수 있는 파일|" + ImagePattern + ";*.zip;*.cbz|"
                         + "사진|" + ImagePattern + "|"
                         + "만화 압축 파일 (*.zip, *.cbz)|*.zip;*.cbz",
            };
            if (_path != null)
            {
                // GetDirectoryName can throw on a malformed path; the dialog then opens in its
                // default folder.
                try { dlg.InitialDirectory = Path.GetDirectoryName(_path); } catch { }
            }
            // ShowDialog returns a nullable bool, and only true means a file was chosen.
            if (dlg.ShowDialog(this) == true)
                await OpenFileAsync(dlg.FileName);
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only when the drop would be accepted, so the cursor already shows a
            // refusal while a file is loading or the type is unknown.
            e.Effects = DroppedFile(e) != null && !_busy ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private async void OnDrop(object sender, DragEventArgs e)
        {
            // A drop while busy is dropped silently; only a drop with no openable file gets a
            // message.
            if (_busy) return;
            string path = DroppedFile(e);
            if (path == null) { MessageDialog.Show(this, "열 수 없는 파일입니다", "사진(jpg · png · gif · bmp · tiff · webp · heic), 만화 압축 파일(zip · cbz)을 열 수 있습니다."); return; }
            await OpenFileAsync(path);
        }

        /// <summary>
        /// Returns the first dropped path that is openable and exists, or null when the data is not
        /// a file list or nothing qualifies.
        /// </summary>
        private static string DroppedFile(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return null;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null) return null;
            return paths.FirstOrDefault(f => CanOpen(f) && File.Exists(f));
        }

        // ---------------- 파일 열기 ----------------

        private async Task OpenFileAsync(string path)
        {
            // A second request while a source is being built is ignored instead of queued.
            if (_busy) return;
            bool archive = ImageSource.IsArchive(path);
            SetBusy(true, archive ? "압축 파일을 여는 중..." : "사진을 여는 중...");
            IPageSource src;
            try
            {
                // Building the source may scan a folder or read an archive, so it runs on a worker
                // thread; the finally below clears _busy on success and on the early return from
                // the catch.
                src = await Task.Run(() => archive ? (IPageSource)new ZipImageSource(path) : new FolderImageSource(path));
            }
            catch (Exception ex)
            {
                SetStatus("열지 못했습니다", "StErr");
                MessageDialog.Show(this, "열지 못했습니다",
                    ex is OpenException ? ex.Message : "원인: " + ex.Message + "\n\n파일이 깨졌거나 지원하지 않는 형식일 수 있습니다.");
                return;
            }
            finally { SetBusy(false, null); }

            // A folder source knows which sibling was chosen and starts there; an archive starts
            // at its first page.
            var folder = src as FolderImageSource;
            // Every new file opens in one-page flip mode, left to right, with no separate cover,
            // whatever layout the previous file used.
            ShowSource(src, path, ViewLayout.Flip, 1, false, false,
                       folder != null ? folder.StartIndex : 0,
                       archive ? "열었습니다 · 그림 " + src.PageCount + "장" : "같은 폴더의 사진 " + src.PageCount + "장");
        }

        /// <summary>
        /// Search is cancelled and cleared before _src changes, so a search still running sees that
        /// its source is no longer current and stops.
        /// </summary>
        private void ShowSource(IPageSource src, string path, ViewLayout layout, int perSpread, bool rtl, bool cover, int start, string status)
        {
            CancelSearch();
            ClearSearch();
            var old = _src;
            _src = src;
            _path = path;
            _thumbRotShown = 0;
            _pages.Clear();
            var items = new List<PageItem>(src.PageCount);
            for (int i = 0; i < src.PageCount; i++)
            {
                Size s = src.PageSize(i);
                // When a page size is unknown, a fixed fallback aspect is used until
                // PageSizeLearned supplies the real one.
                var item = new PageItem(i, s.Width > 0 ? s.Height / s.Width : 1.414);
                item.SetBox(ThumbBox, false);     // 칸 크기를 바로 잡아 레이아웃이 뒤늦게 줄어들지 않게 한다
                items.Add(item);
            }
            // Items are built into a separate list first, so each one already has its box when the
            // list controls see it.
            foreach (PageItem it in items) _pages.Add(it);
            DropGuide.Visibility = Visibility.Collapsed;
            ViewScroll.Visibility = Visibility.Visible;
            // ViewScroll was just made visible; forcing layout gives it its real size before the
            // viewer opens and fits the first page.
            ViewScroll.UpdateLayout();
            _viewer.NoEnlarge = src is FolderImageSource;     // 한 장짜리 사진 파일을 억지로 키우지 않는다
            // The viewer is switched to the new source before the old one is disposed.
            _viewer.Open(src, layout, perSpread, rtl, cover, start);
            if (old != null) old.Dispose();

            ChipFileBox.Visibility = Visibility.Visible;
            ChipFileBox.ToolTip = path;
            SetStatus(status, "StOk");
            UpdateToolbar();
            UpdateTitle();

            // Focus goes to the view so keyboard navigation works right after opening.
            ViewScroll.Focus();
        }

        /// <summary>
        /// For a folder the title is the current picture's name, or the opened file's name when the
        /// page has none; for an archive it is the archive name followed by the entry name, for
        /// example "a.cbz · 001.jpg".
        /// </summary>
        private void UpdateTitle()
        {
            if (_src == null) return;
            string nameBase = Path.GetFileName(_path);
            string pageName = _src.PageName(_viewer.CurrentPage);
            string name;
            if (_src is FolderImageSource) name = pageName ?? nameBase;
            else name = pageName != null ? nameBase + " · " + pageName : nameBase;
            ChipFile.Text = name;
            Title = name + " - imiji";
        }

        // ---------------- 보기 ----------------

        private void OnViewerPage()
        {
            // Text is not replaced while the user is typing a page number into the box.
            if (!PageBox.IsKeyboardFocused)
                PageBox.Text = _viewer.HasDocument ? (_viewer.CurrentPage + 1).ToString() : "";
            BtnPrev.IsEnabled = _viewer.HasDocument && _viewer.CanStep(-1);
            BtnNext.IsEnabled = _viewer.HasDocument && _viewer.CanStep(1);
            UpdateTitle();
            UpdateInfo();
            // The index is checked against _pages because the viewer can report a page before the
            // list matches the source.
            if (_viewer.HasDocument && _viewer.CurrentPage < _pages.Count)
            {
                // Selection changes raised by these lines would otherwise call GoToPage again; the
                // flag is cleared in finally even if scrolling throws.
                _syncingSide = true;
                try
                {
                    SideList.SelectedIndex = _viewer.CurrentPage;
                    StripList.SelectedIndex = _viewer.CurrentPage;
                    // Only a visible list is scrolled; a hidden one is scrolled when ApplyListMode
                    // shows it.
                    if (SideCard.Visibility == Visibility.Visible) SideList.ScrollIntoView(_pages[_viewer.CurrentPage]);
                    if (StripCard.Visibility == Visibility.Visible) StripList.ScrollIntoView(_pages[_viewer.CurrentPage]);
                }
                finally { _syncingSide = false; }
            }
        }

        /// <summary>
        /// Rotation is also checked here, so a new rotation is picked up by this handler when the
        /// viewer raises ZoomChanged.
        /// </summary>
        private void OnViewerZoom()
        {
            // Zoom is a scale factor, so multiplying by 100 gives the percent shown.
            // For example, a zoom of 1.25 shows "125%".
            string z = Math.Round(_viewer.Zoom * 100) + "%";
            ZoomText.Text = z;
            // The tooltip names the active fit mode with the percentage; in custom zoom it
            // describes what the button offers.
            BtnZoom.ToolTip = _viewer.Mode == ZoomMode.FitWidth ? "지금: 폭 맞춤 " + z
                           : _viewer.Mode == ZoomMode.FitPage ? "지금: 쪽 맞춤 " + z
                           : "배율 고르기 · 폭 맞춤 (Ctrl+0) · 쪽 맞춤";

            // 돌리기가 바뀌면 칸 크기와 목록 그림을 다시 그린다 (칸의 긴 쪽과 짧은 쪽이 바뀐다)
            if (_thumbRotShown != _viewer.Rotation)
            {
                _thumbRotShown = _viewer.Rotation;
                // Odd rotation values swap the long and short sides, so boxes are laid out
                // sideways; for example Rotation 1 or 3 gives vertical true, 0 or 2 false.
                bool vertical = _viewer.Rotation % 2 == 1;
                foreach (PageItem p in _pages) p.SetBox(ThumbBox, vertical);
                // After re-boxing, every item's ThumbRot differs from the new rotation, so
                // NextThumb offers the visible ones again once the viewer is kicked.
                _viewer.Kick();
            }
        }

        private void OnPrevPage(object sender, RoutedEventArgs e) => _viewer.Step(-1);
        private void OnNextPage(object sender, RoutedEventArgs e) => _viewer.Step(1);

        private void OnPageBoxFocus(object sender, KeyboardFocusChangedEventArgs e) => PageBox.SelectAll();

        /// <summary>
        /// Enter reads a 1-based number, so "12" goes to index 11; text that is not a number leaves
        /// the page unchanged.
        /// </summary>
        private void OnPageBoxKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                int n;
                if (int.TryParse(PageBox.Text.Trim(), out n)) _viewer.GoToPage(n - 1);
                ViewScroll.Focus();
                // The box is rewritten with the page the viewer actually shows, whether the entry
                // was valid or not.
                PageBox.Text = (_viewer.CurrentPage + 1).ToString();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape drops the typed text and restores the current page number.
                PageBox.Text = (_viewer.CurrentPage + 1).ToString();
                ViewScroll.Focus();
                e.Handled = true;
            }
        }

        private void OnZoomIn(object sender, RoutedEventArgs e) => _viewer.ZoomIn();
        private void OnZoomOut(object sender, RoutedEventArgs e) => _viewer.ZoomOut();
        private void OnRotate(object sender, RoutedEventArgs e) => _viewer.Rotate();

        // 배율 창 — 폭/쪽 맞춤과 고정 배율
        private void OnZoomMenu(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, so the check marks always reflect the viewer's
            // mode at that moment.
            if (!_viewer.HasDocument) return;
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14 };
            AddMenu(menu, "폭 맞춤  (Ctrl+0)", _viewer.Mode == ZoomMode.FitWidth, () => _viewer.Fit(ZoomMode.FitWidth));
            AddMenu(menu, "쪽 맞춤 (화면에 다 보이게)", _viewer.Mode == ZoomMode.FitPage, () => _viewer.Fit(ZoomMode.FitPage));
            // Actual size is marked only in custom mode with a zoom within 0.005 of 1, so a fit
            // mode that happens to land at 100% is not marked as well.
            AddMenu(menu, "원본 크기  (Ctrl+1)", _viewer.Mode == ZoomMode.Custom && Math.Abs(_viewer.Zoom - 1) < 0.005, () => _viewer.SetZoom(1));
            menu.Items.Add(new Separator());
            foreach (int p in new[] { 50, 75, 100, 125, 150, 200, 300, 400 })
            {
                // A preset is marked when the zoom is within half a percent of it, so 1.249 marks
                // 125%; each lambda keeps its own p because the foreach variable is fresh per
                // iteration.
                AddMenu(menu, p + "%", _viewer.Mode == ZoomMode.Custom && Math.Abs(_viewer.Zoom * 100 - p) < 0.5, () => _viewer.SetZoom(p / 100.0));
            }
            menu.PlacementTarget = BtnZoom;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        // ---------------- 보는 방식 ----------------

        private void UpdateViewButton()
        {
            // With no document the label falls into the continuous branch, so the button still has
            // text before anything is opened.
            string t;
            if (!_viewer.HasDocument || _viewer.Layout == ViewLayout.Continuous)
                t = _viewer.PagesPerSpread == 2 ? "연속 · 두 장" : "연속 보기";
            else if (_viewer.PagesPerSpread == 1) t = "한 장씩";
            else t = _viewer.RightToLeft ? "두 장 · 오른쪽부터" : "두 장씩";
            ViewText.Text = t;
        }

        private void OnViewMenu(object sender, RoutedEventArgs e)
        {
            if (!_viewer.HasDocument) return;
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14 };
            // Current settings are captured when the menu opens, and each item sends a complete
            // layout so only the chosen part changes.
            ViewLayout lay = _viewer.Layout;
            int per = _viewer.PagesPerSpread;
            var rtl = _viewer.RightToLeft;
            var cover = _viewer.CoverAlone;
            Action<ViewLayout, int, bool, bool> apply = (l, p, r, c) => { _viewer.SetLayout(l, p, r, c); UpdateViewButton(); };
            // Single-page layouts always pass right-to-left as false, since reading direction only
            // affects two-page spreads.
            AddMenu(menu, "연속 보기 (위아래로 이어서)", lay == ViewLayout.Continuous && per == 1, () => apply(ViewLayout.Continuous, 1, false, cover));
            AddMenu(menu, "연속 보기 · 두 장씩", lay == ViewLayout.Continuous && per == 2, () => apply(ViewLayout.Continuous, 2, rtl, cover));
            menu.Items.Add(new Separator());
            AddMenu(menu, "한 장씩 넘겨 보기", lay == ViewLayout.Flip && per == 1, () => apply(ViewLayout.Flip, 1, false, cover));
            AddMenu(menu, "두 장씩 넘겨 보기 (왼쪽부터)", lay == ViewLayout.Flip && per == 2 && !rtl, () => apply(ViewLayout.Flip, 2, false, cover));
            AddMenu(menu, "두 장씩 넘겨 보기 (오른쪽부터 · 만화)", lay == ViewLayout.Flip && per == 2 && rtl, () => apply(ViewLayout.Flip, 2, true, cover));
            menu.Items.Add(new Separator());
            // The cover option is enabled only for two pages per spread, and clicking it flips the
            // captured cover value while keeping the other captured settings.
            var coverItem = new MenuItem { Header = "첫 장(표지)은 따로", IsCheckable = true, IsChecked = cover, IsEnabled = per == 2 };
            coverItem.Click += (s2, e2) => apply(lay, per, rtl, !cover);
            menu.Items.Add(coverItem);
            menu.PlacementTarget = BtnView;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Items show a check mark without IsCheckable, so clicking runs the action without
        /// toggling the mark; menus are rebuilt before each showing.
        /// </summary>
        private static void AddMenu(ContextMenu menu, string text, bool check, Action act)
        {
            var it = new MenuItem { Header = text, IsChecked = check };
            it.Click += (s, e) => act();
            menu.Items.Add(it);
        }

        // Ctrl + 휠로도 배율을 조정한다

        private void OnViewWheel(object sender, MouseWheelEventArgs e)
        {
            // Without Ctrl the wheel event is left alone, so the scroll viewer scrolls normally.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || !_viewer.HasDocument) return;
            e.Handled = true;
            Point p = e.GetPosition(ViewScroll);
            // Each notch multiplies or divides by 1.12: from 1.0 one notch in gives 1.12 and two
            // give about 1.254, and one notch out undoes one notch in.
            double factor = e.Delta > 0 ? 1.12 : 1 / 1.12;
            // The pointer position in ViewScroll coordinates is passed along with the new zoom.
            _viewer.SetZoom(_viewer.Zoom * factor, p);
        }

        // ---------------- 목록 ----------------

        private void OnToggleSide(object sender, RoutedEventArgs e) => CycleList();

        // 목록 모양을 한 칸씩 돌린다: 아래 → 왼쪽 → 숨김

        private void CycleList()
        {
            // Bottom goes to Left, Left to Hidden, Hidden back to Bottom.
            _listMode = _listMode == ListMode.Bottom ? ListMode.Left
                     : _listMode == ListMode.Left ? ListMode.Hidden : ListMode.Bottom;
            ApplyListMode();
            SetStatus(_listMode == ListMode.Bottom ? "목록: 아래" : _listMode == ListMode.Left ? "목록: 왼쪽" : "목록 숨김", "StIdle");
        }

        private void ApplyListMode()
        {
            bool left = _listMode == ListMode.Left;
            bool bottom = _listMode == ListMode.Bottom;
            SideCard.Visibility = left ? Visibility.Visible : Visibility.Collapsed;
            // Column and gap widths drop to 0 when the side list is hidden, so the view takes the
            // freed space.
            SideCol.Width = left ? new GridLength(206) : new GridLength(0);
            SideGap.Width = left ? new GridLength(10) : new GridLength(0);
            StripCard.Visibility = bottom ? Visibility.Visible : Visibility.Collapsed;

            // 단추 모양은 목록을 어느 쪽으로 보낼지를 보여 준다
            SideIcon.Data = (Geometry)FindResource(left ? "GeoPanelLeft" : "GeoPanelBottom");

            // Layout is set even before the viewer exists; scrolling and thumbnail work need it.
            if (_viewer == null) return;
            if (_viewer.HasDocument && _viewer.CurrentPage < _pages.Count)
            {
                if (left) SideList.ScrollIntoView(_pages[_viewer.CurrentPage]);
                if (bottom) StripList.ScrollIntoView(_pages[_viewer.CurrentPage]);
            }
            // The viewer is kicked so thumbnails for the list that just became visible get drawn.
            _viewer.Kick();
        }

        private void OnSideSelect(object sender, SelectionChangedEventArgs e)
        {
            // Index -1 happens when the list is cleared for a new source and is not a page to go
            // to.
            if (_syncingSide || SideList.SelectedIndex < 0) return;
            _viewer.GoToPage(SideList.SelectedIndex);
        }

        private void OnStripSelect(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingSide || StripList.SelectedIndex < 0) return;
            _viewer.GoToPage(StripList.SelectedIndex);
        }

        private void OnSideScroll(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged bubbles up from the list's inner ScrollViewer; OriginalSource gives
            // that viewer, which NextThumb reads for the visible range.
            var sv = e.OriginalSource as ScrollViewer;
            if (sv != null) _sideScroll = sv;
            if (_viewer != null) _viewer.Kick();
        }

        private void OnStripScroll(object sender, ScrollChangedEventArgs e)
        {
            var sv = e.OriginalSource as ScrollViewer;
            if (sv != null) _stripScroll = sv;
            if (_viewer != null) _viewer.Kick();
        }

        // 목록 그림을 보이는 것부터 그림 — 보이는 칸 밖으로는 가지 않는다

        private int? NextThumb()
        {
            // Hands the viewer the next visible page whose thumbnail was not drawn at the current
            // rotation, or null when there is nothing to draw, including when the lists are
            // hidden.
            if (_pages.Count == 0) return null;
            // Defaults of 8 for the side list and 14 for the strip cover the time before the first
            // scroll event supplies the real viewport.
            int first = 0, range = 8;
            if (_listMode == ListMode.Left)
            {
                if (_sideScroll != null)
                {
                    // Offsets and viewport sizes are used as item counts, as with item-based
                    // scrolling; for example offset 10.4 and viewport 5.6 give first 10 and range
                    // 8, so pages 10 to 17.
                    first = (int)Math.Floor(_sideScroll.VerticalOffset);
                    range = (int)Math.Ceiling(_sideScroll.ViewportHeight) + 2;
                }
            }
            else if (_listMode == ListMode.Bottom)
            {
                range = 14;
                if (_stripScroll != null)
                {
                    first = (int)Math.Floor(_stripScroll.HorizontalOffset);
                    range = (int)Math.Ceiling(_stripScroll.ViewportWidth) + 2;
                }
            }
            else return null;

            int rot = _viewer.Rotation;
            // The range is clamped to the list, so a viewport larger than the remaining items does
            // not index past the end.
            for (int i = Math.Max(0, first); i < Math.Min(_pages.Count, first + range); i++)
                if (_pages[i].ThumbRot != rot) return i;
            return null;
        }

        /// <summary>
        /// Width in device pixels is the item's display width, at least 40, times the DPI scale; a
        /// width of 100 at 150% scaling asks for 150 pixels, and without a presentation source the
        /// scale stays 1.
        /// </summary>
        private int ThumbPx(int page)
        {
            double dpi = 1;
            var src = PresentationSource.FromVisual(this);
            if (src != null && src.CompositionTarget != null) dpi = src.CompositionTarget.TransformToDevice.M11;
            PageItem item = _pages[page];
            return (int)Math.Ceiling(Math.Max(40, item.DisplayWidth) * dpi);
        }

        private void OnThumbRendered(int page, BitmapSource bmp, int rot)
        {
            // A late report for a page from a replaced, shorter source is ignored.
            if (page >= _pages.Count) return;
            // ThumbRot is recorded even when no bitmap came back, so a page that failed is not
            // offered again at the same rotation.
            _pages[page].ThumbRot = rot;
            if (bmp != null) _pages[page].Thumb = bmp;
        }

        // ---------------- 찾기 ----------------

        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            // Enter with new text starts a search; with the same text it moves to the next hit, or
            // the previous one when Shift is held.
            if (e.Key == Key.Return)
            {
                bool backward = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
                string t = SearchBox.Text.Trim();
                if (t != _searchText) StartSearch(t);
                else MoveHit(backward ? -1 : 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Escape stops any running search, removes the highlights and returns focus to the
                // view.
                CancelSearch();
                ClearSearch();
                SearchBox.Text = "";
                ViewScroll.Focus();
                e.Handled = true;
            }
        }

        private void OnHitNext(object sender, RoutedEventArgs e) => FindOrMove(1);
        private void OnHitPrev(object sender, RoutedEventArgs e) => FindOrMove(-1);

        private void FindOrMove(int dir)
        {
            string t = SearchBox.Text.Trim();
            // An empty box just takes focus instead of starting a search.
            if (t.Length == 0) { SearchBox.Focus(); return; }
            if (t != _searchText) { StartSearch(t); return; }
            MoveHit(dir);
        }

        private void CancelSearch()
        {
            // Only this window's reference is dropped; the search loop keeps its own token and
            // sees the cancellation at its next check.
            if (_searchCts != null) { _searchCts.Cancel(); _searchCts = null; }
        }

        private void ClearSearch()
        {
            _searchText = "";
            // The viewer receives an empty list and no current hit, so old highlights disappear.
            _hits = new List<SearchHit>();
            _hitIndex = -1;
            _searchDone = false;
            SearchCount.Text = "";
            SearchCount.ToolTip = null;
            _viewer.SetHits(_hits, -1);
        }

        /// <summary>
        /// Searches one page at a time from the current page, merging hits in page order, jumping
        /// to the first page that has any, and stopping quietly when cancelled or the source
        /// changes.
        /// </summary>
        private async void StartSearch(string text)
        {
            CancelSearch();
            ClearSearch();
            var doc = _src as ITextPages;
            // Only sources that implement ITextPages can be searched; for others the search state
            // is just left cleared.
            if (text.Length == 0 || doc == null) return;
            _searchText = text;

            var cts = new CancellationTokenSource();
            _searchCts = cts;
            // The source is captured so results arriving after another file was opened are thrown
            // away.
            IPageSource owner = _src;
            int n = _src.PageCount;
            int start = _viewer.CurrentPage;
            bool jumped = false;

            SearchCount.Text = "찾는 중";
            SetStatus("'" + text + "' 찾는 중...", "StWarn");

            for (int k = 0; k < n; k++)
            {
                // The order wraps around the document: with 10 pages and start 7, pages go 7, 8,
                // 9, 0, 1 up to 6.
                int page = (start + k) % n;
                List<Rect[]> rects;
                // Each page is searched on the thread pool, and a page that throws counts as
                // having no hits.
                try { rects = await Task.Run(() => doc.Find(page, text, false)); }
                catch { rects = new List<Rect[]>(); }
                // Checked after every await, because cancellation or a new file can happen while a
                // page is being searched.
                if (cts.IsCancellationRequested || owner != _src) return;

                if (rects.Count > 0)
                {
                    // 쪽 번호 순으로 합친다
                    int pos = _hits.FindIndex(h => h.Page > page);
                    if (pos < 0) pos = _hits.Count;
                    _hits.InsertRange(pos, rects.Select(r => new SearchHit(page, r)));

                    // When hits are inserted at or before the current index, it moves by their
                    // count so it still names the same hit.
                    if (jumped && _hitIndex >= pos) _hitIndex += rects.Count;
                    // The first page that has hits becomes current and is shown; later pages only
                    // update the highlight list.
                    if (!jumped)
                    {
                        jumped = true;
                        _hitIndex = pos;
                        _viewer.SetHits(_hits, _hitIndex);
                        _viewer.ShowHit(_hitIndex);
                    }
                    else _viewer.SetHits(_hits, _hitIndex);
                }

                // The count is refreshed every fifth page and on the last one.
                if (k % 5 == 0 || k == n - 1) UpdateSearchCount(k + 1, n);
            }

            _searchDone = true;
            UpdateSearchCount(n, n);
            if (_hits.Count == 0) SetStatus("'" + text + "'을(를) 찾지 못했습니다", "StWarn");
            else SetStatus("'" + text + "' " + _hits.Count + "곳 찾음", "StOk");
        }

        private void UpdateSearchCount(int donePages, int total)
        {
            // While hits exist the text reads like "3 / 12+", with the plus dropped once every
            // page has been searched.
            if (_hits.Count == 0) SearchCount.Text = _searchDone ? "없음" : "찾는 중";
            else SearchCount.Text = (_hitIndex + 1) + " / " + _hits.Count + (_searchDone ? "" : "+");
            SearchCount.ToolTip = _searchDone ? null : donePages + " / " + total + "쪽 찾음";
        }

        private void MoveHit(int dir)
        {
            if (_hits.Count == 0) return;
            // Moves with wraparound, adding Count before the final modulo because C# keeps the
            // sign: with 5 hits at index 0 and dir -1, (-1 % 5 + 5) % 5 is 4.
            _hitIndex = ((_hitIndex + dir) % _hits.Count + _hits.Count) % _hits.Count;
            _viewer.ShowHit(_hitIndex);
            UpdateSearchCount(0, 0);
        }

        // ---------------- 인쇄 ----------------

        private void OnPrint(object sender, RoutedEventArgs e) => PrintNow();

        /// <summary>
        /// Nothing happens with no source or while a file is loading; any exception from printing
        /// becomes an error status and a message.
        /// </summary>
        private void PrintNow()
        {
            if (_src == null || _busy) return;
            try
            {
                SetStatus("인쇄하는 중...", "StWarn");
                PagePrint.Print(this, _src, _viewer.CurrentPage, Path.GetFileName(_path));
                SetStatus("인쇄 준비를 마쳤습니다", "StOk");
            }
            catch (Exception ex)
            {
                SetStatus("인쇄하지 못했습니다", "StErr");
                MessageDialog.Show(this, "인쇄하지 못했습니다", "원인: " + ex.Message + "\n\n프린터 연결을 확인해 주세요.");
            }
        }

        // ---------------- 키보드 ----------------

        private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // As a preview handler on the window this sees keys before the focused control;
            // shortcuts set Handled so the control never receives them.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Typing means a TextBox has focus; single-letter shortcuts are skipped then so the
            // letters reach the box.
            bool typing = Keyboard.FocusedElement is TextBox;

            // 어디에 초점이 있든 찾기 (입력 칸에 있으면 그 안에서 찾기)
            if (ctrl && e.Key == Key.O) { e.Handled = true; await OpenWithDialogAsync(); return; }
            if (ctrl && e.Key == Key.F) { e.Handled = true; if (SearchBox.IsEnabled && SearchGroup.IsVisible) { SearchBox.Focus(); SearchBox.SelectAll(); } return; }
            if (e.Key == Key.I && !ctrl && !typing) { e.Handled = true; if (!_full) ShowInfo(InfoCard.Visibility != Visibility.Visible); return; }
            // F11 enters full screen only with a document, but can always leave it.
            if (e.Key == Key.F11) { e.Handled = true; if (_viewer.HasDocument || _full) ToggleFullScreen(); return; }
            // Escape during a slide show stops it and also leaves full screen.
            if (e.Key == Key.Escape && _slide != null) { e.Handled = true; StopSlide(); if (_full) ToggleFullScreen(); return; }
            // With a text selection, Escape in full screen is not taken here and falls through to
            // clear the selection further down.
            if (e.Key == Key.Escape && _full && !_viewer.HasSelection) { e.Handled = true; ToggleFullScreen(); return; }
            if (e.Key == Key.P && !ctrl && !typing && !_full && _viewer.HasDocument) { e.Handled = true; OpenDraw(); return; }
            if (e.Key == Key.T && !ctrl && !typing && !_full && _viewer.HasDocument) { e.Handled = true; OpenOcr(); return; }
            if (e.Key == Key.E && !ctrl && !typing && !_full && _viewer.HasDocument) { e.Handled = true; OpenEdit(); return; }
            // S starts a slide show with the last interval or stops the running one.
            if (e.Key == Key.S && !ctrl && !typing && _viewer.HasDocument) { e.Handled = true; if (_slide != null) StopSlide(); else StartSlide(_slideSec); return; }
            if (e.Key == Key.F4) { e.Handled = true; if (!_full) CycleList(); return; }

            // Everything below needs an open document.
            if (!_viewer.HasDocument) return;

            if (ctrl && e.Key == Key.P) { e.Handled = true; PrintNow(); return; }

            if (e.Key == Key.F3) { e.Handled = true; if (_viewer.HasText) FindOrMove(shift ? -1 : 1); return; }
            if (ctrl && (e.Key == Key.OemPlus || e.Key == Key.Add)) { e.Handled = true; _viewer.ZoomIn(); return; }
            if (ctrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract)) { e.Handled = true; _viewer.ZoomOut(); return; }
            if (ctrl && (e.Key == Key.D0 || e.Key == Key.NumPad0)) { e.Handled = true; _viewer.Fit(ZoomMode.FitWidth); return; }
            if (ctrl && (e.Key == Key.D1 || e.Key == Key.NumPad1)) { e.Handled = true; _viewer.SetZoom(1); return; }
            // Enter toggles full screen unless a text box has focus, where it is left to the box.
            if (!ctrl && e.Key == Key.Return && !typing) { e.Handled = true; ToggleFullScreen(); return; }
            if (ctrl && e.Key == Key.R) { e.Handled = true; _viewer.Rotate(); return; }

            // Below this point keys belong to the view and are left to a focused text box.
            if (typing) return;

            if (ctrl && e.Key == Key.C) { e.Handled = true; CopySelection(); return; }
            // 글자가 없는 쪽에서는 Ctrl+C · Ctrl+A가 바꿔치기를 부르지 않도록 막는다
            if (!_viewer.HasText && ctrl && (e.Key == Key.A || e.Key == Key.C)) { e.Handled = true; return; }
            // Ctrl+Shift+A must be tested before plain Ctrl+A, which would otherwise match first.
            if (ctrl && shift && e.Key == Key.A) { e.Handled = true; _viewer.SelectPage(_viewer.CurrentPage); return; }
            if (ctrl && e.Key == Key.A) { e.Handled = true; _viewer.SelectAll(); return; }
            if (e.Key == Key.Escape && _viewer.HasSelection) { e.Handled = true; _viewer.ClearSelection(); return; }

            bool flip = _viewer.Layout == ViewLayout.Flip;
            // Home and End jump to the first or last page in flip mode, and in any layout with
            // Ctrl; in continuous mode without Ctrl they are left to the scroll viewer.
            if (e.Key == Key.Home && (ctrl || flip)) { e.Handled = true; _viewer.GoToPage(0); return; }
            if (e.Key == Key.End && (ctrl || flip)) { e.Handled = true; _viewer.GoToPage(_viewer.PageCount - 1); return; }
            // Left and Right turn pages only when the view cannot scroll sideways, so a zoomed-in
            // page still pans with the arrows.
            if (!_viewer.CanScrollHorizontally && !ctrl)
            {
                // In a right-to-left two-page flip the arrows are reversed, so Left moves forward
                // as when reading from the right.
                int hStep = flip && _viewer.RightToLeft && _viewer.PagesPerSpread == 2 ? -1 : 1;
                if (e.Key == Key.Left) { e.Handled = true; StepOrNeighbor(-hStep); return; }
                if (e.Key == Key.Right) { e.Handled = true; StepOrNeighbor(hStep); return; }
            }
            if (flip && !ctrl)
            {
                // Space and Page Down go forward and Shift+Space goes back; past either end
                // StepOrNeighbor may move to another archive.
                if (e.Key == Key.Space || e.Key == Key.Next) { e.Handled = true; StepOrNeighbor(shift && e.Key == Key.Space ? -1 : 1); return; }
                if (e.Key == Key.Prior || e.Key == Key.Back) { e.Handled = true; StepOrNeighbor(-1); return; }
            }
        }

        // 글자를 고르면 나오는 창 — 복사와 이 쪽 전체 고르기

        private void BuildViewMenu()
        {
            // The menu is built once; its items are adjusted each time it opens.
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14 };
            var copy = new MenuItem { Header = "복사", InputGestureText = "Ctrl+C" };
            copy.Click += (s, e) => CopySelection();
            var page = new MenuItem { InputGestureText = "Ctrl+Shift+A" };
            int menuPage = 0;       // 창을 여는 그 순간의 쪽 — 눌러서 쪽이 바뀌어도 이 쪽을 고른다
            page.Click += (s, e) => _viewer.SelectPage(menuPage);
            var all = new MenuItem { Header = "모든 쪽 글자 고르기", InputGestureText = "Ctrl+A" };
            all.Click += (s, e) => _viewer.SelectAll();
            menu.Items.Add(copy);
            menu.Items.Add(new Separator());
            menu.Items.Add(page);
            menu.Items.Add(all);
            ViewScroll.ContextMenu = menu;
            ViewScroll.ContextMenuOpening += (s, e) =>
            {
                // Without a document or text, marking the event handled stops the menu from
                // opening.
                if (!_viewer.HasDocument || !_viewer.HasText) { e.Handled = true; return; }
                copy.IsEnabled = _viewer.HasSelection;
                // The page is taken under the pointer when the menu opens, and the page item
                // selects that page even if the view moves before the click.
                menuPage = _viewer.PageAtView(Mouse.GetPosition(ViewScroll));
                page.Header = "이 쪽(" + (menuPage + 1) + "쪽) 글자 고르기";
            };
        }

        private void CopySelection()
        {
            if (!_viewer.HasSelection) return;
            string text;
            // Extracting the text can take a while, so a wait cursor is shown; finally restores
            // the cursor even if extraction throws.
            try { Mouse.OverrideCursor = Cursors.Wait; text = _viewer.SelectedText(); }
            finally { Mouse.OverrideCursor = null; }
            if (string.IsNullOrEmpty(text))
            {
                SetStatus("고른 곳에 글자가 없습니다 (그림으로 된 쪽일 수 있습니다)", "StWarn");
                return;
            }
            // Clipboard.SetText throws while another program holds the clipboard, so it is tried
            // up to five times 80 ms apart, blocking the UI thread at most about 400 ms.
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                    // The count is formatted with thousands separators, for example 12,345.
                    SetStatus("복사했습니다 · " + text.Length.ToString("N0") + "자", "StOk");
                    return;
                }
                catch { Thread.Sleep(80); }
            }
            SetStatus("복사하지 못했습니다 · 잠시 뒤 다시 해 주세요", "StErr");
        }

        // ---------------- 상태 ----------------

        private void UpdateToolbar()
        {
            // Every document control follows whether a document is open; search controls
            // additionally need text in the source.
            bool has = _viewer.HasDocument;
            foreach (UIElement el in new UIElement[] { BtnPrev, BtnNext, PageBox, BtnZoomOut, BtnZoom, BtnZoomIn, BtnRotate, BtnView, BtnPrint, BtnFull, BtnSlide, BtnEdit, BtnOcr, BtnDraw })
                el.IsEnabled = has;
            bool canSearch = has && _viewer.HasText;
            foreach (UIElement el in new UIElement[] { SearchBox, BtnHitPrev, BtnHitNext })
                el.IsEnabled = canSearch;
            // The search group is hidden, not just disabled, for sources without text, which is
            // why Ctrl+F checks that it is visible.
            SearchGroup.Visibility = canSearch ? Visibility.Visible : Visibility.Collapsed;
            UpdateViewButton();
            PageTotal.Text = "/ " + (has ? _viewer.PageCount : 0);
            if (!has) { PageBox.Text = ""; ZoomText.Text = "100%"; }
            // OnViewerPage refreshes the page box, step buttons, title, info panel and list
            // selection to match.
            OnViewerPage();
        }

        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            // OverrideCursor applies to the whole application until it is reset to null.
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            // A null status leaves the current status text in place, as when OpenFileAsync clears
            // the busy state.
            if (status != null) SetStatus(status, "StWarn");
        }

        private void SetStatus(string text, string colorKey)
        {
            StatusText.Text = text;
            StatusDot.Fill = (Brush)FindResource(colorKey);
        }

        private void UpdateDefaultAppButton()
        {
            // The button is shown only for an installed copy that is not yet the default picture
            // app.
            BtnDefaultApp.Visibility = AppInfo.IsInstalled && !AppInfo.IsDefaultImageApp()
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDefaultApp(object sender, RoutedEventArgs e)
        {
            AppInfo.OpenDefaultAppsSettings();
            SetStatus("설정 창에서 사진 뷰어를 imiji로 골라 주세요", "StIdle");
        }

        // 정보 창

        private void OnToggleInfo(object sender, RoutedEventArgs e) => ShowInfo(InfoCard.Visibility != Visibility.Visible);

        private void ShowInfo(bool show)
        {
            InfoCard.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Like the side list, the info column and its gap collapse to 0 width when hidden.
            InfoCol.Width = show ? new GridLength(260) : new GridLength(0);
            InfoGap.Width = show ? new GridLength(10) : new GridLength(0);
            if (show) UpdateInfo();
            _viewer.Kick();
        }

        /// <summary>
        /// Each call takes a new generation number and only the latest call may fill the panel: if
        /// page 3 takes number 5 and page 4 then takes 6, the page-3 rows are dropped on return.
        /// </summary>
        private async void UpdateInfo()
        {
            // Nothing is loaded while the panel is hidden; ShowInfo calls this again when it
            // opens.
            if (InfoCard.Visibility != Visibility.Visible) return;
            int gen = ++_infoGen;
            InfoBody.Children.Clear();
            if (_src == null || !_viewer.HasDocument)
            {
                InfoBody.Children.Add(InfoText("파일을 열면 정보가 나옵니다.", "Sub", 13, false));
                return;
            }

            IPageSource src = _src;
            int page = _viewer.CurrentPage;
            List<KeyValuePair<string, string>> rows;
            // Rows are read on the thread pool, and a failure shows an empty panel instead of an
            // error.
            try { rows = await Task.Run(() => src.GetInfo(page)); }
            catch { rows = new List<KeyValuePair<string, string>>(); }
            if (gen != _infoGen || src != _src) return;

            InfoBody.Children.Clear();
            foreach (KeyValuePair<string, string> r in rows)
            {
                // A row with a null value is a section heading, bold and spaced 16 above unless it
                // comes first; other rows become a small label over its value.
                if (r.Value == null)
                    InfoBody.Children.Add(InfoText(r.Key, "Ink", 14, true, InfoBody.Children.Count == 0 ? 0 : 16));
                else
                {
                    InfoBody.Children.Add(InfoText(r.Key, "Faint", 12, false, 8));
                    InfoBody.Children.Add(InfoText(r.Value, "Ink", 13, false, 2));
                }
            }
        }

        private TextBlock InfoText(string text, string brush, double size, bool bold, double top = 0)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = size,
                Foreground = (Brush)FindResource(brush),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, top, 0, 0),
            };
        }

        // 그림을 못 열었을 때 — WebP·AVIF·HEIC는 Windows 확장이 있어야 보인다
        private void OnPageFailed(int page)
        {
            // The status is set for any failed page; the codec prompt below covers only HEIC or
            // HEIF, AVIF and WebP names.
            if (_src == null) return;
            string name = _src.PageName(page) ?? "";
            string ext = Path.GetExtension(name).ToLowerInvariant();
            SetStatus("열지 못한 그림이 있습니다 · " + name, "StErr");

            string msg = null, findName = null;
            if (ext == ".heic" || ext == ".heif")
            {
                msg = "아이폰 사진(HEIC)은 Windows에 'HEIF 이미지 확장'과 'HEVC 비디오 확장'이 있어야 열립니다.\n"
                    + "Microsoft Store에서 받을 수 있습니다. HEVC 비디오 확장은 PC에 따라 유료일 수 있습니다.";
                findName = "HEIF Image Extensions";
            }
            else if (ext == ".avif")
            {
                msg = "AVIF 그림은 Windows에 'AV1 Video Extension'이 있어야 열립니다.\nMicrosoft Store에서 무료로 받을 수 있습니다.";
                findName = "AV1 Video Extension";
            }
            else if (ext == ".webp")
            {
                msg = "WebP 그림은 Windows에 'WebP 이미지 확장'이 있어야 열립니다.\nMicrosoft Store에서 무료로 받을 수 있습니다.";
                findName = "WebP Image Extensions";
            }
            // The prompt appears at most once, and only while this window is active, so pages
            // failing in the background do not raise dialogs.
            if (msg == null || _codecAsked || !IsActive) return;

            _codecAsked = true;
            if (MessageDialog.Ask(this, "이 그림을 열려면 Windows 확장이 필요합니다",
                    name + "\n\n" + msg + "\n\n설치는 Microsoft Store 창에서 직접 해 주세요. 설치한 뒤 imiji를 다시 켜면 열립니다.",
                    "Microsoft Store 열기", "닫기"))
                AppInfo.OpenUrl("ms-windows-store://search/?query=" + Uri.EscapeDataString(findName));
        }

        // 편집 단추를 누르면 이렇게를 고른다 — 같은 사진을 바로 고쳐 저장하거나, 여러 장을 한꺼번에 바꾼다

        private void OnEditMenu(object sender, RoutedEventArgs e)
        {
            // Editing, batch conversion and PDF export all need the source to be an ImageSource;
            // for other sources those items do nothing.
            if (!_viewer.HasDocument) return;
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14.0,
                                         PlacementTarget = BtnEdit, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var cur = new MenuItem { Header = "지금 사진 편집 · 새 파일로 저장", InputGestureText = "E" };
            cur.Click += (s, a) => OpenEdit();
            var all = new MenuItem { Header = "한꺼번에 변환 (크기 · 형식 · 돌리기)" };
            all.Click += (s, a) => OpenBatch();
            var pdf = new MenuItem { Header = "PDF로 저장 (지금 사진 · 모두)" };
            pdf.Click += (s, a) => { var src = _src as ImageSource; if (src != null) PdfDialog.Show(this, src, _viewer.CurrentPage); };
            menu.Items.Add(cur);
            menu.Items.Add(all);
            menu.Items.Add(pdf);
            menu.IsOpen = true;
        }

        // 그림 글자 읽기 — 그림에 그려진 글자를 찾아낸다 (Windows 기능을 쓴다)

        private void OnOcr(object sender, RoutedEventArgs e) => OpenOcr();

        private void OnDraw(object sender, RoutedEventArgs e) => OpenDraw();

        private void OpenDraw()
        {
            // Each of these dialogs needs the source to be an ImageSource and a document to be
            // open, and is given the current page.
            var src = _src as ImageSource;
            if (src == null || !_viewer.HasDocument) return;
            DrawDialog.Show(this, src, _viewer.CurrentPage);
        }

        private void OpenOcr()
        {
            var src = _src as ImageSource;
            if (src == null || !_viewer.HasDocument) return;
            // The OCR dialog is also given the source's name.
            OcrDialog.Open(this, src, _viewer.CurrentPage, src.SourceName);
        }

        private void OpenEdit()
        {
            var src = _src as ImageSource;
            if (src == null || !_viewer.HasDocument) return;
            EditDialog.Show(this, src, _viewer.CurrentPage);
        }

        private void OpenBatch()
        {
            var src = _src as ImageSource;
            if (src == null || !_viewer.HasDocument) return;
            // Batch conversion receives the whole source and no page.
            BatchDialog.Show(this, src);
        }

        // ---------------- 화면 모드 (전체 화면 · 슬라이드 쇼) ----------------

        private void OnSlideMenu(object sender, RoutedEventArgs e)
        {
            // While a slide show runs, the button stops it instead of opening the menu.
            if (_slide != null) { StopSlide(); return; }
            var menu = new ContextMenu { FontFamily = (FontFamily)FindResource("Pret"), FontSize = 14.0,
                                         PlacementTarget = BtnSlide, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // Each lambda keeps its own sec because the foreach variable is fresh per iteration;
            // the current interval is marked.
            foreach (int sec in new[] { 2, 3, 5, 10, 20 })
                AddMenu(menu, sec + "초마다 넘기기", sec == _slideSec, () => StartSlide(sec));
            menu.IsOpen = true;
        }

        private void StartSlide(int sec)
        {
            if (!_viewer.HasDocument) return;
            // Any running timer is stopped first, so only one slide show runs at a time.
            StopSlide();
            _slideSec = sec;
            ShowToast("슬라이드 쇼", sec + "초마다 넘깁니다 · Esc로 멈춤");
            // A slide show always runs in full screen; leaving full screen calls StopSlide and
            // ends it.
            if (!_full) ToggleFullScreen();
            _slide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(sec) };
            // Each tick moves one step forward and wraps to the first page at the end; if the
            // document is gone, the show stops.
            _slide.Tick += (s, e) =>
            {
                if (!_viewer.HasDocument) { StopSlide(); return; }
                if (_viewer.CanStep(1)) _viewer.Step(1);
                else _viewer.GoToPage(0);
            };
            _slide.Start();
        }

        private void StopSlide()
        {
            // Calling this with no slide show running does nothing, so callers need not check
            // first.
            if (_slide == null) return;
            _slide.Stop();
            _slide = null;
            SetStatus("슬라이드 쇼를 멈췄습니다", "StIdle");
            if (_full) ShowToast("슬라이드 쇼를 멈췄습니다", "");
        }

        private void ShowToast(string title, string sub)
        {
            ToastTitle.Text = title;
            ToastSub.Text = sub ?? "";
            ToastSub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
            // Removing any running fade first lets the local Opacity of 1 take effect, since an
            // animated value overrides a locally set one.
            Toast.BeginAnimation(OpacityProperty, null);
            Toast.Opacity = 1;
            Toast.Visibility = Visibility.Visible;
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _toastTimer.Tick += (s, e) =>
                {
                    _toastTimer.Stop();
                    var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(400));
                    // The toast is collapsed only if it really faded out, so a toast shown again
                    // during the fade stays visible.
                    fade.Completed += (s2, e2) => { if (Toast.Opacity < 0.01) Toast.Visibility = Visibility.Collapsed; };
                    Toast.BeginAnimation(OpacityProperty, fade);
                };
            }
            // Stop and Start restart the two-second countdown even when a toast is already
            // showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ---------------- 이전·다음에서 권 넘기기 (같은 폴더의 압축 파일끼리) ----------------

        private void StepOrNeighbor(int dir)
        {
            // Steps inside the document when possible; only at an end does it try the neighbouring
            // archive.
            if (_viewer.CanStep(dir)) { _viewer.Step(dir); return; }
            OpenNeighbor(dir);
        }

        private async void OpenNeighbor(int dir)
        {
            // Only archives have neighbours, and none are opened during a slide show, where the
            // show wraps instead.
            if (_path == null || !ImageSource.IsArchive(_path) || _slide != null) return;
            string next = null;
            try
            {
                // Sibling archives are sorted with ImageSource.CompareNames and the current file
                // is found case-insensitively; if it is not found, or the listing throws, next
                // stays null.
                var all = Directory.GetFiles(Path.GetDirectoryName(_path)).Where(ImageSource.IsArchive).ToList();
                all.Sort(ImageSource.CompareNames);
                int i = all.FindIndex(f => string.Equals(f, _path, StringComparison.OrdinalIgnoreCase));
                int t = i + dir;
                if (i >= 0 && t >= 0 && t < all.Count) next = all[t];
            }
            catch { next = null; }

            if (next == null)
            {
                ShowToast(dir > 0 ? "마지막 장입니다" : "첫 장입니다", dir > 0 ? "다음 권이 없습니다" : "앞 권이 없습니다");
                return;
            }

            // 한 번 더 넘겨야 넘어간다 — 실수로 권이 바뀌지 않게
            if (_edgeDir != dir || (DateTime.Now - _edgeAt).TotalSeconds > 4)
            {
                _edgeDir = dir;
                _edgeAt = DateTime.Now;
                ShowToast(dir > 0 ? "마지막 장입니다" : "첫 장입니다",
                          (dir > 0 ? "한 번 더 넘기면 다음 권\n" : "한 번 더 넘기면 앞 권\n") + Path.GetFileNameWithoutExtension(next));
                return;
            }
            // The timestamp is cleared so reaching an end in the new file again needs two presses.
            _edgeAt = DateTime.MinValue;
            await OpenFileAsync(next);
            // A failed open, or one refused while busy, leaves _path on the old archive; then
            // nothing was opened to report or to move to its last page.
            if (_path != next) return;
            ShowToast(Path.GetFileNameWithoutExtension(next), dir > 0 ? "다음 권을 열었습니다" : "앞 권을 열었습니다");
            // Going backwards opens the previous archive at its last page, continuing the reading
            // order.
            if (dir < 0 && _viewer.HasDocument) _viewer.GoToPage(_viewer.PageCount - 1);
        }

        // ---------------- 전체 화면 ----------------

        private void OnFullScreen(object sender, RoutedEventArgs e) => ToggleFullScreen();

        private void OnViewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click toggles full screen only for documents without text; it is left
            // unhandled otherwise.
            if (e.ChangedButton != MouseButton.Left || !_viewer.HasDocument || _viewer.HasText) return;
            e.Handled = true;
            ToggleFullScreen();
        }

        private void ToggleFullScreen()
        {
            // Entering saves the window state, margin, view background, list mode and info panel,
            // then hides the header, tools, status row and panels and maximises a borderless
            // window.
            if (!_full)
            {
                if (!_viewer.HasDocument) return;
                _full = true;
                _stateBefore = WindowState;
                _marginBefore = RootGrid.Margin;
                _viewBgBefore = ViewCard.Background;
                HeaderBar.Visibility = Visibility.Collapsed;
                TopTools.Visibility = Visibility.Collapsed;
                StatusRow.Visibility = Visibility.Collapsed;
                _listBefore = _listMode;
                _listMode = ListMode.Hidden;
                ApplyListMode();
                _infoBefore = InfoCard.Visibility == Visibility.Visible;
                if (_infoBefore) ShowInfo(false);
                RootGrid.Margin = new Thickness(0);
                ViewCard.CornerRadius = new CornerRadius(0);
                ViewCard.Background = Brushes.Black;
                Background = Brushes.Black;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;  // WPF 한계 우회 — 한 번 풀고 다시
                WindowState = WindowState.Maximized;
            }
            else
            {
                // Leaving full screen also ends any slide show; the corner radius and window
                // background are set back to fixed values, while the margin and view background
                // come from what was saved.
                StopSlide();
                _full = false;
                WindowStyle = WindowStyle.SingleBorderWindow;
                ResizeMode = ResizeMode.CanResize;
                WindowState = _stateBefore;
                HeaderBar.Visibility = Visibility.Visible;
                TopTools.Visibility = Visibility.Visible;
                StatusRow.Visibility = Visibility.Visible;
                RootGrid.Margin = _marginBefore;
                ViewCard.CornerRadius = new CornerRadius(20);
                ViewCard.Background = _viewBgBefore;
                Background = (Brush)FindResource("Bg");
                _listMode = _listBefore;
                ApplyListMode();
                if (_infoBefore) ShowInfo(true);
            }
            ViewScroll.Focus();
            // The view area changed size, so the viewer is kicked to redo its layout and
            // thumbnails.
            _viewer.Kick();
        }

        private void OnHome(object sender, RoutedEventArgs e) => AppInfo.OpenHomepage();

        private void OnManual(object sender, RoutedEventArgs e) => new ManualDialog { Owner = this }.ShowDialog();

        /// <summary>
        /// The cycle order lives in CycleList, not in the order of these values.
        /// </summary>
        private enum ListMode
        {
            Bottom,
            Left,
            Hidden
        }
    }
}
