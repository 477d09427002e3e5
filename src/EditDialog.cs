/*
 * Opens a modal window that edits one page of an image source and saves the result as a new file.
 * The full image is read on a worker thread, and a preview capped at 1600 pixels on its long side
 * is made from it. The user turns, flips, drags a crop frame and picks size, format and quality,
 * and every choice is written into the shared `_o` options. Each change calls Refresh, which
 * rebuilds the preview, then DrawCrop and Layout place the frame and the output-size board. The
 * crop is kept as fractions of the preview canvas, and Make either encodes the image as a test or
 * writes a new file.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Imiji
{
    /// <summary>
    /// 한 장을 바로 고쳐서 별도 파일로 저장하는 창.
    /// </summary>
    internal sealed class EditDialog
    {
        private readonly ImageSource _src;
        private readonly int _index;
        private readonly string _name;
        /// <summary>
        /// The edit being built; every handler writes it, and Refresh, Layout, UpdateBadge,
        /// DrawCrop and Make read it.
        /// </summary>
        private readonly EditOptions _o = new EditOptions();

        private readonly Window _win;
        /// <summary>
        /// Holds the preview image and the crop overlay at the preview's pixel size, so overlay
        /// coordinates are preview pixels and `_view` scales both together.
        /// </summary>
        private readonly Grid _stage = new Grid();
        private readonly Image _img = new Image { Stretch = Stretch.Fill };
        /// <summary>
        /// The transparent background lets WPF hit-test the empty canvas, so clicks anywhere on the
        /// picture reach OnDown.
        /// </summary>
        private readonly Canvas _overlay = new Canvas
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Cross,
        };
        /// <summary>
        /// Covers everything outside the crop frame with a translucent fill; DrawCrop builds its
        /// geometry.
        /// </summary>
        private readonly Path _shade = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(170, 232, 234, 237)),
            IsHitTestVisible = false,
        };
        /// <summary>
        /// Drawn on the same rectangle as `_boxDark`, so the frame shows as a white line under a
        /// black dashed line.
        /// </summary>
        private readonly Rectangle _box = new Rectangle
        {
            Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false,
        };
        private readonly Rectangle _boxDark = new Rectangle
        {
            Stroke = Brushes.Black, StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 4, 4 }, IsHitTestVisible = false,
        };
        /// <summary>원본 크기를 보여 주는 지면과 그 위에 놓인 “만들 사진의 모양”. 고치는 내용이 이제 크기·모양으로 드러납니다.</summary>
        private readonly Canvas _board = new Canvas { ClipToBounds = true };
        private readonly Rectangle _origFrame = new Rectangle
        {
            Stroke = new SolidColorBrush(Color.FromRgb(157, 162, 170)),
            StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 5, 4 },
            IsHitTestVisible = false,
        };
        private readonly TextBlock _origLabel = new TextBlock
        {
            Text = "원본 크기", FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 112, 122)),
            IsHitTestVisible = false,
        };
        /// <summary>
        /// Layout gives this Viewbox an explicit width and height, and Stretch.Fill scales `_stage`
        /// to exactly that box.
        /// </summary>
        private readonly Viewbox _view = new Viewbox { Stretch = Stretch.Fill };

        private readonly TextBlock _info;
        private readonly TextBlock _cropInfo;
        private readonly TextBlock _result;
        /// <summary>
        /// Not readonly because it is assigned in the constructor after the board's SizeChanged
        /// handler is wired; UpdateBadge checks it for null.
        /// </summary>
        private TextBlock _badge;

        /// <summary>고른 자르기 비율 (가로÷세로, 0이면 자유).</summary>
        private double _ratio;
        /// <summary>자르기 손잡이 8개 (0 왼쪽위 1 위 2 오른쪽위 3 오른쪽 4 오른쪽아래 5 아래 6 왼쪽아래 7 왼쪽).</summary>
        private readonly Rectangle[] _handles = new Rectangle[8];

        /// <summary>
        /// The full-resolution image; every reported size and the saved file are computed from it.
        /// </summary>
        private BitmapSource _full;
        /// <summary>
        /// Preview bitmap; while it is null, Refresh and OnDown do nothing.
        /// </summary>
        private BitmapSource _small;
        /// <summary>
        /// Layout uses this angle rather than `_o.Angle`, so the board matches the picture actually
        /// shown.
        /// </summary>
        private double _shownAngle;    // 지금 미리보기에 돌려 놓은 각도

        /// <summary>
        /// Fixed anchor of a drag in overlay pixels; null means no drag is in progress.
        /// </summary>
        private Point? _dragFrom;      // 끌고 있는 시작 지점
        private int _edge = -1;        // 잡고 있는 가장자리 손잡이
        private bool _moving;          // 자르는 틀을 옮기는 중인가
        /// <summary>
        /// Holds the crop in fractions when moving, but in overlay pixels when dragging an edge;
        /// OnMove reads it accordingly.
        /// </summary>
        private Rect _moveStart;

        private EditDialog(Window owner, ImageSource src, int index)
        {
            _src = src;
            _index = index;
            // Falls back to a generic name when the page has none; the name also decides the
            // default format and the output file name.
            _name = src.PageName(index) ?? "사진";

            // Three body columns: the flexible preview area, a 12-pixel gap and a 330-pixel
            // control panel.
            _win = DialogUi.MakeWindow(owner, "편집 · 새 파일로 저장 - " + _name, 1180, 800, out var body);
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });

            _stage.Children.Add(_img);
            _stage.Children.Add(_overlay);
            // Child order sets drawing order: shade, then the two frame lines, then the handles on
            // top.
            _overlay.Children.Add(_shade);
            _overlay.Children.Add(_box);
            _overlay.Children.Add(_boxDark);
            for (int i = 0; i < 8; i++)
            {
                // Handles are not hit-testable; HitHandle finds them by distance, so they never
                // block the overlay's mouse events.
                _handles[i] = new Rectangle
                {
                    Fill = Brushes.White, Stroke = Brushes.Black,
                    IsHitTestVisible = false, Visibility = Visibility.Collapsed,
                };
                _overlay.Children.Add(_handles[i]);
            }
            _view.Child = _stage;

            // 원본 크기를 보여 주는 지면과 그 위에 놓인 "만들 사진의 모양".
            var boardHost = new Grid();
            _board.Children.Add(_origFrame);
            _board.Children.Add(_origLabel);
            _board.Children.Add(_view);
            boardHost.Children.Add(_board);
            // Layout depends on the board's actual size, so it reruns on every resize.
            _board.SizeChanged += (s, e) => Layout();
            _badge = new TextBlock
            {
                Foreground = Brushes.White, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                LineHeight = 20,
            };
            // The badge sits over the top-left of the board and is not hit-testable, so mouse
            // input passes through it.
            boardHost.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(220, 17, 17, 17)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 7, 12, 7),
                Margin = new Thickness(14),
                Child = _badge,
                IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            });
            var wrap = new Border
            {
                Background = DialogUi.Res<Brush>("FillHover"),
                CornerRadius = new CornerRadius(20),
                Child = boardHost,
            };
            body.Children.Add(wrap);

            // The handlers are attached to the overlay, so `GetPosition(_overlay)` yields
            // preview-pixel coordinates.
            _overlay.MouseLeftButtonDown += OnDown;
            _overlay.MouseMove += OnMove;
            _overlay.MouseLeftButtonUp += OnUp;

            var rail = new StackPanel();

            rail.Children.Add(DialogUi.Section("돌리기 · 뒤집기", 0));
            var turn = new WrapPanel();
            // Adding 3 mod 4 is one quarter turn the other way, for example 0 becomes 3. Turning
            // resets the crop because its fractions refer to the old orientation.
            turn.Children.Add(DialogUi.Small("↺ 왼쪽", (_, __) => { _o.Rotate = (_o.Rotate + 3) % 4; ResetCrop(); Refresh(); }));
            turn.Children.Add(DialogUi.Small("↻ 오른쪽", (_, __) => { _o.Rotate = (_o.Rotate + 1) % 4; ResetCrop(); Refresh(); }));
            turn.Children.Add(DialogUi.Small("좌우 뒤집기", (_, __) => { _o.FlipH = !_o.FlipH; ResetCrop(); Refresh(); }));
            rail.Children.Add(turn);

            // Indexed in parallel with the drop-down labels; 0 means free, and each other value is
            // width divided by height.
            double[] ratios = { 0, 1, 4.0 / 3, 3.0 / 4, 3.0 / 2, 2.0 / 3, 16.0 / 9, 9.0 / 16, 297.0 / 210, 210.0 / 297, 35.0 / 45 };
            var aspects = DialogUi.Drop(
                new[] { "자유", "1:1", "4:3", "3:4", "3:2", "2:3", "16:9", "9:16", "A4 가로", "A4 세로", "여권 3.5×4.5" }, 0,
                k => SetRatio(ratios[k]), 150);
            rail.Children.Add(DialogUi.SectionWith("자르기", aspects, 18));
            rail.Children.Add(DialogUi.Hint(
                "사진 위를 끌어서 남길 곳을 고릅니다. 비율을 고르면 그 비율로만 그어집니다. 틀 안을 끌면 옮기고, 모서리 · 가장자리 점을 끌면 크기를 바꿉니다. 돌리거나 뒤집으면 다시 골라야 합니다.",
                0));
            rail.Children.Add(DialogUi.Hint("3:4 = 증명사진(3×4cm), 2:3 = 사진 인화(4×6), 16:9 = 화면 · 동영상", 0));
            _cropInfo = DialogUi.Hint("자르지 않음", 6);
            rail.Children.Add(_cropInfo);
            var cropButton = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            cropButton.Children.Add(DialogUi.Small("자르기 취소", (_, __) => { ResetCrop(); Refresh(); }));
            rail.Children.Add(cropButton);

            // Both callbacks only store the value and refresh; sizing happens in ImageEdit when
            // the file is made.
            rail.Children.Add(DialogUi.SizePicker("크기 (긴 쪽 픽셀)", v => { _o.LongSide = v; Refresh(); }, en => { _o.Enlarge = en; Refresh(); }));
            rail.Children.Add(DialogUi.Hint("키울 때는 부드럽게 늘립니다 (없던 세부가 생기지는 않습니다).", 0));

            rail.Children.Add(DialogUi.Section("형식", 18));
            rail.Children.Add(DialogUi.Choice(FormatLabels, 0,
                k => { _o.Format = k == 0 ? null : ImageEdit.Formats[k - 1]; Refresh(); }));
            rail.Children.Add(DialogUi.Hint("JPG 품질", 4));
            // Starts at 100 to match the quality choice's initial index 0.
            _o.Quality = 100;
            rail.Children.Add(DialogUi.Choice(new[] { "100", "95", "90", "80", "70" }, 0,
                k => { _o.Quality = Qualities[k]; Refresh(); }));

            rail.Children.Add(DialogUi.Section("만들 파일", 18));
            _info = DialogUi.Hint("", 0);
            rail.Children.Add(_info);
            _result = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), LineHeight = 19 };
            rail.Children.Add(_result);

            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rail };

            var aside = new Grid
            {
                RowDefinitions = { new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }, new RowDefinition { Height = GridLength.Auto } },
                Children = { scroll },
            };
            // A 3×3 grid: test at top-left, close at top-right, and save on the bottom row
            // spanning all three columns.
            var buttons = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition());
            buttons.RowDefinitions.Add(new RowDefinition());
            buttons.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
            buttons.RowDefinitions.Add(new RowDefinition());

            var test = DialogUi.Big("시험만 하기", false, async (_, __) => await Make(false));
            var close = DialogUi.Big("닫기", false, (_, __) => _win.Close());
            var save = DialogUi.Big("새 파일로 저장", true, async (_, __) => await Make(true));
            Grid.SetColumn(close, 2);
            Grid.SetRow(save, 2);
            Grid.SetColumnSpan(save, 3);
            buttons.Children.Add(test); buttons.Children.Add(close); buttons.Children.Add(save);
            Grid.SetRow(buttons, 1);
            aside.Children.Add(buttons);

            var card = DialogUi.Card(aside, new Thickness(22, 20, 22, 20));
            Grid.SetColumn(card, 2);
            body.Children.Add(card);

            _win.KeyDown += (_, e) => { if (e.Key == Key.Escape) _win.Close(); };
            // Reading starts after the window appears, so the window can show its loading message
            // first.
            _win.Loaded += async (_, __) => await LoadAsync();
        }

        public static void Show(Window owner, ImageSource src, int index)
        {
            // ShowDialog blocks until the window closes.
            new EditDialog(owner, src, index)._win.ShowDialog();
        }

        // ── 불러오기 ──

        private async System.Threading.Tasks.Task LoadAsync()
        {
            _info.Text = "사진을 읽는 중…";
            try
            {
                // LoadFull runs on the thread pool so the window stays responsive while a large
                // file decodes.
                _full = await System.Threading.Tasks.Task.Run(() => _src.LoadFull(_index));
                // 미리보기에는 긴 쪽을 1600 픽셀로 낮춘 것만 보여 줍니다.
                _small = await System.Threading.Tasks.Task.Run(() =>
                {
                    // Example: 4000×3000 gives m = 4000, r = 0.4 and a 1600×1200 preview; images
                    // of 1600 pixels or less are used as is.
                    int m = Math.Max(_full.PixelWidth, _full.PixelHeight);
                    if (m <= 1600) return _full;
                    double r = 1600.0 / m;
                    var s = new TransformedBitmap(_full, new ScaleTransform(r, r));
                    // Freezing lets a bitmap made on a worker thread be used by the UI thread.
                    s.Freeze();
                    return s;
                });
            }
            catch (Exception e)
            {
                // Returning here leaves `_small` null, so the preview and mouse editing stay
                // inactive.
                _info.Text = "사진을 읽지 못했습니다: " + e.Message;
                return;
            }
            Refresh();
        }

        // ── 미리보기 ──

        /// <summary>지금 고른 것을 미리보기에 그립니다. 돌리기·뒤집기·기울이기는 그림에 바로 반영하고, 자르기는 틀로만 보여 줍니다.</summary>
        private void Refresh()
        {
            if (_small == null) return;
            // 자르기와 크기·형식은 저장할 때만 반영됩니다. 여기서는 보여 주는 틀만 유지합니다.
            var preview = new EditOptions
            {
                Rotate = _o.Rotate, FlipH = _o.FlipH, Angle = _o.Angle, AngleCrop = _o.AngleCrop,
            };
            var view = ImageEdit.Apply(_small, preview);
            _shownAngle = _o.Angle;

            _view.RenderTransform = null;
            _img.Source = view;
            // Sizing stage and overlay to the preview's pixels makes crop fractions times these
            // sizes equal preview pixels.
            _stage.Width = view.PixelWidth;
            _stage.Height = view.PixelHeight;
            _overlay.Width = view.PixelWidth;
            _overlay.Height = view.PixelHeight;
            // Layout calls DrawCrop again after it sets `_view.Width`, which DrawCrop needs to
            // scale strokes and handles.
            DrawCrop();
            Layout();

            // Reported sizes come from the full image, not the scaled preview.
            var src = new Size(_full.PixelWidth, _full.PixelHeight);
            var dst = ImageEdit.ResultSize(src, _o);
            string fmt = ImageEdit.FormatFor(_name, _o);

            UpdateBadge();
            _info.Text = "원본 " + (int)src.Width + " × " + (int)src.Height
                       + " → " + (int)dst.Width + " × " + (int)dst.Height + " · " + fmt.ToUpperInvariant()
                       + (fmt == "jpg" ? " (품질 " + _o.Quality + ")" : "")
                       + "\n저장 위치: " + _src.OutputFolder;
            // Clears the last test or save message, since it no longer matches the settings.
            _result.Text = "";
        }

        private void ResetCrop()
        {
            _o.Crop = null;
        }

        /// <summary>지면 가운데에 원본 크기 틀과 만들 사진의 모양을 같은 배율로 놓습니다.</summary>
        private void Layout()
        {
            if (_full == null || _img.Source == null) return;
            // Leaves a 20-pixel margin on every side; a board too small to use is skipped until
            // the next resize.
            double roomW = _board.ActualWidth - 40, roomH = _board.ActualHeight - 40;
            if (roomW <= 10 || roomH <= 10) return;

            var fullSize = new Size(_full.PixelWidth, _full.PixelHeight);
            var turned = ImageEdit.ResultSize(fullSize, new EditOptions
            {
                Rotate = _o.Rotate, Angle = _shownAngle, AngleCrop = _o.AngleCrop,
            });
            // Size of the turned original before cropping or resizing.
            double ow = turned.Width, oh = turned.Height;
            var post = ImageEdit.ResultSize(fullSize, _o);
            double keptW = ow * (_o.Crop != null ? _o.Crop.Value.Width : 1);
            // f is output pixels per original pixel. For example, if ResultSize gives 2000 wide
            // for an uncropped 4000-wide image, then f = 0.5.
            double f = post.Width / Math.Max(1, keptW);
            // vw and vh are the whole turned image at output scale, so the preview shows the crop
            // at its final size against the original frame.
            double vw = ow * f, vh = oh * f;
            // One scale fits the larger of original and output into the room. In the 0.5 example,
            // the 4000×3000 frame sets the scale and the view is drawn half as large.
            double scale = Math.Min(roomW / Math.Max(ow, vw), roomH / Math.Max(oh, vh));
            double bw = _board.ActualWidth, bh = _board.ActualHeight;

            _origFrame.Width = ow * scale;
            _origFrame.Height = oh * scale;
            Canvas.SetLeft(_origFrame, (bw - ow * scale) / 2);
            Canvas.SetTop(_origFrame, (bh - oh * scale) / 2);
            // The original-size frame and label appear only when output and original differ by
            // more than 0.5%.
            bool resized = Math.Abs(f - 1) > .005;
            _origFrame.Visibility = resized ? Visibility.Visible : Visibility.Collapsed;
            _origLabel.Visibility = _origFrame.Visibility;
            Canvas.SetLeft(_origLabel, (bw - ow * scale) / 2 + 2);
            // The label sits 18 pixels above the frame's top-left corner.
            Canvas.SetTop(_origLabel, (bh - oh * scale) / 2 - 18);

            _view.Width = vw * scale;
            _view.Height = vh * scale;
            Canvas.SetLeft(_view, (bw - vw * scale) / 2);
            Canvas.SetTop(_view, (bh - vh * scale) / 2);
            // Redrawn now that `_view.Width` is known, so strokes get the right on-screen
            // thickness.
            DrawCrop();
        }

        /// <summary>고른 비율에 맞게 자르는 틀을 지금 틀(없으면 가운데 80%) 안에 가운데 맞춰 다시 잡습니다.</summary>
        private void SetRatio(double ratio)
        {
            _ratio = ratio;
            // Choosing free (0) keeps the existing crop; nothing is fitted until the preview has a
            // size.
            if (_overlay.Width > 0 && ratio > 0)
            {
                double sw = _overlay.Width, sh = _overlay.Height;
                // Fits inside the current crop converted to pixels, or, with no crop, the centred
                // 80% of the canvas.
                var c = _o.Crop != null ? new Rect(_o.Crop.Value.X * sw, _o.Crop.Value.Y * sh,
                                                   _o.Crop.Value.Width * sw, _o.Crop.Value.Height * sh)
                                        : new Rect(sw * 0.1, sh * 0.1, sw * 0.8, sh * 0.8);
                // Example: a base of 800×600 at ratio 1 gives h = 800 > 600, so h = 600 and w =
                // 600, centred on the base's centre.
                double w = c.Width, h = w / ratio;
                if (h > c.Height) { h = c.Height; w = h * ratio; }      // 그어진 영역 안에 들어가게 줄입니다.
                double cx = c.X + c.Width / 2, cy = c.Y + c.Height / 2;
                // Converted back to fractions of the canvas.
                _o.Crop = new Rect((cx - w / 2) / sw, (cy - h / 2) / sh, w / sw, h / sh);
            }
            Refresh();
        }

        /// <summary>원본 크기와 저장할 크기, 기울기를 숫자로 보여 줍니다.</summary>
        private void UpdateBadge()
        {
            if (_full == null || _badge == null) return;
            var src = new Size(_full.PixelWidth, _full.PixelHeight);
            var post = ImageEdit.ResultSize(src, _o);
            // 자르기·크기조절 전에 각도·돌리기만 한 모습.
            var turned = ImageEdit.ResultSize(src, new EditOptions
            {
                Rotate = _o.Rotate, Angle = _o.Angle, AngleCrop = _o.AngleCrop,
            });
            // Same factor as in Layout: output width over the kept width of the turned original.
            double f = post.Width / Math.Max(1, turned.Width * (_o.Crop != null ? _o.Crop.Value.Width : 1));
            // Example: f = 0.5 reads as 50% reduced; anything within 0.5% of 1 counts as the same
            // size.
            string how = Math.Abs(f - 1) < 0.005 ? "같은 크기" : f > 1 ? Math.Round(f * 100) + "% 로 키움" : Math.Round(f * 100) + "% 로 줄임";
            _badge.Text = "원본  " + (int)src.Width + " × " + (int)src.Height
                        + "\n저장  " + (int)post.Width + " × " + (int)post.Height + "  (" + how + ")"
                        + (Math.Abs(_o.Angle) > .01 ? "\n기울기  " + _o.Angle.ToString("0.0") + "°" : "");
        }

        private void DrawCrop()
        {
            double sw = _overlay.Width, sh = _overlay.Height;
            // An overlay Width of NaN means Refresh has not sized it yet, so there is nothing to
            // draw.
            if (_o.Crop == null || double.IsNaN(sw))
            {
                _shade.Data = null;
                _box.Visibility = _boxDark.Visibility = Visibility.Collapsed;
                foreach (var h in _handles) h.Visibility = Visibility.Collapsed;
                _cropInfo.Text = "자르지 않음";
                return;
            }
            // 그어진 곳 바깥만 흐리게 덮습니다 (EvenOdd라 안쪽은 비어 있습니다).
            var r = _o.Crop.Value;
            var frame = new Rect(r.X * sw, r.Y * sh, r.Width * sw, r.Height * sh);
            // With EvenOdd, the crop rectangle inside the full rectangle becomes a hole, so only
            // the outside is shaded.
            var g = new GeometryGroup { FillRule = FillRule.EvenOdd };
            g.Children.Add(new RectangleGeometry(new Rect(0, 0, sw, sh)));
            g.Children.Add(new RectangleGeometry(frame));
            _shade.Data = g;

            // vb is screen pixels per canvas pixel. For example, a 1600-wide canvas shown 800 wide
            // gives 0.5, so strokes become 4 canvas pixels, 2 on screen; 0.02 is the floor for the
            // divisor.
            double vb = _view.Width > 0 && sw > 0 ? _view.Width / sw : 1;   // 화면에 보이는 폭을 캔버스 폭으로 나눈 비
            foreach (var line in new[] { _box, _boxDark })
            {
                line.Visibility = Visibility.Visible;
                line.Width = frame.Width; line.Height = frame.Height;
                Canvas.SetLeft(line, frame.X); Canvas.SetTop(line, frame.Y);
                line.StrokeThickness = 2 / Math.Max(.02, vb);
            }
            // The dash pattern is set again on each redraw.
            _boxDark.StrokeDashArray = new DoubleCollection { 4, 4 };

            // 잡는 점은 화면에서 일정한 크기로 보여야 집기 쉽습니다.
            double hs = 10 / Math.Max(.02, vb);
            var pts = HandlePoints(frame);
            for (int i = 0; i < 8; i++)
            {
                // With a ratio set, only even indexes, the corners, are shown, because dragging
                // one edge alone would break the ratio.
                bool shown = _ratio <= 0 || i % 2 == 0;          // 비율을 정하면 모서리 점만 보입니다.
                _handles[i].Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
                _handles[i].Width = _handles[i].Height = hs;
                _handles[i].StrokeThickness = 1.5 / Math.Max(.02, vb);
                Canvas.SetLeft(_handles[i], pts[i].X - hs / 2);
                Canvas.SetTop(_handles[i], pts[i].Y - hs / 2);
            }

            if (_full != null)
            {
                var src = new Size(_full.PixelWidth, _full.PixelHeight);
                // LongSide is left out, so the text gives the kept region in full-resolution
                // pixels before any resizing.
                var o = new EditOptions { Rotate = _o.Rotate, Angle = _o.Angle, AngleCrop = _o.AngleCrop, Crop = _o.Crop };
                var p = ImageEdit.ResultSize(src, o);
                _cropInfo.Text = "남길 곳: " + (int)p.Width + " × " + (int)p.Height + " 픽셀";
            }
            UpdateBadge();
        }

        /// <summary>
        /// Points follow handle indexes clockwise from top-left, so the handle opposite i is (i +
        /// 4) % 8.
        /// </summary>
        private static Point[] HandlePoints(Rect r)
        {
            double mx = r.X + r.Width / 2, my = r.Y + r.Height / 2;
            return new[]
            {
                new Point(r.Left, r.Top), new Point(mx, r.Top), new Point(r.Right, r.Top), new Point(r.Right, my),
                new Point(r.Right, r.Bottom), new Point(mx, r.Bottom), new Point(r.Left, r.Bottom), new Point(r.Left, my),
            };
        }

        /// <summary>손잡이마다 보여 줄 커서 (0 왼쪽 위부터 시계방향).</summary>
        private static readonly Cursor[] HandleCursors =
        {
            Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE,
            Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE,
        };

        /// <summary>지금 그어진 틀을 캔버스의 그림 크기로 나타냅니다.</summary>
        private Rect CropPx()
        {
            double sw = _overlay.Width, sh = _overlay.Height;
            var r = _o.Crop.Value;
            return new Rect(r.X * sw, r.Y * sh, r.Width * sw, r.Height * sh);
        }

        /// <summary>누른 곳이 잡는 점이면 그 번호, 아니면 -1.</summary>
        private int HitHandle(Point p)
        {
            if (_o.Crop == null) return -1;
            double vb = _view.Width > 0 && _overlay.Width > 0 ? _view.Width / _overlay.Width : 1;
            // The grab tolerance is about 9 screen pixels, whatever the zoom.
            double slop = 9 / Math.Max(.02, vb);
            var pts = HandlePoints(CropPx());
            for (int i = 0; i < 8; i++)
            {
                if (_ratio > 0 && i % 2 == 1) continue;     // 비율을 정하면 모서리 점만 움직입니다.
                if (Math.Abs(p.X - pts[i].X) <= slop && Math.Abs(p.Y - pts[i].Y) <= slop) return i;
            }
            return -1;
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            if (_small == null) return;
            // Clamped so a drag never starts outside the picture.
            var p = Clamp(e.GetPosition(_overlay));
            _moving = false; _edge = -1;

            int hit = HitHandle(p);
            _dragFrom = p;
            if (hit >= 0)
            {
                var r = CropPx();
                var pts = HandlePoints(r);
                // Example: grabbing corner 0 anchors at pts[4], the bottom-right, and OnMove then
                // treats it as a fresh rubber-band drag.
                if (hit % 2 == 0)       // 모서리 점: 맞은편 모서리를 고정하고 끌면 됩니다.
                    _dragFrom = pts[(hit + 4) % 8];
                else                    // 가장자리: 그 변만 손잡이를 따라 움직입니다.
                { _edge = hit; _moveStart = r; }
            }
            else if (_o.Crop != null && CropPx().Contains(p))
            {
                _moving = true;
                _moveStart = _o.Crop.Value;
            }
            // Capturing the mouse keeps move and release events coming even when the pointer
            // leaves the overlay.
            _overlay.CaptureMouse();
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            double sw = _overlay.Width, sh = _overlay.Height;
            // With no drag in progress, only the cursor changes, to show what a press would grab.
            if (_dragFrom == null)
            {
                // 그리지 않는 동안에는 커서 모양으로 무엇을 잡을 수 있는지 보여 줍니다.
                var pos = e.GetPosition(_overlay);
                int hit = HitHandle(pos);
                _overlay.Cursor = hit >= 0 ? HandleCursors[hit]
                                : (_o.Crop != null && CropPx().Contains(pos) ? Cursors.SizeAll : Cursors.Cross);
                return;
            }
            var from = _dragFrom.Value;
            var cur = Clamp(e.GetPosition(_overlay));
            if (_moving)
            {
                // The pointer's offset in pixels becomes a fraction, and the frame is clamped so
                // it stays within 0–1.
                double x = _moveStart.X + (cur.X - from.X) / sw;
                double y = _moveStart.Y + (cur.Y - from.Y) / sh;
                x = Math.Max(0, Math.Min(1 - _moveStart.Width, x));
                y = Math.Max(0, Math.Min(1 - _moveStart.Height, y));
                _o.Crop = new Rect(x, y, _moveStart.Width, _moveStart.Height);
                DrawCrop();
                return;
            }
            if (_edge >= 0)
            {
                // 가장자리 하나만 움직입니다.
                var r = _moveStart;
                double l = r.Left, t = r.Top, rr = r.Right, b = r.Bottom;
                // Each edge stops 2 pixels short of the opposite one, so the frame never turns
                // inside out.
                if (_edge == 1) t = Math.Min(cur.Y, b - 2);
                else if (_edge == 5) b = Math.Max(cur.Y, t + 2);
                else if (_edge == 7) l = Math.Min(cur.X, rr - 2);
                else if (_edge == 3) rr = Math.Max(cur.X, l + 2);
                _o.Crop = new Rect(l / sw, t / sh, (rr - l) / sw, (b - t) / sh);
                // Layout is used rather than DrawCrop alone because changing the kept width
                // changes the output scale.
                Layout();
                return;
            }
            double w = cur.X - from.X, h = cur.Y - from.Y;
            if (_ratio > 0)
            {
                double aw = Math.Abs(w), ah = Math.Abs(h);
                // The shorter side grows to match the ratio, then both sides shrink to fit toward
                // the canvas edge. Example: ratio 1, drag (300, 100) from (100, 100) gives
                // 300×300, limited to sw − 100 and sh − 100.
                if (aw / _ratio > ah) ah = aw / _ratio; else aw = ah * _ratio;
                double mx = w >= 0 ? sw - from.X : from.X, my = h >= 0 ? sh - from.Y : from.Y;
                if (aw > mx) { aw = mx; ah = aw / _ratio; }
                if (ah > my) { ah = my; aw = ah * _ratio; }
                w = w >= 0 ? aw : -aw; h = h >= 0 ? ah : -ah;
            }
            // Rect built from two points normalises drags up or to the left into a positive size.
            var rect = new Rect(from, new Point(from.X + w, from.Y + h));
            // Frames under 2 pixels are ignored and the previous crop stays.
            if (rect.Width < 2 || rect.Height < 2) return;
            _o.Crop = new Rect(rect.X / sw, rect.Y / sh, rect.Width / sw, rect.Height / sh);
            Layout();      // 남길 곳이 바뀌면 만들 크기도 달라집니다.
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            if (_dragFrom == null) return;
            _dragFrom = null; _moving = false; _edge = -1;
            _overlay.ReleaseMouseCapture();
            // 끌자마자 놓은 경우(네모가 생기지 않음)는 없던 일로 합니다.
            if (_o.Crop != null && (_o.Crop.Value.Width < .01 || _o.Crop.Value.Height < .01)) ResetCrop();
            Refresh();
        }

        private Point Clamp(Point p)
        {
            return new Point(Math.Max(0, Math.Min(_overlay.Width, p.X)), Math.Max(0, Math.Min(_overlay.Height, p.Y)));
        }

        private async System.Threading.Tasks.Task Make(bool save)
        {
            // Does nothing until the image has loaded.
            if (_full == null) return;
            _result.Foreground = DialogUi.Res<Brush>("Sub");
            _result.Text = save ? "저장하는 중…" : "만들어 보는 중…";

            // A private copy, so changes made in the window during the await do not alter this
            // run.
            var o = new EditOptions
            {
                Rotate = _o.Rotate, FlipH = _o.FlipH, Angle = _o.Angle, AngleCrop = _o.AngleCrop,
                Crop = _o.Crop, LongSide = _o.LongSide, Enlarge = _o.Enlarge, Format = _o.Format, Quality = _o.Quality,
            };
            string fmt = ImageEdit.FormatFor(_name, o);
            // The output name is the original name plus a suffix, passed through SafeName;
            // UniquePath then picks a path in the output folder.
            string baseName = ImageEdit.SafeName(System.IO.Path.GetFileNameWithoutExtension(_name) + "_편집");
            string folder = _src.OutputFolder;
            try
            {
                // Local copy for the worker lambda.
                var full = _full;
                // GIF는 읽어 둔 한 장으로 만들면 움직임이 사라지므로, 원본에서 새로 열어 고칩니다.
                var bytes = await System.Threading.Tasks.Task.Run(() =>
                    fmt == "gif" ? ImageEdit.Make(_src, _index, o, fmt)
                                 : ImageEdit.Encode(ImageEdit.Apply(full, o), fmt, o.Quality));
                // The reported size comes from ResultSize, not from the encoded bytes.
                var size = ImageEdit.ResultSize(new Size(full.PixelWidth, full.PixelHeight), o);
                string path = ImageEdit.UniquePath(folder, baseName, fmt);
                string info = System.IO.Path.GetFileName(path) + " · " + (int)size.Width + " × " + (int)size.Height
                            + " · " + SizeText(bytes.Length);

                // A test encodes fully, reporting name, size and byte count, but writes nothing.
                if (!save)
                {
                    _result.Foreground = DialogUi.Res<Brush>("StIdle");
                    _result.Text = "시험만 했습니다 (파일을 만들지 않음)\n" + info;
                    return;
                }
                System.IO.File.WriteAllBytes(path, bytes);
                _result.Foreground = DialogUi.Res<Brush>("StOk");
                _result.Text = "저장했습니다\n" + info;
                // Shows the new file in its folder once it has been written.
                AppInfo.ShowInFolder(path);
            }
            catch (Exception e)
            {
                _result.Foreground = DialogUi.Res<Brush>("StErr");
                _result.Text = (save ? "저장하지 못했습니다: " : "만들지 못했습니다: ") + e.Message;
            }
        }

        internal static string SizeText(long b)
        {
            // Example: 1536 bytes gives "1.5 KB"; 1048576 is not below the limit and gives "1 MB".
            return b < 1024 * 1024 ? (b / 1024.0).ToString("0.#") + " KB" : (b / (1024.0 * 1024)).ToString("0.##") + " MB";
        }

        /// <summary>
        /// Index 0 keeps the original format; the rest must follow the order of
        /// `ImageEdit.Formats`.
        /// </summary>
        internal static readonly string[] FormatLabels = { "원래대로", "JPG", "PNG", "BMP", "TIFF" };
        /// <summary>
        /// Indexed in parallel with the quality labels in the constructor.
        /// </summary>
        internal static readonly int[] Qualities = { 100, 95, 90, 80, 70 };
    }
}
