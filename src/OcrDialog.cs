/*
 * Builds a modal dialog that reads text from the current picture or from every picture of an
 * ImageSource with Windows OCR, then lets the user copy the text or save it as a UTF-8 text file.
 * When WinOcr.Supported is false, only a warning and the close button are built. Otherwise
 * ReadLanguages fills the language drop-down, Read hands the page list and the chosen tag to
 * OcrRunner.RunAsync with a cancellation token, and Install asks WinOcr for Korean and then
 * reloads the language list. The _busy flag ties these together: SetBusy turns the close button
 * into a stop button, and the Escape and Closing handlers check it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Imiji
{
    // 글자 읽기.
    //  - 읽을 사진: 지금 사진 또는 모두
    //  - 언어: 설치된 인식기 중에서, 한국어가 있으면 한국어. 없으면 설치 단추(관리자 확인 한 번)
    //  - 읽은 글자는 복사하거나 텍스트 파일(UTF-8)로 저장
    internal sealed class OcrDialog
    {
        private readonly Window _win;
        private readonly ImageSource _src;
        /// <summary>
        /// Index of the page shown when the dialog opened; Read uses it for a one-page read, and
        /// Save uses its name.
        /// </summary>
        private readonly int _current;
        /// <summary>
        /// Name of the folder or archive, used as the text file's name when every page was read.
        /// </summary>
        private readonly string _sourceName;

        private bool _busy;
        private readonly TextBlock _status;
        /// <summary>
        /// Every button except _btnClose, and _text, are created only when OCR is supported, so
        /// SetBusy and ReadLanguages may run only on that path.
        /// </summary>
        private readonly Button _btnRead, _btnClose, _btnCopy, _btnSave, _btnInstall;
        private readonly Border _langHost = new Border();
        private readonly StackPanel _installRow = new StackPanel();
        private readonly TextBox _text;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Set by the page choice (0 current, 1 all). Read copies it at the start, so changing the
        /// choice during a run does not change which name Save uses.
        /// </summary>
        private bool _all;
        /// <summary>
        /// Tag of the chosen OCR language, or null when no recognizer is installed; a null tag
        /// keeps the read button disabled.
        /// </summary>
        private string _tag;
        private bool _resultAll;                    // 지금 보이는 결과가 모두를 읽은 것인가

        private OcrDialog(Window owner, ImageSource src, int current, string sourceName)
        {
            _src = src; _current = current; _sourceName = sourceName;
            _win = DialogUi.MakeWindow(owner, "글자 읽기", 560, 640, out var host);
            _win.MinWidth = 520;
            _win.SizeToContent = SizeToContent.Height;

            var col = new StackPanel();
            _status = new TextBlock
            {
                FontSize = 13.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0),
                LineHeight = 20,
            };

            var bar = new Grid { Margin = new Thickness(0, 20, 0, 0) };
            bar.ColumnDefinitions.Add(new ColumnDefinition());
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            // Close sits in the left column, then comes an 8-pixel gap, and the read button takes
            // the wider right column (1.3 star).
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
            // The same button stops the reading while busy and closes the dialog otherwise.
            _btnClose = DialogUi.Big("닫기", false, (s, e) => { if (_busy) _cts?.Cancel(); else _win.Close(); });
            bar.Children.Add(_btnClose);

            if (WinOcr.Supported())
            {
                col.Children.Add(DialogUi.Section("읽을 사진"));
                col.Children.Add(DialogUi.Choice(new[] { "지금 사진", "모두 (" + src.PageCount + "장)" },
                    0, k => _all = (k == 1)));

                col.Children.Add(DialogUi.SectionWith("언어", _langHost, 18));
                _installRow.Children.Add(DialogUi.Hint("한국어 OCR이 설치돼 있지 않습니다. 설치에는 인터넷과 관리자 확인이 필요합니다."));
                _btnInstall = DialogUi.Small("한국어 OCR 설치", async (s, e) => await Install(), 6);
                _btnInstall.HorizontalAlignment = HorizontalAlignment.Left;
                _installRow.Children.Add(_btnInstall);
                col.Children.Add(_installRow);

                col.Children.Add(DialogUi.Section("읽은 글자", 18));
                _text = new TextBox
                {
                    IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 260,
                    FontSize = 13.5, Padding = new Thickness(6), BorderBrush = DialogUi.Res<Brush>("Line"),
                };
                col.Children.Add(_text);
                var tools = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                _btnCopy = DialogUi.Small("복사", (s, e) => Copy());
                _btnSave = DialogUi.Small("텍스트 파일로 저장", (s, e) => Save());
                tools.Children.Add(_btnCopy); tools.Children.Add(_btnSave);
                col.Children.Add(tools);

                _btnRead = DialogUi.Big("읽기", true, async (s, e) => await Read());
                Grid.SetColumn(_btnRead, 2);
                bar.Children.Add(_btnRead);

                // Must run before SetBusy, because SetBusy uses _tag to decide whether reading can
                // start.
                ReadLanguages();
                SetBusy(false);
                Status("Sub", "[읽기]를 누르면 고른 사진의 글자를 읽습니다. 읽은 글자는 복사하거나 텍스트 파일로 저장할 수 있습니다.");
            }
            else
            {
                // With no read button, the close button moves into the wide right-hand column.
                Grid.SetColumn(_btnClose, 2);
                Status("StWarn", "이 PC에는 Windows OCR 기능이 없어 글자를 읽을 수 없습니다.");
            }
            col.Children.Add(_status);
            col.Children.Add(bar);

            host.Children.Add(DialogUi.Card(col, new Thickness(26, 22, 26, 22)));

            // Escape only closes when idle; unlike the close button, it does not stop a running
            // read.
            _win.KeyDown += (s, e) => { if (e.Key == Key.Escape && !_busy) _win.Close(); };
            // While reading, closing the window is refused and turned into a stop request.
            _win.Closing += (s, e) => { if (_busy) { e.Cancel = true; _cts?.Cancel(); } };
        }

        public static void Open(Window owner, ImageSource src, int current, string sourceName)
            => new OcrDialog(owner, src, current, sourceName)._win.ShowDialog();

        private void Status(string brush, string text)
        {
            _status.Foreground = DialogUi.Res<Brush>(brush);
            _status.Text = text;
        }

        // 설치된 인식기를 다시 읽는다 — 한국어가 있으면 한국어를 고른다
        private void ReadLanguages()
        {
            var langs = WinOcr.Languages();
            // FindIndex gives -1 when no tag starts with "ko", and Math.Max turns that into the
            // first language. For example, [en-US, ko-KR] selects 1, and [en-US, ja] selects 0.
            int sel = Math.Max(0, langs.FindIndex(l => l.Key.StartsWith("ko", StringComparison.OrdinalIgnoreCase)));
            _tag = langs.Count > 0 ? langs[sel].Key : null;
            _langHost.Child = langs.Count > 0
                ? DialogUi.Drop(langs.Select(l => l.Value).ToArray(), sel, k => _tag = langs[k].Key, 200)
                : (UIElement)DialogUi.Hint("설치된 언어 없음");
            // The install row depends only on whether Korean is installed, not on which language
            // is selected.
            _installRow.Visibility = WinOcr.HasKorean() ? Visibility.Collapsed : Visibility.Visible;
        }

        private void SetBusy(bool b)
        {
            _busy = b;
            _btnRead.IsEnabled = !b && _tag != null;
            _btnInstall.IsEnabled = !b;
            // Copy and save need text; Read clears the box before setting busy, so both stay off
            // while a read runs.
            _btnCopy.IsEnabled = _btnSave.IsEnabled = !b && _text.Text.Length > 0;
            _btnClose.Content = b ? "멈추기" : "닫기";
        }

        private async Task Install()
        {
            // Installing cannot be stopped, so it only locks the buttons that would start work.
            _btnInstall.IsEnabled = _btnRead.IsEnabled = false;
            Status("StIdle", "한국어 OCR을 설치하는 중… 관리자 확인 창에서 허락해 주세요. 몇 분 걸릴 수 있습니다.");
            try
            {
                // Each result holds a language, whether it was installed, and a message for a
                // failure.
                var results = await WinOcr.InstallAsync(new[] { "ko-KR" });
                var sb = new StringBuilder();
                bool ok = true;
                foreach (var r in results)
                {
                    sb.AppendLine(WinOcr.NameOf(r.Item1) + (r.Item2 ? " 설치함" : " 설치하지 못함: " + r.Item3));
                    // Overall success only if every language succeeded; with no results at all, ok
                    // stays true.
                    ok &= r.Item2;
                }
                Status(ok ? "StOk" : "StErr", sb.ToString().TrimEnd());
            }
            catch (OperationCanceledException) { Status("StWarn", "관리자 확인을 취소해서 설치하지 않았습니다."); }
            catch (Exception ex) { Status("StErr", "설치하지 못했습니다: " + ex.Message); }
            // Runs after success and after failure alike, so a newly installed Korean is listed
            // and selected at once.
            ReadLanguages();
            SetBusy(false);
        }

        private async Task Read()
        {
            // A second click while a read is running is ignored.
            if (_busy) return;
            var pages = new List<int>();
            if (_all) { for (int i = 0; i < _src.PageCount; i++) pages.Add(i); }
            else pages.Add(_current);
            bool all = _all;

            // Cleared before SetBusy so the copy and save buttons are disabled for the run.
            _text.Text = "";
            SetBusy(true);
            _cts = new CancellationTokenSource();
            try
            {
                // Progress arrives on a worker thread; reports that land after the run has ended
                // are dropped so they do not cover the result.
                var results = await OcrRunner.RunAsync(_src, pages, _tag,
                    (i, n) => _win.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The count is clamped so a report with i equal to n still shows "n / n".
                        // For example, i = 2 and n = 3 shows "3 / 3".
                        if (_busy) Status("StIdle", "읽는 중… " + Math.Min(i + 1, n) + " / " + n);
                    })),
                    _cts.Token);
                // Text and _resultAll change only when the run finishes. After a stop or an error,
                // the box stays empty.
                _text.Text = OcrRunner.Join(results);
                _resultAll = all;
                Status("StOk", "읽었습니다 · " + results.Count + "장");
            }
            catch (OperationCanceledException) { Status("StIdle", "멈췄습니다."); }
            catch (Exception ex) { Status("StErr", "읽지 못했습니다: " + ex.Message); }
            finally { SetBusy(false); }
        }

        private void Copy()
        {
            try
            {
                Clipboard.SetText(_text.Text);
                // Counts the characters of the trimmed text, with group separators (for example
                // 1,234).
                Status("StOk", "복사했습니다 · " + _text.Text.Trim().Length.ToString("N0") + "자");
            }
            catch { Status("StErr", "복사하지 못했습니다 · 잠시 뒤 다시 해 주세요"); }
        }

        private void Save()
        {
            // Named after the picture when only the current one was read, else after the
            // folder or archive.
            string name = Path.GetFileNameWithoutExtension(_resultAll ? _sourceName : _src.PageName(_current));
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "텍스트 파일로 저장",
                Filter = "텍스트 파일 (*.txt)|*.txt",
                FileName = ImageEdit.SafeName(name) + ".txt",
                InitialDirectory = _src.OutputFolder,
                OverwritePrompt = true,
            };
            // ShowDialog returns null or false when the user cancels.
            if (dlg.ShowDialog(_win) != true) return;
            try
            {
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                File.WriteAllText(dlg.FileName, _text.Text, new UTF8Encoding(true));
                Status("StOk", "저장했습니다: " + Path.GetFileName(dlg.FileName));
                AppInfo.ShowInFolder(dlg.FileName);
            }
            catch (Exception ex) { Status("StErr", "저장하지 못했습니다: " + ex.Message); }
        }
    }
}
