/*
 * A modal dialog that writes the chosen pictures into one PDF. The constructor builds the option
 * rows, status line and button bar, and each option change stores a field and resets the status
 * text through Changed. Test reports the name, page count, page size mode, quality and folder
 * without writing anything. Save asks for a destination and loads each page on a worker task. It
 * hands each page to a PdfWriter that writes to a temporary file, which replaces the destination
 * only after Finish; on a stop or an error the temporary file is deleted instead. SetBusy guards
 * the whole save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Imiji {
    // PDF로 저장.
    //  - 넣을 쪽: 사진 모두와 지금 사진만
    //  - 쪽 크기: A4에 맞춤(방향에 맞춰 세로·가로 A4) 또는 사진 크기 그대로
    //  - 기본 이름: 사진집이면 폴더 이름, 단일이면 사진 이름, 아니면 imiji — 바꿀 수 있음
    internal sealed class PdfDialog
    {
        private readonly Window _win;
        private readonly ImageSource _src;
        private readonly int _current;

        /// <summary>
        /// True for the whole of a save; while set, Changed leaves the status alone, Escape is
        /// ignored and closing only asks for cancellation.
        /// </summary>
        private bool _busy;
        private readonly TextBlock _status;
        private readonly Button _btnTest, _btnSave, _btnClose;
        /// <summary>
        /// A new source is made by each Save, and the close button and Closing cancel it only while
        /// busy.
        /// </summary>
        private CancellationTokenSource _cts;

        private bool _all = true, _a4 = true;
        /// <summary>
        /// The quality choice stores Qualities[k], so the choice labels and this array must stay in
        /// the same order.
        /// </summary>
        private int _quality = 100;                  // 100 95 90 80
        private static readonly int[] Qualities = { 100, 95, 90, 80 };

        private PdfDialog(Window owner, ImageSource src, int current)
        {
            _src = src; _current = current;
            _win = DialogUi.MakeWindow(owner, "PDF로 저장", 560, 640, out var host);
            _win.MinWidth = 520; _win.MinHeight = 560;
            _win.SizeToContent = SizeToContent.Height;

            var col = new StackPanel();

            col.Children.Add(DialogUi.Section("넣을 사진"));
            col.Children.Add(DialogUi.Choice(new[] { "모두 (" + src.PageCount + "장)", "지금 사진만" },
                src.PageCount <= 1 ? 1 : 0, k => { _all = (k == 0); Changed(); }));
            // Set to match the index first selected above: one page or fewer starts on "current
            // only", more pages start on "all".
            _all = src.PageCount > 1;

            col.Children.Add(DialogUi.Section("쪽 크기", 18));
            col.Children.Add(DialogUi.Choice(new[] { "A4에 맞춤", "사진 크기 그대로" },
                0, k => { _a4 = (k == 0); Changed(); }));
            col.Children.Add(DialogUi.Hint(
                "A4에 맞춤: 사진 방향에 따라 세로 · 가로 A4, 여백 10mm. 인쇄하기 좋습니다."));

            col.Children.Add(DialogUi.Section("사진 품질 (JPG)", 18));
            col.Children.Add(DialogUi.Choice(new[] { "100", "95", "90", "80" },
                0, k => { _quality = Qualities[k]; Changed(); }));

            _status = new TextBlock
            {
                FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0),
                LineHeight = 20,
            };
            col.Children.Add(_status);

            var bar = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            // While busy this button reads as a stop button and cancels the save instead of
            // closing.
            _btnClose = DialogUi.Big("닫기", false, (s, e) => { if (_busy) _cts?.Cancel(); else _win.Close(); });
            _btnTest = DialogUi.Big("시험만 하기", false, (s, e) => Test());
            _btnSave = DialogUi.Big("PDF로 저장", true, async (s, e) => await Save());
            Grid.SetColumn(_btnTest, 2); Grid.SetColumn(_btnSave, 4);
            bar.Children.Add(_btnClose); bar.Children.Add(_btnTest); bar.Children.Add(_btnSave);
            col.Children.Add(bar);

            host.Children.Add(DialogUi.Card(col, new Thickness(26, 22, 26, 22)));

            _win.KeyDown += (s, e) => { if (e.Key == Key.Escape && !_busy) _win.Close(); };
            // Closing during a save is refused and turned into a cancel request, so the temporary
            // file is always cleaned up.
            _win.Closing += (s, e) => { if (_busy) { e.Cancel = true; _cts?.Cancel(); } };
            Changed();
        }

        public static void Show(Window owner, ImageSource src, int current)
            => new PdfDialog(owner, src, current)._win.ShowDialog();

        /// <summary>
        /// With _all this lists every index, e.g. three pages give 0, 1, 2; otherwise it lists only
        /// the current index.
        /// </summary>
        private List<int> Pages()
        {
            var ps = new List<int>();
            if (_all) { for (int i = 0; i < _src.PageCount; i++) ps.Add(i); }
            else ps.Add(_current);
            return ps;
        }

        // 기본 이름: 사진집이면 폴더 이름, 단일이면 사진 이름, 아니면 imiji
        private string DefaultName()
        {
            // Saving one picture names the file after that page, falling back to imiji when the
            // page name is null.
            if (!_all) return Path.GetFileNameWithoutExtension(_src.PageName(_current) ?? "imiji");
            // A folder source uses the folder's last path segment, e.g. a folder named Trip gives
            // Trip.pdf.
            if (_src is FolderImageSource f) return new DirectoryInfo(f.Folder).Name;
            var sn = _src.SourceName;
            if (!string.IsNullOrEmpty(sn)) return Path.GetFileNameWithoutExtension(sn);
            return "imiji";
        }

        private void Changed()
        {
            // Skipped while busy so that progress and result text from Save are not overwritten.
            if (_busy) return;
            _status.Foreground = DialogUi.Res<Brush>("Sub");
            _status.Text = "[시험만 하기]를 누르면 파일을 만들지 않고 무엇이 만들어질지 보여 줍니다.";
        }

        private void Test()
        {
            var ps = Pages();
            string name = ImageEdit.SafeName(DefaultName()) + ".pdf";
            _status.Foreground = DialogUi.Res<Brush>("StIdle");
            _status.Text = "시험만 했습니다 (파일을 만들지 않음)\n"
                + name + " · " + ps.Count + "쪽 · " + (_a4 ? "A4에 맞춤" : "사진 크기 그대로")
                + " · 품질 " + _quality + "\n"
                + "저장 위치(바꿀 수 있음): " + _src.OutputFolder;
        }

        private void SetBusy(bool b)
        {
            _busy = b;
            _btnTest.IsEnabled = !b; _btnSave.IsEnabled = !b;
            _btnClose.Content = b ? "멈추기" : "닫기";
        }

        private async Task Save()
        {
            if (_busy) return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "PDF로 저장",
                Filter = "PDF 파일 (*.pdf)|*.pdf",
                FileName = ImageEdit.SafeName(DefaultName()) + ".pdf",
                InitialDirectory = _src.OutputFolder,
                OverwritePrompt = true,
            };
            if (dlg.ShowDialog(_win) != true) return;

            string dest = dlg.FileName;
            // Writing beside the destination keeps any existing file there untouched until the
            // whole PDF is finished.
            string temp = dest + ".imiji-tmp";
            var ps = Pages();
            // Copied so this run keeps the options chosen when the save began.
            bool a4 = _a4; int quality = _quality;

            SetBusy(true);
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            int fail = 0;
            try
            {
                using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {
                    var pw = new PdfWriter(fs, a4, quality);
                    for (int i = 0; i < ps.Count; i++)
                    {
                        // Checked before each page, so a stop request takes effect between pages.
                        ct.ThrowIfCancellationRequested();
                        _status.Foreground = DialogUi.Res<Brush>("StIdle");
                        _status.Text = "만드는 중… " + (i + 1) + " / " + ps.Count;
                        int idx = ps[i];
                        // A cancellation is rethrown to the outer handler; any other failure only
                        // counts in fail and the loop goes on, so the file holds ps.Count - fail
                        // pages.
                        try
                        {
                            // Loading and adding run off the UI thread; after the await, the
                            // status updates run on the UI thread again.
                            await Task.Run(() =>
                            {
                                var bmp = _src.LoadFull(idx);
                                lock (pw) pw.AddPage(bmp);
                            }, ct);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch { fail++; }                 // 못 읽은 사진은 뺀다
                    }
                    pw.Finish();
                }
                // File.Move does not overwrite, so the old file is removed first; the save dialog
                // has already asked about overwriting.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(temp, dest);
                long bytes = new FileInfo(dest).Length;
                // A warning colour marks a save that left pictures out, e.g. 10 pictures with 2
                // failures reports 8 pages.
                _status.Foreground = DialogUi.Res<Brush>(fail > 0 ? "StWarn" : "StOk");
                _status.Text = "저장했습니다: " + Path.GetFileName(dest) + " (" + (ps.Count - fail) + "쪽, "
                    + EditDialog.SizeText(bytes) + ")" + (fail > 0 ? "\n읽지 못해 뺀 사진: " + fail + "장" : "");
                AppInfo.ShowInFolder(dest);
            }
            catch (OperationCanceledException)
            {
                TryDelete(temp);
                _status.Foreground = DialogUi.Res<Brush>("StIdle");
                _status.Text = "멈췄습니다. 파일은 만들지 않았습니다.";
            }
            catch (Exception ex)
            {
                TryDelete(temp);
                _status.Foreground = DialogUi.Res<Brush>("StErr");
                _status.Text = "저장하지 못했습니다: " + ex.Message;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Swallows any error so that cleanup never replaces the status message being shown.
        /// </summary>
        private static void TryDelete(string p)
        { try { if (File.Exists(p)) File.Delete(p); } catch { } }
    }
}
