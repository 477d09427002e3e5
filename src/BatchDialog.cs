using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Imiji
{
    // 한꺼번에 변환.
    //  - 지금 연 폴더(또는 만화)의 그림 전부를 같은 크기 · 형식 · 돌리기로 바꿉니다
    //  - 새 폴더 imiji_변환에 한 장씩 새 파일로 — 원본은 손대지 않고, 같은 이름이 있으면 (2)
    //  - 위쪽 미리 보기는 첫 사진을 고른 방향으로 돌려 보여 줍니다
    internal sealed class BatchDialog
    {
        private readonly Window _win;
        private readonly ImageSource _src;
        private readonly string _folder;
        private readonly EditOptions _o = new EditOptions { Quality = 100 };
        private readonly Image _preview = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(10) };

        private bool _busy;
        // Made with the field so that a choice reporting its value while the window is built
        // finds it.
        private readonly TextBlock _status = new TextBlock
        {
            FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0),
            LineHeight = 20,
        };
        private readonly Button _btnTest, _btnStart, _btnClose;
        private CancellationTokenSource _cts;

        private BatchDialog(Window owner, ImageSource src)
        {
            _src = src;
            _folder = Path.Combine(src.OutputFolder, "imiji_변환");
            _win = DialogUi.MakeWindow(owner, "한꺼번에 변환", 560, 760, out var host);
            _win.MinWidth = 520;
            _win.SizeToContent = SizeToContent.Height;

            var col = new StackPanel();

            col.Children.Add(DialogUi.Section("미리 보기 (첫 사진)"));
            col.Children.Add(new Border
            {
                Height = 180, CornerRadius = new CornerRadius(14),
                Background = DialogUi.Res<Brush>("FillHover"), Child = _preview,
            });

            col.Children.Add(DialogUi.Section("돌리기", 18));
            // The preview turns with the choice; LayoutTransform makes its box stand the new way.
            col.Children.Add(DialogUi.Choice(new[] { "돌리지 않음", "오른쪽", "180°", "왼쪽" }, 0,
                k => { _o.Rotate = k; _preview.LayoutTransform = new RotateTransform(90 * k); Changed(); }));

            col.Children.Add(DialogUi.SizePicker("크기 (긴 쪽 픽셀)", v => { _o.LongSide = v; Changed(); }, en => { _o.Enlarge = en; Changed(); }));

            col.Children.Add(DialogUi.Section("형식", 18));
            col.Children.Add(DialogUi.Choice(EditDialog.FormatLabels, 0,
                k => { _o.Format = k == 0 ? null : ImageEdit.Formats[k - 1]; Changed(); }));
            col.Children.Add(DialogUi.Hint("JPG 품질", 4));
            col.Children.Add(DialogUi.Choice(new[] { "100", "95", "90", "80", "70" }, 0,
                k => { _o.Quality = EditDialog.Qualities[k]; Changed(); }));

            col.Children.Add(_status);

            var bar = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            // The same button stops the run while busy and closes the dialog otherwise; SetBusy
            // switches its label to match.
            _btnClose = DialogUi.Big("닫기", false, (s, e) => { if (_busy) _cts?.Cancel(); else _win.Close(); });
            _btnTest = DialogUi.Big("시험만 하기", false, async (s, e) => await Run(false));
            _btnStart = DialogUi.Big("변환 시작", true, async (s, e) => await Run(true));
            Grid.SetColumn(_btnTest, 2); Grid.SetColumn(_btnStart, 4);
            bar.Children.Add(_btnClose); bar.Children.Add(_btnTest); bar.Children.Add(_btnStart);
            col.Children.Add(bar);

            host.Children.Add(DialogUi.Card(col, new Thickness(26, 22, 26, 22)));

            _win.KeyDown += (s, e) => { if (e.Key == Key.Escape && !_busy) _win.Close(); };
            // While running, closing the window is refused and turned into a stop request; the
            // window stays open until Run has finished the picture in progress.
            _win.Closing += (s, e) => { if (_busy) { e.Cancel = true; _cts?.Cancel(); } };
            _win.Loaded += async (s, e) =>
            {
                try { _preview.Source = await Task.Run(() => _src.Render(0, 240, 0, false)); }
                catch { }                 // 미리 보기를 못 그려도 변환은 할 수 있다
            };
            Changed();
        }

        public static void Show(Window owner, ImageSource src)
            => new BatchDialog(owner, src)._win.ShowDialog();

        private void Changed()
        {
            // While running, the status line shows progress, so a changed choice does not replace
            // it.
            if (_busy) return;
            _status.Foreground = DialogUi.Res<Brush>("Sub");
            _status.Text = "모두 " + _src.PageCount + "장을 새 폴더 imiji_변환에 만듭니다. 원본은 바뀌지 않습니다.\n"
                + "[시험만 하기]를 누르면 파일을 만들지 않고 무엇이 만들어질지 보여 줍니다.";
        }

        private void SetBusy(bool b)
        {
            _busy = b;
            _btnTest.IsEnabled = !b; _btnStart.IsEnabled = !b;
            _btnClose.Content = b ? "멈추기" : "닫기";
        }

        /// <summary>
        /// 모든 사진을 바꿔 imiji_변환에 씁니다. save가 false(시험)이면 첫 사진만 만들어 보고 아무것도 쓰지 않습니다.
        /// </summary>
        private async Task Run(bool save)
        {
            if (_busy) return;
            // Options are copied before the work starts, so changing a choice while running does
            // not affect the files being made.
            var o = new EditOptions
            {
                Rotate = _o.Rotate, LongSide = _o.LongSide, Enlarge = _o.Enlarge, Format = _o.Format, Quality = _o.Quality,
            };
            int n = _src.PageCount, made = 0, fail = 0;

            SetBusy(true);
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            try
            {
                if (save) Directory.CreateDirectory(_folder);
                for (int i = 0; i < (save ? n : 1); i++)
                {
                    // Checked once per picture, so a stop request takes effect before the next
                    // picture starts; the picture already in progress is finished first.
                    ct.ThrowIfCancellationRequested();
                    _status.Foreground = DialogUi.Res<Brush>("StIdle");
                    _status.Text = save ? "만드는 중… " + (i + 1) + " / " + n : "만들어 보는 중…";
                    int idx = i;
                    try
                    {
                        string info = await Task.Run(() =>
                        {
                            string page = _src.PageName(idx) ?? "사진";
                            string fmt = ImageEdit.FormatFor(page, o);
                            var full = _src.LoadFull(idx);
                            // GIF는 읽어 둔 한 장으로 만들면 움직임이 사라지므로, 원본에서 새로 열어 고칩니다.
                            var bytes = fmt == "gif" ? ImageEdit.Make(_src, idx, o, fmt)
                                                     : ImageEdit.Encode(ImageEdit.Apply(full, o), fmt, o.Quality);
                            // Pictures are written one at a time, so a name taken by an earlier
                            // picture of this run also gets "(2)".
                            string path = ImageEdit.UniquePath(_folder, ImageEdit.SafeName(Path.GetFileNameWithoutExtension(page)), fmt);
                            if (save) File.WriteAllBytes(path, bytes);
                            var size = ImageEdit.ResultSize(new Size(full.PixelWidth, full.PixelHeight), o);
                            return Path.GetFileName(path) + " · " + (int)size.Width + " × " + (int)size.Height
                                + " · " + EditDialog.SizeText(bytes.Length);
                        }, ct);
                        if (!save)
                        {
                            _status.Text = "시험만 했습니다 (파일을 만들지 않음)\n"
                                + n + "개 파일 → " + _folder + "\n첫 사진: " + info;
                            return;
                        }
                        made++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch when (save) { fail++; }        // 못 읽은 사진은 건너뛴다
                }
                _status.Foreground = DialogUi.Res<Brush>(fail > 0 ? "StWarn" : "StOk");
                _status.Text = "저장했습니다: " + made + "장 → " + _folder
                    + (fail > 0 ? "\n읽지 못해 뺀 사진: " + fail + "장" : "");
                AppInfo.ShowInFolder(_folder);
            }
            catch (OperationCanceledException)
            {
                _status.Foreground = DialogUi.Res<Brush>("StIdle");
                _status.Text = save ? "멈췄습니다. 만든 파일: " + made + "장 → " + _folder : "멈췄습니다.";
            }
            catch (Exception ex)
            {
                _status.Foreground = DialogUi.Res<Brush>("StErr");
                _status.Text = (save ? "저장하지 못했습니다: " : "만들지 못했습니다: ") + ex.Message;
            }
            finally { SetBusy(false); }
        }
    }
}
