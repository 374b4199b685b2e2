/*
 * Shows a feedback form, checks the text and submits it through FeedbackClient.SendAsync with the
 * chosen kind, an optional contact, the diagnostics flag and the page passed to the constructor.
 * Two flags drive the flow. _sending blocks closing and resubmitting while a request is in flight,
 * and _sent locks the send button once a submission succeeds, while a failed attempt can still be
 * retried. The diagnostics switch changes only the preview line built by UpdateDiagnostics and the
 * flag passed to SendAsync. Say sets the text and colour of every status message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views
{
    /// <summary>
    /// 意见反馈窗口。发送走 <see cref="FeedbackClient"/>。
    /// 提交成功后禁用发送按钮，防止重复点击。
    /// </summary>
    public partial class FeedbackWindow : Window
    {
        /// <summary>
        /// Page label sent with the feedback and shown in the diagnostics preview; a null or blank
        /// argument becomes the fallback text.
        /// </summary>
        private readonly string _page;
        private bool _sending;
        private bool _sent;

        public FeedbackWindow(string page)
        {
            InitializeComponent();
            _page = string.IsNullOrWhiteSpace(page) ? "未知页面" : page;
            // Selecting the first kind up front means Send_Click normally reads a tagged item
            // instead of falling back to "other".
            KindCombo.SelectedIndex = 0;
            Loaded += (_, _) =>
            {
                // Runs after load so the preview reflects whatever switch state the XAML set.
                UpdateDiagnostics();
                ContentBox.Focus();
            };
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !_sending) Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            if (!_sending) Close();
        }

        private void ContentBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML is still loading, before CountText is assigned,
            // so the handler returns early then.
            if (CountText == null) return;
            // The 4000 is only display text; nothing here truncates or rejects longer input.
            CountText.Text = $"{ContentBox.Text.Length} / 4000";
            if (Placeholder != null)
                Placeholder.Visibility = string.IsNullOrWhiteSpace(ContentBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Diag_Changed(object sender, RoutedEventArgs e) => UpdateDiagnostics();

        private void UpdateDiagnostics()
        {
            if (DiagHint == null) return;
            if (DiagSwitch.IsChecked != true)
            {
                DiagHint.Text = "不附带任何环境信息。";
                return;
            }
            DiagHint.Text = "将附带：" + string.Join(
                " · ",
                "OBTETEC " + FeedbackClient.Version,
                FeedbackClient.OsText,
                FeedbackClient.GpuText(),
                "页面 " + _page);
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (_sending || _sent) return;

            var content = ContentBox.Text.Trim();
            // Length is measured after trimming, so "   ab  " counts as 2 characters and is
            // rejected.
            if (content.Length < 4)
            {
                Say("请把问题或建议写清楚一点（至少 4 个字）。", false);
                ContentBox.Focus();
                return;
            }

            // Uses the selected item's string Tag, or "other" when nothing is selected or the Tag
            // is not a string.
            var kind = (KindCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "other";
            var contact = ContactBox.Text.Trim();
            var diag = DiagSwitch.IsChecked == true;

            _sending = true;
            SendBtn.IsEnabled = false;
            // Cancel is disabled too, matching the Escape and close guards, so the window cannot
            // close mid-request.
            CancelBtn.IsEnabled = false;
            SendBtn.Content = "发送中…";
            Say("正在提交到云端…", null);

            var (ok, message, id) = await FeedbackClient.SendAsync(kind, content, contact, diag, _page);

            _sending = false;
            // Cancel comes back on both outcomes; only the send button's state depends on the
            // result.
            CancelBtn.IsEnabled = true;

            if (ok)
            {
                _sent = true;
                SendBtn.Content = "已收到";
                SendBtn.IsEnabled = false;
                CancelBtn.Content = "关闭";
                // The number is appended only for a positive id, so an id of 0 gives a message
                // without one.
                Say($"已提交" + (id > 0 ? $"，编号 #{id}" : "") + "。作者会在云端后台看到这条反馈。", true);
            }
            else
            {
                SendBtn.Content = "重新发送";
                SendBtn.IsEnabled = true;
                Say("提交失败：" + message, false);
            }
        }

        private void Say(string text, bool? ok)
        {
            StatusText.Visibility = Visibility.Visible;
            StatusText.Text = text;
            // Tri-state: true picks the Ok brush, false Danger, and null the neutral InkFaint used
            // for the in-progress message.
            StatusText.Foreground = (Brush)FindResource(ok == true ? "Ok" : ok == false ? "Danger" : "InkFaint");
        }
    }
}
