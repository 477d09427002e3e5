using System.Windows;

namespace Imiji
{
    /// <summary>
    /// 알림창 대신 쓰는 내부 대화창.
    /// Show: 닫기 / Ask: 주 단추 · 보조 단추 (그냥 닫으면 보조 단추와 같음).
    /// </summary>
    public partial class MessageDialog : Window
    {
        private MessageDialog(Window owner, string title, string body, string primary, string secondary)
        {
            InitializeComponent();

            // WPF throws if Owner is set to a window that has not been shown. Without an owner,
            // the XAML's CenterOwner would have nothing to centre on, so the dialog falls back to
            // the screen centre.
            if (owner != null && owner.IsVisible) Owner = owner;
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;

            TitleText.Text = title;
            BodyText.Text = AppInfo.KeepWords(body);   // 줄바꿈을 단어 사이에서만 (낱자 줄바꿈 방지)
            BtnPrimary.Content = primary;
            // With one button, the secondary column and the gap both shrink to zero. The primary
            // button then takes the full width.
            if (secondary == null)
            {
                BtnSecondary.Visibility = Visibility.Collapsed;
                ColSecondary.Width = new GridLength(0);
                ColGap.Width = new GridLength(0);
                // This replaces the Esc handling that BtnSecondary would otherwise provide.
                BtnPrimary.IsCancel = true;            // Esc로 닫기
            }
            else BtnSecondary.Content = secondary;

            MouseLeftButtonDown += (s, e) => { try { DragMove(); } catch { } };   // 창 몸체 끌기
        }

        /// <summary>알림 (단추: 닫기).</summary>
        public static void Show(Window owner, string title, string body)
        {
            new MessageDialog(owner, title, body, "닫기", null).ShowDialog();
        }

        /// <summary>선택 (단추: primary / secondary). primary를 누르면 true.</summary>
        public static bool Ask(Window owner, string title, string body, string primary, string secondary)
        {
            // ShowDialog returns null or false when the window is closed without the primary
            // button. Both count as false, so closing the dialog equals choosing secondary.
            return new MessageDialog(owner, title, body, primary, secondary).ShowDialog() == true;
        }

        /// <summary>
        /// Setting DialogResult also closes the window, so no separate Close call is needed.
        /// </summary>
        private void OnPrimary(object sender, RoutedEventArgs e) => DialogResult = true;
        private void OnSecondary(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
