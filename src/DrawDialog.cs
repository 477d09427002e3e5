/*
 * Opens a maximized modal window where the user draws ink over one picture from an ImageSource and
 * saves the combined result as a new file. The constructor builds the toolbar and a stage that
 * stacks an Image under an InkCanvas inside a uniform Viewbox. On Loaded, LoadAsync reads the full
 * bitmap on a worker thread, makes a copy no larger than 2400 px on its longer side, and sizes the
 * stage to that copy. ApplyTool turns the chosen tool and width into the canvas editing mode and
 * pen, and runs again on every resize so pen thickness stays the same on screen. Save redraws the
 * strokes, scaled up, onto the full bitmap, then encodes it and writes it; _saved and _undo are
 * shared by the stroke events, Undo, ClearAll, Save and the closing check.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Imiji
{
    /* 사진 한 장을 위에 그려 본다.
       - 끌어서 펜으로 그림 · 검정/빨강/파랑 · 형광펜 · 굵기 3단계 · 지우개 · 모두 지우기.
       - 그림은 잉크 선으로 갖고 있다가, 저장할 때 선으로 다시 그려 새 비트맵으로 합친다.
         지우개는 선 단위로 떼어낸다.
       - 저장은 "새 파일로"만(파일명 뒤에 _판서) — 원본은 손대지 않는다. 되돌리기.
       - 그릴 때는 긴 변 2400px까지 줄인 그림 위에 그리고, 저장할 때 원본 크기 비율에 맞춰 되그린다. */
    internal sealed class DrawDialog
    {
        readonly Window _win;
        readonly ImageSource _src;
        readonly int _index;
        readonly string _name;
        /// <summary>
        /// Full-size bitmap from LoadFull; it stays null until LoadAsync reads it, and Save returns
        /// early while it is null.
        /// </summary>
        BitmapSource _full;
        /// <summary>
        /// Either _full itself or a frozen scaled copy; its pixel size sets the stage size and the
        /// scale Save uses, and ApplyTool does nothing while it is null.
        /// </summary>
        BitmapSource _small;      // 판서용으로 줄인 그림
        /// <summary>
        /// Image and ink canvas share this grid, so stroke coordinates are in _small's pixel space,
        /// not screen space.
        /// </summary>
        readonly Grid _stage = new Grid();
        readonly Image _img = new Image { Stretch = Stretch.Fill };
        /// <summary>
        /// The transparent brush lets the picture show through while the canvas still receives
        /// pointer input over the whole area.
        /// </summary>
        readonly InkCanvas _ink = new InkCanvas { Background = Brushes.Transparent };
        readonly Viewbox _view = new Viewbox { Stretch = Stretch.Uniform, Margin = new Thickness(18) };
        readonly TextBlock _status;
        /// <summary>
        /// Values follow the order of the five pen choices; 0–2 index PenColors directly.
        /// </summary>
        int _tool;                // 0~2 펜 색, 3 형광, 4 지우개
        int _width = 1;           // 굵기 인덱스
        /// <summary>
        /// Set false by any collected, erased, undone or cleared stroke, and set true again only by
        /// a save whose strokes still match; the Closing check asks only when it is false and
        /// strokes remain.
        /// </summary>
        bool _saved = true;
        /// <summary>
        /// Strokes in the order they were drawn; Undo takes from the end, and an erased stroke
        /// stays here until Undo reaches it and skips it.
        /// </summary>
        readonly System.Collections.Generic.List<System.Windows.Ink.Stroke> _undo = new System.Collections.Generic.List<System.Windows.Ink.Stroke>();

        static readonly Color[] PenColors = {
            Color.FromRgb(0x11, 0x11, 0x11),
            Color.FromRgb(0xDC, 0x26, 0x26),
            Color.FromRgb(0x25, 0x63, 0xEB)
        };
        static readonly string[] PenNames = { "검정", "빨강", "파랑" };
        /// <summary>
        /// Thicknesses as seen on screen, not in picture pixels; ApplyTool converts them with the
        /// current scale.
        /// </summary>
        static readonly double[] Widths = { 2, 4, 8 };

        DrawDialog(Window owner, ImageSource src, int index)
        {
            // When PageName returns null the title and output name fall back to "사진".
            _src = src; _index = index; _name = src.PageName(index) ?? "사진";
            _win = DialogUi.MakeWindow(owner, "판서 - " + _name, 1280, 880, out var root);
            _win.WindowState = WindowState.Maximized;
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            /* 도구줄 */
            var tools = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            tools.Children.Add(Label("펜"));
            // Items map by position to _tool 0–4; the highlighter swatch's alpha is only for
            // display, because ApplyTool gives the pen an opaque color.
            var colors = DialogUi.ChoiceContent(
                new object[] { Swatch(PenColors[0], PenNames[0], false), Swatch(PenColors[1], PenNames[1], false),
                               Swatch(PenColors[2], PenNames[2], false), Swatch(Color.FromArgb(200, 0xFF, 0xD6, 0x00), "형광펜", true),
                               EraserContent() },
                new[] { "검정 펜", "빨강 펜", "파랑 펜", "노랑 형광펜 (반투명)", "지우개 — 선을 하나씩 지움" },
                _tool, k => { _tool = k; ApplyTool(); });
            colors.Margin = new Thickness(0, 6, 14, 0);
            tools.Children.Add(colors);
            tools.Children.Add(Label("굵기"));
            var widths = DialogUi.Choice(new[] { "가늘게", "보통", "굵게" }, _width, k => { _width = k; ApplyTool(); });
            widths.Margin = new Thickness(0, 6, 14, 0);
            tools.Children.Add(widths);
            tools.Children.Add(DialogUi.Small("되돌리기 (Ctrl+Z)", (s, e) => Undo(), 0));
            tools.Children.Add(DialogUi.Small("모두 지우기", (s, e) => ClearAll(), 0));

            var actions = new Grid();
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.Children.Add(tools);
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            _status = new TextBlock
            {
                FontSize = 13, Foreground = DialogUi.Res<Brush>("Sub"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0), MaxWidth = 360, TextWrapping = TextWrapping.Wrap
            };
            right.Children.Add(_status);
            var cancel = DialogUi.Big("닫기", false, (s, e) => _win.Close());
            cancel.Width = 110; cancel.Margin = new Thickness(0, 0, 8, 0);
            var save = DialogUi.Big("새 파일로 저장", true, async (s, e) => await Save());
            save.Width = 160;
            right.Children.Add(cancel);
            right.Children.Add(save);
            Grid.SetColumn(right, 1);
            actions.Children.Add(right);
            root.Children.Add(DialogUi.Card(actions, new Thickness(18, 10, 14, 10)));

            /* 캔버스 — 종이처럼 아래에 그림, 위에 잉크 */
            _stage.Children.Add(_img);
            // Added after the image, so the ink layer sits on top and receives the input.
            _stage.Children.Add(_ink);
            _view.Child = _stage;
            var canvas = new Border
            {
                Background = DialogUi.Res<Brush>("FillHover"), CornerRadius = new CornerRadius(20),
                Margin = new Thickness(0, 10, 0, 0), Child = _view
            };
            Grid.SetRow(canvas, 1);
            root.Children.Add(canvas);

            // A new Viewbox size changes the screen-to-picture scale, so pen widths are
            // recomputed.
            _view.SizeChanged += (s, e) => ApplyTool();
            // Only strokes drawn here are recorded for undo; _saved is cleared so closing asks
            // again.
            _ink.StrokeCollected += (s, e) => { _undo.Add(e.Stroke); _saved = false; };
            // Erased strokes are not taken out of _undo; Undo skips them later.
            _ink.StrokeErased += (s, e) => _saved = false;
            _win.PreviewKeyDown += (s, e) =>
            {
                // PreviewKeyDown tunnels from the window, so Ctrl+Z and Escape are caught before
                // the ink canvas handles the key.
                if (e.Key == System.Windows.Input.Key.Z && (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0)
                { e.Handled = true; Undo(); }
                else if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; _win.Close(); }
            };
            _win.Closing += (s, e) =>
            {
                // Escape and the close button also end up here; cancelling keeps the window open
                // with its strokes.
                if (!_saved && _ink.Strokes.Count > 0 &&
                    !MessageDialog.Ask(_win, "그린 것을 저장하지 않았습니다",
                        "저장하지 않고 닫으면 그린 선은 사라집니다. 원본은 그대로입니다.",
                        "저장하지 않고 닫기", "돌아가기"))
                    e.Cancel = true;
            };
            // Loading starts only after the window is shown, so the loading status is visible and
            // the Viewbox has a size for ApplyTool.
            _win.Loaded += async (s, e) => await LoadAsync();
        }

        public static void Show(Window owner, ImageSource src, int index)
        {
            // ShowDialog blocks the caller until the window closes.
            new DrawDialog(owner, src, index)._win.ShowDialog();
        }

        static StackPanel Swatch(Color c, string text, bool bar)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            FrameworkElement dot;
            // bar is true only for the highlighter, which gets a rectangle; pens get a circle.
            if (bar)
                dot = new Border
                {
                    Width = 22, Height = 12, CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(c), BorderBrush = Brushes.White, BorderThickness = new Thickness(1.5)
                };
            else
                dot = new System.Windows.Shapes.Ellipse
                {
                    Width = 16, Height = 16, Fill = new SolidColorBrush(c), Stroke = Brushes.White, StrokeThickness = 1.5
                };
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.Margin = new Thickness(0, 0, 7, 0);
            sp.Children.Add(dot);
            sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        static StackPanel EraserContent()
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            var ico = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M7,21 L2.7,16.7 C1.7,15.7 1.7,14.2 2.7,13.3 L12.3,3.7 C13.3,2.7 14.8,2.7 15.7,3.7 L21.3,9.3 C22.3,10.3 22.3,11.8 21.3,12.7 L13,21 Z M22,21 H7 M5,11 L14,20"),
                StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                Stretch = Stretch.Uniform, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            };
            // The icon stroke is bound to the Foreground of the nearest ancestor Button, so it
            // follows that button's text color.
            ico.SetBinding(System.Windows.Shapes.Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
            { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            sp.Children.Add(ico);
            sp.Children.Add(new TextBlock { Text = "지우개", VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }

        static TextBlock Label(string t)
        {
            return new TextBlock
            {
                Text = t, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                Foreground = DialogUi.Res<Brush>("FieldLabel"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0)
            };
        }
        async Task LoadAsync()
        {
            _status.Text = "사진을 읽는 중…";
            try
            {
                // Both steps run on worker threads; the scaled copy is frozen so the UI thread can
                // use it.
                _full = await Task.Run(() => _src.LoadFull(_index));
                _small = await Task.Run(() =>
                {
                    // Example: 6000×4000 gives big = 6000, f = 0.4 and a 2400×1600 copy; a picture
                    // of 2400 px or less reuses _full.
                    int big = Math.Max(_full.PixelWidth, _full.PixelHeight);
                    if (big <= 2400) return _full;
                    double f = 2400.0 / big;
                    var tb = new TransformedBitmap(_full, new ScaleTransform(f, f));
                    tb.Freeze();
                    return tb;
                });
            }
            catch (Exception ex) { _status.Text = "사진을 읽지 못했습니다: " + ex.Message; return; }
            _img.Source = _small;
            // The stage is sized in picture pixels, and the Viewbox scales it to fit the window.
            _stage.Width = _small.PixelWidth;
            _stage.Height = _small.PixelHeight;
            _status.Text = "사진 위에 끌어서 그립니다. 원본은 바뀌지 않습니다.";
            ApplyTool();
        }

        /* 축척이 달라지면 펜 두께를 새로 잰다(굵기는 보여지는 크기 기준). */
        void ApplyTool()
        {
            if (_small == null) return;
            // shown is screen pixels per picture pixel, taken as 1 before layout. Example: _small
            // 2400 wide in a 1200-wide view gives 0.5, so "보통" (4) becomes 8 picture pixels.
            double shown = _view.ActualWidth > 0 ? _view.ActualWidth / _small.PixelWidth : 1;
            // The 0.02 floor caps the width at 50 times its table value when the view is tiny.
            double w = Widths[_width] / Math.Max(0.02, shown);
            if (_tool == 4)
            {
                // Returns before the attributes are set, so the last pen stays ready for when a
                // pen is chosen again.
                _ink.EditingMode = InkCanvasEditingMode.EraseByStroke;
                return;
            }
            _ink.EditingMode = InkCanvasEditingMode.Ink;
            var a = new System.Windows.Ink.DrawingAttributes
            {
                FitToCurve = true, IgnorePressure = true
            };
            if (_tool == 3)
            {
                // The color is opaque; IsHighlighter makes WPF draw the stroke see-through over
                // the picture.
                a.Color = Color.FromArgb(255, 0xFF, 0xD6, 0x00);
                a.IsHighlighter = true;
                a.StylusTip = System.Windows.Ink.StylusTip.Rectangle;
                // The highlighter is four times the pen width with a square tip.
                a.Width = w * 4; a.Height = w * 4;
            }
            else
            {
                a.Color = PenColors[_tool];
                a.Width = w; a.Height = w;
            }
            _ink.DefaultDrawingAttributes = a;
        }

        /* 되돌리기 — 지우개로 없앤 선은 추적하지 않으니 Strokes에 없으면 건너뛴다. */
        void Undo()
        {
            // Each entry is removed as it is passed, so erased strokes are dropped; the loop stops
            // after one stroke really comes off. Example: A, B, C drawn and C erased — Undo drops
            // C and removes B.
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                var s = _undo[i];
                _undo.RemoveAt(i);
                if (_ink.Strokes.Contains(s))
                {
                    _ink.Strokes.Remove(s);
                    _saved = false;
                    break;
                }
            }
        }

        void ClearAll()
        {
            // With nothing drawn, no confirmation is shown.
            if (_ink.Strokes.Count == 0) return;
            if (!MessageDialog.Ask(_win, "모두 지우기", "그린 선을 모두 지웁니다. 원본은 그대로입니다.", "모두 지우기", "취소")) return;
            _ink.Strokes.Clear();
            // _undo is emptied too, since none of its strokes remain on the canvas.
            _undo.Clear();
            _saved = false;
        }

        /* 저장할 때: 원본 그림 위에 선을 다시 그린다. 줄인 그림과 원본의 비율로 선을 키운다. */
        async Task Save()
        {
            // _full is null while loading or after a failed load.
            if (_full == null) return;
            if (_ink.Strokes.Count == 0)
            { _status.Text = "그린 것이 없습니다."; return; }
            _status.Foreground = DialogUi.Res<Brush>("StIdle");
            _status.Text = "저장하는 중…";
            try
            {
                int w = _full.PixelWidth, h = _full.PixelHeight;
                var v = new DrawingVisual();
                using (var dc = v.RenderOpen())
                {
                    // With the target at 96 dpi, one drawing unit is one output pixel, so the
                    // picture fills the bitmap exactly.
                    dc.DrawImage(_full, new Rect(0, 0, w, h));
                    // Example: full 6000×4000 over small 2400×1600 scales by 2.5 both ways, moving
                    // stroke positions and thicknesses onto full-size pixels.
                    dc.PushTransform(new ScaleTransform((double)w / _small.PixelWidth, (double)h / _small.PixelHeight));
                    _ink.Strokes.Draw(dc);
                    dc.Pop();
                }
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(v);
                // Frozen so Encode can read it on a worker thread.
                rtb.Freeze();

                // Format is derived from the source name with default options; a gif result is
                // written as png instead.
                string fmt = ImageEdit.FormatFor(_name, new EditOptions());
                if (fmt == "gif") fmt = "png";
                // Example: "IMG_01.jpg" becomes "IMG_01_판서" before SafeName.
                string outName = ImageEdit.SafeName(Path.GetFileNameWithoutExtension(_name) + "_판서");
                // The strokes in this file; one drawn or erased while encoding runs is not.
                var drawn = new System.Windows.Ink.StrokeCollection(_ink.Strokes);
                // Encoding runs off the UI thread, so new strokes can be drawn meanwhile; the
                // snapshot above detects them.
                var bytes = await Task.Run(() => ImageEdit.Encode(rtb, fmt, 100));
                // UniquePath picks a name that does not collide, so repeated saves create new
                // files and never overwrite one. It runs after encoding, right before the write,
                // so a save still encoding cannot pick the same name.
                string path = ImageEdit.UniquePath(_src.OutputFolder, outName, fmt);
                File.WriteAllBytes(path, bytes);
                // Marked saved only after the bytes are written, and only while the strokes are
                // still those in the file. A failure leaves the flag false, so closing still asks.
                _saved = drawn.Count == _ink.Strokes.Count && drawn.All(_ink.Strokes.Contains);
                _status.Foreground = DialogUi.Res<Brush>("StOk");
                _status.Text = "저장했습니다: " + Path.GetFileName(path);
                // Shows the new file in its folder.
                AppInfo.ShowInFolder(path);
            }
            catch (Exception ex) { _status.Foreground = DialogUi.Res<Brush>("StErr"); _status.Text = "저장하지 못했습니다: " + ex.Message; }
        }
    }
}
