/*
 * Lists catalog overclock profiles for one searched GPU model and passes a chosen profile to the
 * owning tuning page to apply. Each search edit runs ApplyFilter, which switches among the idle,
 * no-result and results panels. It wraps each match in a GpuOcRow that works out in advance,
 * against the owner's current snapshot, whether the profile can be applied and what to show. On
 * load the window sizes and scales itself from the main window's UiScale and centres itself over
 * it. Applying goes through the owner, so a window opened without one can only browse.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views
{
    /// <summary>
    /// Read-only row for the results list: it passes through the profile's display text and fixes
    /// CanApply and FeasibilityText once, at construction.
    /// </summary>
    public sealed class GpuOcRow
    {
        public GpuOcRow(GpuOcProfile profile, GpuTuningSnapshot snapshot)
        {
            Profile = profile;
            // Without a snapshot no check runs, so the row stays appliable and says the check
            // happens at apply time; with one, a failed check disables applying and shows its
            // message.
            var check = snapshot != null ? GpuOcProfileCatalog.Check(profile, snapshot) : null;
            CanApply = check == null || check.Ok;
            FeasibilityText = check == null
                ? "应用前会读取当前显卡并校验型号、驱动范围与功耗墙。"
                : check.Ok ? "可应用 · 型号、驱动范围与功耗墙均已匹配" : check.Message;
        }

        public GpuOcProfile Profile { get; }
        public bool CanApply { get; }
        public string FeasibilityText { get; }
        public string Model => Profile.Model;
        public string Tier => Profile.Tier;
        public string TierLabel => Profile.TierLabel;
        public string SeriesLabel => Profile.SeriesLabel;
        public string OffsetText => Profile.OffsetText;
        public string Note => Profile.Note;
        public string CoreText => Profile.CoreText;
        public string MemoryText => Profile.MemoryText;
        public string PowerText => Profile.PowerText;
    }

    public partial class GpuOcLibraryWindow : Window
    {
        /// <summary>
        /// Optional; supplies the snapshot used for row checks and performs the actual apply.
        /// </summary>
        private readonly GpuTuningPage _owner;

        public GpuOcLibraryWindow(GpuTuningPage owner = null)
        {
            _owner = owner;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 跟随 UI 等比放大：按 Root.LayoutTransform 缩放；
            // 窗口尺寸按缩放倍数计算，且不超出主窗口与屏幕工作区。
            var work = SystemParameters.WorkArea;
            var main = Owner;
            // Clamped to 1.0–1.45, and 1.0 whenever the owner is not a MainWindow, including when
            // there is no owner.
            double scale = main is MainWindow m ? Math.Clamp(m.UiScale, 1.0, 1.45) : 1.0;
            // Example: work area 1920, main window 1000 wide gives maxW 976, and at scale 1.2 Width is
            // min(984, 976) = 976. It never drops below 480, even for a tiny owner.
            double maxW = Math.Max(480.0, Math.Min(work.Width, main != null ? main.ActualWidth : work.Width) - 24.0);
            // Height follows the same rule with a 360 floor, which keeps MinHeight, MaxHeight and
            // Height within the owner or the work area.
            double maxH = Math.Max(360.0, Math.Min(work.Height, main != null ? main.ActualHeight : work.Height) - 24.0);
            Width = Math.Min(820.0 * scale, maxW);
            MinHeight = Math.Min(640.0 * scale, maxH);
            MaxHeight = maxH;
            Height = Math.Min(640.0 * scale, maxH);
            // Manual sizing keeps the computed Width and Height from being replaced by the content
            // size.
            SizeToContent = SizeToContent.Manual;
            // Scales only above 1.001, so an unscaled window keeps the identity transform.
            Root.LayoutTransform = scale > 1.001 ? new ScaleTransform(scale, scale) : Transform.Identity;
            if (main != null)
            {
                // 相对主窗口居中。
                Left = main.Left + (main.ActualWidth - Width) / 2.0;
                Top = main.Top + (main.ActualHeight - Height) / 2.0;
            }
            SearchBox.Focus();
            // Runs once on load so the panels match the initial search text.
            ApplyFilter();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            Placeholder.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter();
        }

        private void ApplyFilter()
        {
            string query = GpuOcProfileCatalog.Normalize(SearchBox.Text ?? "");
            // Any AMD-style term goes straight to the no-result panel, before the model check.
            if (query.Contains("AMD") || query.Contains("A卡") || query.Contains("RX"))
            {
                ShowNoResult("本库只收录 NVIDIA RTX 20 / 30 / 40 / 50 系；AMD（A 卡）不适用。");
                return;
            }

            // The idle panel stays up until the query holds four consecutive digits, so partial
            // input like "40" lists nothing.
            if (!System.Text.RegularExpressions.Regex.IsMatch(query, @"\d{4}"))
            {
                IdlePanel.Visibility = Visibility.Visible;
                ResultsPanel.Visibility = Visibility.Collapsed;
                NoResultPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Only the first tier word found counts, checked in the order light, medium, extreme,
            // and all tier words are stripped so the rest must equal a ModelKey exactly; a
            // normalized "4070中度" gives tier 中度 and model part "4070".
            string tier = query.Contains("轻度") ? "轻度" : query.Contains("中度") ? "中度" : query.Contains("极度") ? "极度" : null;
            string modelPart = query.Replace("轻度", "").Replace("中度", "").Replace("极度", "");
            // Results are sorted light, then medium, then any other tier.
            var matches = GpuOcProfileCatalog.All
                .Where(p => p.ModelKey == modelPart && (tier is null || p.Tier == tier))
                .OrderBy(p => p.Tier == "轻度" ? 0 : p.Tier == "中度" ? 1 : 2)
                .ToList();

            if (matches.Count == 0)
            {
                ShowNoResult("没有找到这个型号。请检查拼写，或确认它是 NVIDIA RTX 20 / 30 / 40 / 50 系桌面卡。");
                return;
            }

            // The snapshot is null without an owner, which leaves every row appliable.
            var snapshot = _owner?.CurrentSnapshot;
            var rows = matches.Select(p => new GpuOcRow(p, snapshot)).ToList();
            IdlePanel.Visibility = Visibility.Collapsed;
            NoResultPanel.Visibility = Visibility.Collapsed;
            ResultsPanel.Visibility = Visibility.Visible;
            ResultsList.ItemsSource = rows;
            ResultTitle.Text = matches[0].Model + " · " + matches.Count + " 档";
            // The header joins the catalog audit summary with the local card name and whether it
            // matches the first result's model; a successfully read card of a different model
            // turns it Danger.
            var audit = GpuOcProfileCatalog.AuditAll();
            string local = snapshot != null && snapshot.Ok ? "当前显卡 " + snapshot.GpuName : "应用前读取当前显卡";
            string match = snapshot != null && snapshot.Ok && GpuOcProfileCatalog.SameModel(snapshot.GpuName, matches[0].ModelKey) ? " · 型号匹配" : snapshot != null && snapshot.Ok ? " · 型号不匹配" : "";
            ValidationText.Text = audit.Summary + " · " + local + match;
            ValidationText.Foreground = (Brush)FindResource(snapshot != null && snapshot.Ok && !GpuOcProfileCatalog.SameModel(snapshot.GpuName, matches[0].ModelKey) ? "Danger" : "InkFaint");
        }

        private void ShowNoResult(string message)
        {
            IdlePanel.Visibility = Visibility.Collapsed;
            ResultsPanel.Visibility = Visibility.Collapsed;
            NoResultPanel.Visibility = Visibility.Visible;
            NoResultText.Text = message;
        }

        private async void ApplyProfile_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose button Tag is not a GpuOcProfile.
            if (!(sender is Button button) || !(button.Tag is GpuOcProfile profile)) return;
            if (_owner == null)
            {
                MessageBox.Show("方案库没有绑定显卡调校页，无法应用。", "方案库", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabled during the await to block double applies, and re-enabled in finally whether
            // the apply returns a result, returns null or throws.
            button.IsEnabled = false;
            try
            {
                var result = await _owner.ApplyLibraryProfileAsync(profile);
                if (result == null)
                    MessageBox.Show("应用没有返回结果。", "方案库", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show("应用方案失败：" + ex.Message, "方案库", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        private void Source_Click(object sender, RoutedEventArgs e)
        {
            // Launch failures are swallowed, so the click does nothing instead of showing an
            // error.
            try { Process.Start(new ProcessStartInfo("https://www.nvidia.com/en-us/geforce/graphics-cards/compare/") { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>设置搜索内容并立即刷新结果。</summary>
        public void DevSetSearch(string query)
        {
            SearchBox.Text = query;
            // The explicit call refreshes even when the text is unchanged and TextChanged does not
            // fire.
            ApplyFilter();
        }
    }
}
