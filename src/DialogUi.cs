/*
 * Builds dialog controls in code, taking every colour, font and button style from the
 * application's resources by key through Res. Choice rows are wrap panels holding only buttons,
 * and Mark recolours them by index, so the highlight is kept apart from the callback. SizePicker
 * joins a Choice row to a text box: picking a button clears the box, and typing clears the row's
 * mark, so both report one long-side value through the same callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Imiji
{
    /// <summary>
    /// 편집 · 판서 · PDF · 한꺼번에 변환 · 글자 읽기 창이 함께 쓰는 창 부품 (App.xaml의 색과 글꼴).
    /// </summary>
    internal static class DialogUi
    {
        /// <summary>크기 고르기의 긴 쪽 픽셀 (0 = 원래 크기).</summary>
        private static readonly int[] LongSides = { 0, 3840, 2560, 1920, 1600, 1280, 1024, 800 };

        /// <summary>owner 가운데에 뜨는 대화창. body에 내용을 채웁니다.</summary>
        public static Window MakeWindow(Window owner, string title, double width, double height, out Grid body)
        {
            // The grid goes out to the caller and is also the window's Content, so whatever the
            // caller adds to it is what the dialog shows.
            body = new Grid { Margin = new Thickness(14) };
            return new Window
            {
                Title = title, Width = width, Height = height,
                Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
                Background = Res<Brush>("Bg"), FontFamily = Res<FontFamily>("Pret"),
                Content = body,
            };
        }

        public static FrameworkElement Section(string title, double top = 0) => SectionWith(title, null, top);

        /// <summary>제목 줄, 오른쪽 끝에 right (없으면 null).</summary>
        public static FrameworkElement SectionWith(string title, UIElement right, double top)
        {
            // The title column takes the leftover width and the right column only what its element
            // needs, which pushes the right element to the far edge.
            var row = new Grid { Margin = new Thickness(0, top, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Res<Brush>("Ink"), VerticalAlignment = VerticalAlignment.Center,
            });
            if (right != null)
            {
                Grid.SetColumn(right, 1);
                row.Children.Add(right);
            }
            return row;
        }

        public static TextBlock Hint(string text, double top = 0)
        {
            return new TextBlock
            {
                Text = text, FontSize = 13, LineHeight = 19, TextWrapping = TextWrapping.Wrap,
                Foreground = Res<Brush>("Sub"), Margin = new Thickness(0, top, 0, 0),
            };
        }

        public static FrameworkElement Choice(string[] labels, int selected, Action<int> onPick)
            => ChoiceContent(labels, null, selected, onPick);

        /// <summary>하나만 고르는 단추 줄. 누르면 그 단추를 고르고 onPick(번호); 만들 때는 부르지 않습니다.</summary>
        public static FrameworkElement ChoiceContent(object[] contents, string[] toolTips, int selected, Action<int> onPick)
        {
            var row = new WrapPanel();
            for (int i = 0; i < contents.Length; i++)
            {
                // A for loop shares one variable across iterations, so each click handler needs
                // its own copy, or every button would report the last index.
                int k = i;
                var b = new Button
                {
                    Content = contents[i], ToolTip = toolTips?[i], FontSize = 13,
                    Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 6, 6),
                    Style = Res<Style>("SecondaryButton"),
                };
                // The row is marked before onPick runs, so the highlight already matches when the
                // callback acts.
                b.Click += (s, e) => { Mark(row, k); onPick(k); };
                row.Children.Add(b);
            }
            // An index outside the row, such as -1, leaves every button unmarked.
            Mark(row, selected);
            return row;
        }

        /// <summary>고른 단추는 Accent 바탕에 흰 글자, 나머지는 보조 단추 모양 (-1이면 고른 것 없음).</summary>
        private static void Mark(Panel row, int selected)
        {
            for (int i = 0; i < row.Children.Count; i++)
            {
                // The cast requires every child of the row to be a Button.
                var b = (Button)row.Children[i];
                if (i == selected)
                {
                    b.Background = Res<Brush>("Accent");
                    b.Foreground = Brushes.White;
                }
                else
                {
                    // Clearing the local values lets the SecondaryButton style's colours show
                    // again.
                    b.ClearValue(Control.BackgroundProperty);
                    b.ClearValue(Control.ForegroundProperty);
                }
            }
        }

        public static Button Big(string text, bool primary, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Height = 40, FontSize = 14 };
            if (primary)
            {
                b.Background = Res<Brush>("Accent");
                b.Foreground = Brushes.White;
                b.BorderThickness = new Thickness(0);
                b.FontWeight = FontWeights.SemiBold;
            }
            else b.Style = Res<Style>("SecondaryButton");
            b.Click += click;
            return b;
        }

        public static Button Small(string text, RoutedEventHandler click, double top = 0)
        {
            var b = new Button
            {
                Content = text, FontSize = 13, Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(0, top, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                Style = Res<Style>("SecondaryButton"),
            };
            b.Click += click;
            return b;
        }

        public static Border Card(UIElement child, Thickness padding)
        {
            return new Border { Background = Brushes.White, CornerRadius = new CornerRadius(20), Padding = padding, Child = child };
        }

        /// <summary>
        /// FindResource throws when the key is missing, and the cast throws when the resource is of
        /// another type.
        /// </summary>
        public static T Res<T>(string key) => (T)Application.Current.FindResource(key);

        /// <summary>펼침 목록. 고른 것이 바뀌면 onPick(번호).</summary>
        public static FrameworkElement Drop(string[] items, int selected, Action<int> onPick, double width)
        {
            var box = new ComboBox
            {
                ItemsSource = items, SelectedIndex = selected, Width = width, FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The handler is attached after SelectedIndex is set, so the starting item is not
            // reported.
            box.SelectionChanged += (s, e) => onPick(box.SelectedIndex);
            return box;
        }

        /// <summary>
        /// 크기: 원래 크기 · 긴 쪽 3840 ~ 800 · 직접 넣은 픽셀 (onLongSide, 0 = 원래 크기), 그리고 그보다 작은
        /// 사진을 그대로 둘지 부드럽게 키울지 (onEnlarge). 원래 크기 · 그대로 두기에서 시작하며 그때는 부르지 않습니다.
        /// </summary>
        public static FrameworkElement SizePicker(string label, Action<int> onLongSide, Action<bool> onEnlarge)
        {
            var col = new StackPanel();
            col.Children.Add(Section(label, 18));

            var typed = new TextBox { Width = 80, FontSize = 13, Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center };
            // Declared first so that the pick handler below can refer to the row it belongs to.
            Panel sizes = null;
            sizes = (Panel)Choice(Array.ConvertAll(LongSides, v => v == 0 ? "원래 크기" : v.ToString()), 0, k =>
            {
                // Clearing the box runs TextChanged, which falls back to 원래 크기, so the picked
                // size is marked and reported after it.
                typed.Text = "";
                Mark(sizes, k);
                onLongSide(LongSides[k]);
            });
            typed.TextChanged += (s, e) =>
            {
                // 빈 칸이나 숫자가 아닌 값은 원래 크기로 봅니다.
                int.TryParse(typed.Text, out int n);
                // Example: "-5" becomes 0 and marks 원래 크기, while "1500" marks no button (-1) and
                // reports 1500.
                n = Math.Max(n, 0);
                Mark(sizes, n > 0 ? -1 : 0);
                onLongSide(n);
            };
            col.Children.Add(sizes);

            var own = new StackPanel { Orientation = Orientation.Horizontal };
            var ownLabel = Hint("직접 넣기");
            ownLabel.VerticalAlignment = VerticalAlignment.Center;
            ownLabel.Margin = new Thickness(0, 0, 8, 0);
            own.Children.Add(ownLabel);
            own.Children.Add(typed);
            col.Children.Add(own);

            col.Children.Add(Hint("고른 크기보다 작은 사진은", 10));
            // Only the second button (index 1) turns enlarging on.
            col.Children.Add(Choice(new[] { "그대로 두기", "부드럽게 키우기" }, 0, k => onEnlarge(k == 1)));
            return col;
        }
    }
}
