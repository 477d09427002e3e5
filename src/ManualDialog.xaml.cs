/*
 * Fills a help and license window once, when it is built. The constructor sets the version label
 * and calls Build. Build appends every element to the Body panel in call order through the
 * Section, Para, Warn and Row helpers, so the order of calls is the order on screen. After the
 * text it adds a homepage button, a divider and two collapsible license blocks whose full text is
 * read from embedded resources. Every brush, style and geometry comes from FindResource by key, so
 * each key used here must exist in the window's resources.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Imiji
{
    /// <summary>조작 설명서와 라이선스.</summary>
    public partial class ManualDialog : Window
    {
        public ManualDialog()
        {
            // This must run first because VerText and Body are created by it, and Build would
            // otherwise touch null elements.
            InitializeComponent();                          // 화면
            // The label is the version string with a "v" in front, so a version of 1.2.0 shows as
            // v1.2.0.
            VerText.Text = "v" + AppInfo.Version;           // 버전에서 온다
            // Build only appends to Body and is called once here; a second call would add the
            // whole text again below the first copy.
            Build();

            // This lets the user drag the window from anywhere on its body. DragMove throws
            // InvalidOperationException when the left button is no longer down, and the empty
            // catch swallows that case.
            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };
        }

        private void Build()
        {
            // Body is still empty at this call, so Section gives this first heading a top margin
            // of 0 instead of 18.
            Section("이 프로그램은");
            Para("사진과 만화를 보는 프로그램입니다. 편집하거나 변환하면 늘 새 파일로 저장하고, 원본 파일은 바꾸지 않습니다.");

            Section("열 수 있는 파일");
            Row("사진", ".jpg .png .gif .bmp .tiff .webp .heic .avif .ico — 같은 폴더의 다른 사진으로 넘겨 볼 수 있습니다 (webp · heic · avif는 Windows에 해당 확장이 있어야 열립니다)");
            Row("만화", ".zip .cbz — 압축을 풀지 않고 안의 그림을 이름 순서대로 봅니다. 마지막 장에서 한 번 더 넘기면 같은 폴더의 다음 권이 열립니다 (첫 장에서는 앞 권)");
            Row("움직이는 그림", ".gif — 움직이는 그대로 보여 줍니다. 편집 · 변환에서 형식을 '원래대로' 두면 움직이는 GIF로 저장됩니다 (다른 형식은 첫 장만)");
            Row("확장이 필요한 형식", "heic(아이폰) · avif · webp는 Windows 확장이 없으면 열리지 않습니다. 그때 Microsoft Store를 여는 버튼이 나옵니다");

            Section("여는 방법");
            Para("[파일 열기]를 누르거나, 사진 · 만화 파일을 창에 끌어다 놓습니다.");

            Section("도구 줄");
            Row("목록", "작은 그림 줄. 누를 때마다 아래 → 왼쪽 → 숨기기로 바뀝니다. 작은 그림을 누르면 그 장으로 갑니다");
            Row("정보", "오른쪽에 파일 정보(크기 · 용량 · 고친 날)와 촬영 정보(카메라 · 찍은 날 · 노출 · 조리개 · ISO)를 보여 줍니다");
            Row("장 번호", "번호를 넣고 Enter. ‹ › 로 앞 · 다음 장");
            Row("배율", "－ ＋ 로 크기 조절. 배율 글자를 누르면 폭 맞춤 · 쪽 맞춤 · 원본 크기 · 배율을 고릅니다. 사진은 화면보다 작으면 원래 크기로 보여 줍니다");
            Row("보기 방식", "연속 보기 / 한 장씩 / 두 장씩 / 두 장씩 오른쪽부터(일본 · 한국 만화). 두 장씩일 때 '첫 장(표지)은 따로'를 켜면 짝이 맞습니다");
            Row("돌리기", "보기만 90°씩 돌립니다. 파일은 바뀌지 않습니다");
            Row("편집", "지금 사진을 바꿔 '이름_편집' 새 파일로 저장합니다 (E). 미리 보기는 저장될 크기만큼 작아지거나 커져 보이고(점선 = 원본 크기), 왼쪽 위에 원본과 저장될 크기가 나옵니다. [시험만 하기]는 파일을 만들지 않고 이름 · 크기 · 용량만 보여 줍니다");
            // The two leading spaces in these labels are kept as given, which makes the rows after
            // the edit row read as its sub-items.
            Row("  돌리기 · 뒤집기", "90°씩 왼쪽 · 오른쪽, 좌우 뒤집기");
            Row("  자르기", "사진 위를 끌어서 남길 곳을 고릅니다. 비율(1:1 · 4:3 · 3:4 증명사진 · 3:2 · 2:3 · 16:9 · 9:16 · A4 · 여권)을 고르면 그 비율로만 그어집니다. 틀 안을 끌면 옮기고, 모서리 · 가장자리 점을 끌면 크기가 바뀝니다. 잘려 나갈 곳은 흐리게 보입니다");
            Row("  크기", "긴 쪽 픽셀(3840 ~ 800 또는 직접 넣기). 작은 사진은 부드럽게 키우거나 그대로 둡니다");
            Row("  형식", "원래대로 · JPG(품질 100 ~ 70) · PNG · BMP · TIFF");
            Row("한꺼번에 변환", "편집 단추의 메뉴에서. 지금 연 폴더(또는 만화)의 그림 전부를 크기 · 형식 · 돌리기를 바꿔 새 폴더(imiji_변환)에 저장합니다. 위쪽 미리 보기로 돌린 모양을 확인하고, [시험만 하기]로 결과를 먼저 볼 수 있습니다. 원본은 바뀌지 않고, 같은 이름이 있으면 (2)를 붙입니다. 촬영 정보는 저장되지 않습니다");
            Row("판서", "사진 위에 펜(검정 · 빨강 · 파랑) · 형광펜으로 그리고 '이름_판서' 새 파일로 저장합니다. 지우개는 선 하나씩 지웁니다. Ctrl+Z 되돌리기");
            Row("글자 읽기", "사진 속 글자를 Windows에 들어 있는 OCR로 읽어 복사하거나 텍스트 파일로 저장합니다. 지금 사진 또는 모두. 한국어 OCR이 없으면 버튼을 눌러 설치할 수 있습니다 (관리자 확인)");
            Row("PDF로 저장", "편집 단추의 메뉴에서. 지금 사진 또는 모두를 PDF 하나로 만듭니다. A4에 맞춤(여백 10mm) 또는 사진 크기 그대로");
            Row("슬라이드 쇼", "넘기는 시간(2 · 3 · 5 · 10 · 20초)을 고르면 전체 화면으로 바뀌어 저절로 넘깁니다. 끝까지 가면 처음부터 다시. S로 시작 · 멈춤, Esc로 끝냄");
            Row("전체 화면", "검은 바탕에 그림만 크게 봅니다. 사진을 두 번 누르거나 F11 · Enter. Esc로 돌아옵니다");
            Row("인쇄", "Windows 인쇄 창에서 프린터 · 범위를 고릅니다. 종이에 맞춰 크기를 조절합니다");

            Section("단축키");
            Row("Ctrl + 휠", "마우스가 있는 곳을 기준으로 확대 · 축소");
            Row("Ctrl + + / -", "확대 · 축소");
            Row("Ctrl + 0", "폭 맞춤");
            Row("Ctrl + 1", "원본 크기 (100%)");
            Row("F11 · Enter", "전체 화면 (Esc로 돌아옴)");
            Row("← / →", "앞 · 다음 장 (가로 스크롤이 없을 때). 오른쪽부터 보기에서는 ← 가 다음 장");
            Row("Space · PageDown", "넘겨 보기에서 다음 장 (Shift+Space · PageUp은 앞 장)");
            Row("휠", "넘겨 보기에서 화면에 다 들어오면 휠로 넘김");
            Row("Home / End", "첫 장 · 마지막 장");
            Row("Ctrl + R", "보기 돌리기");
            Row("Ctrl + P", "인쇄");
            Row("Ctrl + O", "파일 열기");
            Row("E", "지금 사진 편집");
            Row("T", "글자 읽기");
            Row("P", "판서");
            Row("S", "슬라이드 쇼 시작 · 멈춤");
            Row("F4", "목록: 아래 → 왼쪽 → 숨기기");
            Row("I", "정보 보이기 · 숨기기");

            Section("설치판과 휴대용");
            Row("설치판", "imiji_setup.exe로 설치. 내 계정에만 설치되어 관리자 권한이 필요 없습니다. 시작 메뉴에 들어가고 사진 '연결 프로그램'에 나옵니다. imiji를 기본 앱으로 고르면 파일마다 형식(JPG · PNG · GIF · HEIC · CBZ 등)이 적힌 아이콘으로 보입니다");
            Row("휴대용", "zip을 풀어 imiji.exe를 바로 실행. USB에 넣어 다닐 수 있고 PC에 아무것도 남기지 않습니다");
            Row("기본 앱", "설치판에서 [사진 기본 앱으로 정하기] → Windows 설정에서 사진 뷰어를 imiji로 고르면 사진을 두 번 눌렀을 때 바로 열립니다 (Windows가 프로그램이 스스로 바꾸지 못하게 막아 둠)");
            Row("지우기", "설정 → 앱 → 설치된 앱 → imiji → 제거");

            Section("업데이트");
            Para("프로그램을 켤 때마다 새 버전이 있는지 확인합니다. 새 버전이 있으면 [지금 업데이트]를 눌러 바로 바꿀 수 있습니다. 위쪽 버전 알약을 누르면 언제든 직접 확인할 수 있습니다. 인터넷이 막힌 PC에서는 조용히 넘어갑니다.");

            Section("주의");
            Warn("※ Windows 10 · 11 (64비트)에서 동작합니다.");

            Section("저작권");
            Para("© 2026 도요소프트. All rights reserved.");
            Para("무료로 사용할 수 있습니다. 저작권자의 허락 없이 수정 · 재배포 · 판매할 수 없습니다.");
            // The homepage button and the divider go straight into Body instead of through the
            // text helpers.
            Body.Children.Add(HomepageRow());
            Body.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Line"), Margin = new Thickness(0, 16, 0, 4) });
            // The second argument must match the embedded resource name exactly, or ReadResource
            // shows its fallback message instead of the license.
            LicenseBlock("글꼴: Pretendard (Copyright 2021 Park Min-jun) — SIL Open Font License 1.1", "OFL.txt");
            LicenseBlock("아이콘: Lucide (ISC License), 일부는 Feather (MIT License)를 바탕으로 고쳐 씀", "Lucide-LICENSE.txt");
        }

        // 라이선스 전문은 글이 길어 처음엔 한 줄 요약만 두고 ▼로 펼친다.
        private void LicenseBlock(string line, string resource)
        {
            // The one-line summary always stays visible and is the only part of the block shown at
            // first.
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(line), FontSize = 12,
                Foreground = (Brush)FindResource("Faint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });

            // The full text is read now, while the window is being built, not when the button is
            // clicked. It starts Collapsed, so it takes no space until it is opened.
            var full = new TextBlock
            {
                Text = ReadResource(resource), FontSize = 11,
                Foreground = (Brush)FindResource("Faint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
                Visibility = Visibility.Collapsed
            };

            var toggle = SmallButton("전문 보기 ▼");
            toggle.Click += (s, e) =>
            {
                // open is true when the text is currently hidden. On the first click it goes from
                // Collapsed to Visible and the label changes to the fold caption; the next click
                // reverses both.
                bool open = full.Visibility != Visibility.Visible;
                full.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                toggle.Content = open ? "전문 접기 ▲" : "전문 보기 ▼";
            };
            // The button is added before the text, so the opened license appears below its button.
            Body.Children.Add(toggle);
            Body.Children.Add(full);
        }

        // 홈페이지는 글자가 아니라 단추로 둔다 (누르면 브라우저)
        private Button HomepageRow()
        {
            // The Grid has no column definitions, so the text and the arrow share one cell; the
            // text sits at the left and the arrow is pushed to the right edge.
            var row = new Grid();
            row.Children.Add(new TextBlock
            {
                Text = "홈페이지 dratetia.example",
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Ink"),
                VerticalAlignment = VerticalAlignment.Center
            });

            // The Viewbox scales the 24×24 canvas down to 20×20, so the 2.4 stroke draws at about
            // 2 pixels.
            var arrow = new Viewbox
            {
                Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Right,
                Child = new Canvas { Width = 24, Height = 24, Children = {
                    new System.Windows.Shapes.Path { Data = (Geometry)FindResource("GeoChevronRight"),
                        Stroke = (Brush)FindResource("Accent"), StrokeThickness = 2.4,
                        StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                        StrokeLineJoin = PenLineJoin.Round }
                } }
            };
            row.Children.Add(arrow);

            var b = new Button
            {
                Content = row, Style = (Style)FindResource("RowButton"),
                Margin = new Thickness(0, 4, 0, 0),
                ToolTip = "브라우저로 홈페이지를 엽니다"
            };
            // A click only hands off to AppInfo.OpenHomepage, which opens the browser.
            b.Click += (s, e) => AppInfo.OpenHomepage();
            return b;
        }

        // 펼침 버튼은 알약 모양이 어울리지 않아 네모칸으로 준다
        private Button SmallButton(string text)
        {
            // The locally set Template takes precedence over any template the SecondaryButton
            // style supplies, while the style's other setters, such as Background, still apply.
            return new Button
            {
                Content = text,
                Style = (Style)FindResource("SecondaryButton"),
                Height = 36, FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                Template = MakeSmallTemplate()
            };
        }

        private ControlTemplate MakeSmallTemplate()
        {
            // The template is built in code. It is a Border with corner radius 12 whose Background
            // is template-bound to the button's Background, so the style's brush still shows
            // through. Inside it sits one centered ContentPresenter.
            var t = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new Thickness(14, 0, 14, 0));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            border.AppendChild(content);
            t.VisualTree = border;

            // When the button is disabled, the whole template drops to 45% opacity.
            var trigger = new Trigger { Property = IsEnabledProperty, Value = false };
            trigger.Setters.Add(new Setter(OpacityProperty, 0.45));
            t.Triggers.Add(trigger);
            return t;
        }

        /// <summary>
        /// Returns the resource text decoded as UTF-8, or a short Korean notice in its place, so
        /// the caller always gets a string to show.
        /// </summary>
        private static string ReadResource(string name)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (Stream s = asm.GetManifestResourceStream(name))
                {
                    // GetManifestResourceStream returns null when no resource has that name; this
                    // case gets its own notice, separate from read failures.
                    if (s == null) return "(라이선스 전문을 찾지 못했습니다)";
                    using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
                }
            }
            catch { return "(라이선스 전문을 읽지 못했습니다)"; }
        }

        // ============ 본문을 만드는 도우미 ============

        private void Section(string title)
        {
            // The top margin is 0 only for the very first element in Body and 18 for every later
            // heading, so the first heading sits flush with the top.
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, Body.Children.Count == 0 ? 0 : 18, 0, 8) };
            // A 3×13 rounded bar in the accent brush marks the heading, with an 8-pixel gap before
            // the title.
            sp.Children.Add(new Border
            {
                Width = 3, Height = 13, CornerRadius = new CornerRadius(2),
                Background = (Brush)FindResource("Accent"), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            sp.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("Ink") });
            Body.Children.Add(sp);
        }

        /// <summary>
        /// Para and Warn differ only in foreground brush, FieldLabel here against Sub there. Both
        /// wrap the text after passing it through AppInfo.KeepWords.
        /// </summary>
        private void Para(string text)
        {
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("FieldLabel"), Margin = new Thickness(0, 0, 0, 4)
            });
        }

        private void Warn(string text)
        {
            Body.Children.Add(new TextBlock
            {
                Text = AppInfo.KeepWords(text), FontSize = 13, LineHeight = 20, TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Sub"), Margin = new Thickness(0, 0, 0, 4)
            });
        }

        /// <summary>
        /// The label column is fixed at 130 pixels and the value takes the rest of the width and
        /// wraps. The label is not passed through KeepWords and does not wrap.
        /// </summary>
        private void Row(string label, string value)
        {
            var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var l = new TextBlock { Text = label, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Ink") };
            var v = new TextBlock { Text = AppInfo.KeepWords(value), FontSize = 13, LineHeight = 20, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("FieldLabel") };
            // The label is left in the default column 0, and the value goes to column 1.
            Grid.SetColumn(v, 1);

            g.Children.Add(l); g.Children.Add(v);
            Body.Children.Add(g);
        }

        /// <summary>
        /// Closing sets no DialogResult; the window simply closes.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
