/*
 * Translates a running WPF interface from Simplified Chinese source text into Traditional Chinese
 * or English, and puts the source text back when the language returns to zh-Hans. Initialize loads
 * per-language tables from an embedded JSON resource, registers Loaded class handlers and starts a
 * polling timer. Apply and TrackNewText walk both the logical and the visual trees. Every text
 * property passes through TranslateString, which keeps the untranslated source in an attached
 * property and writes T(source) back. Hook attaches value-changed handlers so that text the app
 * writes later is captured again, while a Translating flag makes the handlers ignore the code's
 * own writes. Only Initialize fills the tables, so nothing is translated until it has run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Obtetec.Core;

public static class Localization
{
    /// <summary>
    /// Per-language tables, keyed by language code with case ignored. Each table maps a Simplified
    /// Chinese source string to its translation, using ordinal keys.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// English translations keyed by the source after NormalizePunctuation. A source that differs
    /// from a table key only in those punctuation marks still finds its entry.
    /// </summary>
    private static readonly Dictionary<string, string> NormalizedEn = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a translated string, or the Traditional form of a source, back to its Simplified
    /// source. This lets the code recognise text on screen as a translation rather than new
    /// content.
    /// </summary>
    private static readonly Dictionary<string, string> Reverse = new(StringComparer.Ordinal);
    /// <summary>
    /// These attached properties remember the untranslated source for each element and each
    /// property. Translation is computed from them, which is how switching back to zh-Hans restores
    /// the Chinese text.
    /// </summary>
    private static readonly DependencyProperty OriginalTextProperty = Register("OriginalText");
    private static readonly DependencyProperty OriginalContentProperty = Register("OriginalContent");
    private static readonly DependencyProperty OriginalHeaderProperty = Register("OriginalHeader");
    private static readonly DependencyProperty OriginalTitleProperty = Register("OriginalTitle");
    private static readonly DependencyProperty OriginalToolTipProperty = Register("OriginalToolTip");
    private static readonly DependencyProperty OriginalRunProperty = Register("OriginalRun");
    /// <summary>
    /// Set while a setter runs. The value-changed handler that the write triggers then returns at
    /// once, instead of capturing the translated text as a new source.
    /// </summary>
    private static readonly DependencyProperty TranslatingProperty = DependencyProperty.RegisterAttached("Translating", typeof(bool), typeof(Localization), new PropertyMetadata(false));
    /// <summary>
    /// Marks an element whose value-changed handlers are attached. It is cleared on Unloaded, so an
    /// element that loads again is hooked again.
    /// </summary>
    private static readonly DependencyProperty HookedProperty = DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(Localization), new PropertyMetadata(false));
    /// <summary>
    /// Public opt-out. A node with this set is skipped, and so is its whole subtree, because every
    /// walk stops there before pushing its children.
    /// </summary>
    public static readonly DependencyProperty IgnoreProperty = DependencyProperty.RegisterAttached(
        "Ignore", typeof(bool), typeof(Localization), new PropertyMetadata(false));

    /// <summary>
    /// Only ever assigned a value returned by Normalize, so it is always zh-Hans, zh-Hant or en.
    /// </summary>
    public static string CurrentCode { get; private set; } = "zh-Hans";
    private const string DefaultCode = "zh-Hans";
    public static event EventHandler? LanguageChanged;
    /// <summary>
    /// One-shot guard for Initialize. A second call would otherwise register the class handlers and
    /// start a timer again.
    /// </summary>
    private static bool _initialized;
    private static System.Windows.Threading.DispatcherTimer? _hookTimer;
    /// <summary>
    /// English phrase list built from the en table on the first call to TranslateByPhrases and
    /// reused after that. It is sorted with the longest keys first.
    /// </summary>
    private static List<KeyValuePair<string, string>>? _phrases;


    public static bool GetIgnore(DependencyObject d) => (bool)d.GetValue(IgnoreProperty);
    public static void SetIgnore(DependencyObject d, bool value) => d.SetValue(IgnoreProperty, value);

    /// <summary>
    /// True when converting to Traditional changes the text, meaning it holds at least one
    /// character with a distinct Traditional form. Null or empty text gives false.
    /// </summary>
    public static bool HasSimplified(string text)
        => !string.IsNullOrEmpty(text) && ConvertCharacters(text) != text;

    public static void Initialize()
    {
        if (_initialized) return;
        _initialized = true;
        CurrentCode = Normalize(AppPrefs.Language);
        LoadTables();
        // The final true makes these handlers run even for Loaded events that are already marked
        // handled.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnElementLoaded), true);
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnElementLoaded), true);
        EventManager.RegisterClassHandler(typeof(ContentControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnElementLoaded), true);
        EventManager.RegisterClassHandler(typeof(FrameworkContentElement), FrameworkContentElement.LoadedEvent, new RoutedEventHandler(OnContentLoaded), true);
        // 运行时动态写入的文本无法靠 Loaded 事件捕获，定时巡检已打开的窗口。
        _hookTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        { Interval = TimeSpan.FromMilliseconds(600) };
        // Each tick walks every open window. At Background priority the tick runs after pending
        // layout and input work.
        _hookTimer.Tick += (_, _) => TrackNewText();
        _hookTimer.Start();
    }

    private static void TrackNewText()
    {
        if (Application.Current == null) return;
        foreach (Window w in Application.Current.Windows)
            TrackNewText(w);
    }

    /// <summary>
    /// Works like Apply, but only hooks text controls that are not hooked yet. It translates only
    /// those whose text contains Chinese, and only when the current language is not the default.
    /// Other controls in the tree are left alone.
    /// </summary>
    public static void TrackNewText(DependencyObject root)
    {
        if (root is null) return;
        // A node can be reached through both the logical and the visual tree, so the visited set
        // limits each node to one pass.
        var visited = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!visited.Add(node)) continue;
            if (GetIgnore(node)) continue;
            if (node is TextBox textBox)
            {
                // Text controls are hooked even under zh-Hans, so changes made to them later are
                // tracked once the language switches.
                if (!(bool)textBox.GetValue(HookedProperty)) Hook(textBox);
                if (HasChinese(textBox.Text) && !string.Equals(CurrentCode, DefaultCode, StringComparison.OrdinalIgnoreCase))
                    TranslateTextBox(textBox);
            }
            else if (node is TextBlock textBlock)
            {
                if (!(bool)textBlock.GetValue(HookedProperty)) Hook(textBlock);
                if ((HasChinese(textBlock.Text) || HasChineseRun(textBlock)) && !string.Equals(CurrentCode, DefaultCode, StringComparison.OrdinalIgnoreCase))
                    TranslateTextBlock(textBlock);
            }
            else if (node is ContentControl contentControl)
            {
                if (!(bool)contentControl.GetValue(HookedProperty)) Hook(contentControl);
                if (contentControl.Content is string text && HasChinese(text) && !string.Equals(CurrentCode, DefaultCode, StringComparison.OrdinalIgnoreCase))
                    TranslateContent(contentControl);
            }
            // Children are copied to a list before being pushed. A failure while enumerating one
            // node's children is swallowed, so the walk carries on.
            try { foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToList()) stack.Push(child); } catch { }
            // Only Visual and Visual3D nodes can go to VisualTreeHelper. Content elements such as
            // Run are reached through the logical tree alone.
            if (node is Visual or Visual3D)
            {
                try { int n = VisualTreeHelper.GetChildrenCount(node); for (int i = 0; i < n; i++) stack.Push(VisualTreeHelper.GetChild(node, i)); } catch { }
            }
        }
    }

    /// <summary>
    /// Matches exactly and with case. Null, an unknown code or a different casing such as "EN" all
    /// fall back to zh-Hans.
    /// </summary>
    public static string Normalize(string? code) => code switch
    {
        "zh-Hant" => "zh-Hant",
        "en" => "en",
        _ => DefaultCode
    };

    public static void SetLanguage(string? code)
    {
        var normalized = Normalize(code);
        // Choosing the language that is already active does nothing, so no preference is written
        // and no event is raised.
        if (string.Equals(normalized, CurrentCode, StringComparison.OrdinalIgnoreCase)) return;
        CurrentCode = normalized;
        AppPrefs.SetLanguage(normalized);
        // Translates what is on screen now. The same work is queued again at Loaded priority,
        // which covers elements created or re-templated after the change and also runs
        // TrackNewText over the main window.
        ApplyToOpenWindows();
        var app = Application.Current;
        app?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
        {
            ApplyToOpenWindows();
            if (app.MainWindow != null) TrackNewText(app.MainWindow);
        });
        // Raised synchronously, before the queued second pass has run.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    public static string T(string text)
    {
        // Blank text is returned as given and null comes back as an empty string. Under zh-Hans,
        // or when the language has no table or an empty one, the text is returned unchanged.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var lang = CurrentCode;
        // Ordinal equality is enough here because CurrentCode only ever holds a value from
        // Normalize.
        if (lang == DefaultCode) return text;
        if (!Tables.TryGetValue(lang, out var table) || table.Count == 0) return text;
        // Leading and trailing whitespace is split off and put back around the translation. For
        // example, "  保存 " is looked up as "保存" and returned as the two leading spaces, then the
        // translation, then one trailing space.
        int i = 0;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        int j = text.Length;
        while (j > i && char.IsWhiteSpace(text[j - 1])) j--;
        var prefix = text.Substring(0, i);
        var core = text.Substring(i, j - i);
        var suffix = text.Substring(j);
        if (core.Length == 0) return text;
        // On a table miss, English tries again with normalized punctuation and then replaces
        // phrase by phrase across the whole text. Traditional falls back to character conversion
        // of the whole text.
        if (!table.TryGetValue(core, out var translated))
        {
            if (lang == "en" && NormalizedEn.TryGetValue(NormalizePunctuation(core), out var normalizedEn))
                translated = normalizedEn;
            else if (lang == "zh-Hant")
                return ToTraditional(text);
            else
                return lang == "en" ? TranslateByPhrases(text) : text;
        }
        // A zh-Hant table hit is still passed through ToTraditional, so table values written in
        // Simplified characters also come out as Traditional.
        if (lang == "zh-Hant") translated = ToTraditional(translated);
        return prefix + translated + suffix;
    }

    /// <summary>
    /// The format string itself is the lookup key, so placeholders such as {0} must appear in the
    /// table key. If formatting throws, the translated format is returned unfilled.
    /// </summary>
    public static string T(string format, params object[] args)
    {
        var translated = T(format);
        try { return string.Format(System.Globalization.CultureInfo.CurrentCulture, translated, args); }
        catch { return translated; }
    }

    /// <summary>
    /// Translates through T first. For English only, it then replaces the GameBrands names that T
    /// left in place. Blank titles are returned as given, and null becomes an empty string.
    /// </summary>
    public static string GameTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return title ?? "";
        var translated = T(title);
        if (!string.Equals(CurrentCode, "en", StringComparison.OrdinalIgnoreCase)) return translated;
        title = translated;
        foreach (var brand in GameBrands)
            if (title.Contains(brand.Source, StringComparison.Ordinal))
                title = title.Replace(brand.Source, brand.Target, StringComparison.Ordinal);
        return title;
    }

    /// <summary>
    /// Entries are applied in array order, each one to the result of the previous ones. Once an
    /// entry has matched, a later entry whose source contains that text can no longer match.
    /// </summary>
    private static readonly (string Source, string Target)[] GameBrands =
    {
        ("三角幀不掉洲（Delta NFD）", "Delta Force NFD (Delta NFD)"), ("三角幀不掉洲", "Delta Force NFD"), ("不掉洲", "NFD"), ("三角幀", "Delta Force"),
        ("三角州不删档", "Delta Force NFD"), ("三角洲不删档", "Delta Force NFD"), ("三角洲行動", "Delta Force"),
        ("（含经典模式）", " (Classic)"), ("(含经典模式)", " (Classic)"), ("（含經典模式）", " (Classic)"), ("(含經典模式)", " (Classic)"), ("含经典模式", "Classic"), ("含經典模式", "Classic"),
        ("三角州", "Delta Force"), ("三角洲", "Delta Force"), ("云听", "YunTing"), ("云析", "YunXi"), ("直播伴侣", "Live Companion"),
        ("直播伴侶", "Live Companion"), ("COCO语音", "COCO Voice"), ("COCO語音", "COCO Voice"), ("哔哩哔哩", "Bilibili"), ("嗶哩嗶哩", "Bilibili"),
        ("東東電競", "Dongdong Esports"), ("电音助手Lite", "DianYin Assistant Lite"), ("電音助手Lite", "DianYin Assistant Lite"), ("电音助手", "DianYin Assistant"), ("電音助手", "DianYin Assistant"),
        ("网易云音乐", "NetEase Cloud Music"), ("網易雲音樂", "NetEase Cloud Music"), ("網易云音樂", "NetEase Cloud Music"), ("腾讯视频", "Tencent Video"), ("騰訊影片", "Tencent Video"),
        ("腾讯影片", "Tencent Video"), ("爱思助手", "i4Tools"), ("愛思助手", "i4Tools"), ("酷狗音乐", "Kugou Music"), ("酷狗音樂", "Kugou Music"),
        ("全民K歌", "WeSing"), ("微信", "WeChat"), ("TT語音娛樂版", "TT Voice Entertainment"), ("TT語音娱乐版", "TT Voice Entertainment"), ("TT語音", "TT Voice"),
        ("TT语音", "TT Voice"), ("UU加速器", "UU Accelerator"), ("Wallpaper Engine：壁紙引擎", "Wallpaper Engine"), ("Windows 11 安裝助手", "Windows 11 Installation Assistant"),
        ("Windows 11 安装助手", "Windows 11 Installation Assistant"), ("英雄联盟（含经典模式）", "League of Legends (Classic)"), ("英雄联盟 (含经典模式)", "League of Legends (Classic)"),
        ("英雄聯盟（含經典模式）", "League of Legends (Classic)"), ("英雄聯盟 (含經典模式)", "League of Legends (Classic)"), ("英雄联盟", "League of Legends"), ("英雄聯盟", "League of Legends"),
        ("三角", "Delta Force"), ("幀", " "), ("帧", " "), ("版本", "Version"), ("64-位", "64-bit"), ("32-位", "32-bit"), ("娛樂版", "Entertainment")
    };

    /// <summary>
    /// Term substitutions applied after character conversion, in array order. Longer terms such as
    /// 文件夾 and 配置檔 come before their prefixes 文件 and 配置, so they are replaced whole.
    /// </summary>
    private static readonly (string Source, string Target)[] HantTerms =
    {
        ("文件夾", "資料夾"), ("文件", "檔案"), ("軟件", "軟體"), ("網絡", "網路"), ("設置", "設定"), ("默認", "預設"), ("內存", "記憶體"), ("顯存", "顯示記憶體"),
        ("顯卡", "顯示卡"), ("鼠標", "滑鼠"), ("硬盤", "硬碟"), ("磁盤", "磁碟"), ("程序", "程式"), ("進程", "處理程序"), ("信息", "資訊"), ("數據", "資料"),
        ("質量", "品質"), ("視頻", "影片"), ("音頻", "音訊"), ("在線", "線上"), ("用戶", "使用者"), ("加載", "載入"), ("保存", "儲存"), ("創建", "建立"),
        ("支持", "支援"), ("優化", "最佳化"), ("性能", "效能"), ("界面", "介面"), ("屏幕", "螢幕"), ("主屏", "主螢幕"), ("分辨率", "解析度"),
        ("幀率", "影格率"), ("帶寬", "頻寬"), ("檢測", "偵測"), ("連接", "連線"), ("主板", "主機板"), ("游戲", "遊戲"), ("當前", "目前"), ("打開", "開啟"),
        ("點擊", "點選"), ("運行", "執行"), ("調度", "排程"), ("配置檔", "設定檔"), ("配置", "設定"), ("資源管理器", "檔案總管"), ("線程", "執行緒")
    };

    /// <summary>
    /// English fallback for text missing from the table. Known phrases are replaced where they
    /// stand alone, then numbers followed by a Chinese unit are rewritten, then full-width
    /// punctuation becomes ASCII. Text without Chinese is returned untouched.
    /// </summary>
    private static string TranslateByPhrases(string text)
    {
        if (!HasChinese(text)) return text;
        // Keeps keys of 2 to 24 characters that contain a CJK ideograph, have no format braces and
        // have a non-blank translation. Sorting longest first lets a long phrase be replaced
        // before a shorter phrase inside it could break it up.
        _phrases ??= (Tables.TryGetValue("en", out var table) ? table : new Dictionary<string, string>())
            .Where(kv => kv.Key.Length is >= 2 and <= 24 && kv.Key.Any(c => c is >= '\u4E00' and <= '\u9FFF') && !kv.Key.Contains('{') && !kv.Key.Contains('}') && !string.IsNullOrWhiteSpace(kv.Value))
            .OrderByDescending(kv => kv.Key.Length).ToList();
        var translated = text;
        foreach (var phrase in _phrases) translated = ReplaceBounded(translated, phrase.Key, phrase.Value);
        // Each rule rewrites a number followed by a unit, dropping any whitespace between them and
        // inserting one space. For example, "8线程" becomes "8 threads" and "1.5 秒" becomes "1.5 s".
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*线程", "$1 threads");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+(?:\.\d+)?)\s*秒", "$1 s");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*分钟", "$1 min");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*个适配器", "$1 adapters");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*个游戏", "$1 games");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*个可选", "$1 available");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*个位置", "$1 locations");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*个文件", "$1 files");
        // Runs after the specific 个 rules above, so it only strips a counter those rules did not
        // consume. For example, "3 个文件" has already become "3 files", while a remaining "5个"
        // becomes "5".
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*个", "$1");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*项", "$1 items");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*套", "$1 profiles");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*档", "$1 presets");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*台", "$1 monitors");
        translated = System.Text.RegularExpressions.Regex.Replace(translated, @"(\d+)\s*路", "$1-way");
        // Full-width brackets and separators become ASCII with spacing. For example, "（A）" becomes
        // " (A)" and "：" becomes ": ".
        return translated.Replace("（", " (").Replace("）", ")").Replace("，", ", ").Replace("。", ". ").Replace("、", ", ").Replace("：", ": ");
    }
    /// <summary>
    /// Narrower than HasChinese: only the basic unified ideograph block counts here.
    /// </summary>
    private static bool IsCjk(char c) => c is >= '\u4E00' and <= '\u9FFF';
    /// <summary>
    /// Replaces key only where the match has no CJK ideograph directly before or after it, so a
    /// phrase is not cut out of a longer Chinese word. For example, with key "设置", "设置页" is left
    /// alone while "设置: on" is replaced.
    /// </summary>
    private static string ReplaceBounded(string text, string key, string value)
    {
        int start = 0;
        while (start <= text.Length - key.Length)
        {
            int index = text.IndexOf(key, start, StringComparison.Ordinal);
            if (index < 0) break;
            bool left = index == 0 || !IsCjk(text[index - 1]);
            int end = index + key.Length;
            bool right = end == text.Length || !IsCjk(text[end]);
            if (left && right)
            {
                text = text.Substring(0, index) + value + text.Substring(end);
                // Scanning resumes after the inserted value, so a replacement is never rescanned,
                // even when the value contains its own key.
                start = index + value.Length;
            }
            else start = index + key.Length;
        }
        return text;
    }

    /// <summary>
    /// Maps the full-width enumeration comma, semicolon and colon to the full-width comma. It is
    /// applied both when filling NormalizedEn and when looking a key up in it.
    /// </summary>
    private static string NormalizePunctuation(string text) => text.Replace('、', '，').Replace('；', '，').Replace('：', '，');

    /// <summary>
    /// These are the Win32 LCMAP_TRADITIONAL_CHINESE and LCMAP_SIMPLIFIED_CHINESE flags for
    /// LCMapStringEx.
    /// </summary>
    private const uint LcmapTraditionalChinese = 0x04000000;
    private const uint LcmapSimplifiedChinese = 0x02000000;

    private static string ConvertCharacters(string text)
    {
        // Allows four output characters per input character plus some slack. A return of zero or
        // less means the call failed, and the input comes back unchanged.
        var buffer = new char[text.Length * 4 + 16];
        int written = LCMapStringEx("zh-CN", LcmapTraditionalChinese, text, text.Length, buffer, buffer.Length, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        if (written <= 0) return text;
        return new string(buffer, 0, written);
    }

    /// <summary>
    /// Character conversion followed by the HantTerms substitutions. Any exception returns the
    /// input unchanged.
    /// </summary>
    private static string ToTraditional(string text)
    {
        try
        {
            var converted = ConvertCharacters(text);
            // An existing 處理程序 is parked behind a control character while HantTerms runs, because
            // the 程序 entry would otherwise rewrite part of it. It is restored afterwards.
            converted = converted.Replace("處理程序", "\u0001", StringComparison.Ordinal);
            foreach (var term in HantTerms) converted = converted.Replace(term.Source, term.Target, StringComparison.Ordinal);
            converted = converted.Replace("\u0001", "處理程序", StringComparison.Ordinal);
            // Exact whole-string override, applied after the term list.
            if (converted == "CORE / 核心") converted = "CORE / 核心時脈";
            return converted;
        }
        catch { return text; }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int LCMapStringEx(string locale, uint flags, string source, int sourceLength, [Out] char[] destination, int destinationLength, IntPtr version, IntPtr reserved, IntPtr sortHandle);

    /// <summary>
    /// Reverse conversion that brings captured Traditional text back to a Simplified form that can
    /// match table keys. On failure it returns the input.
    /// </summary>
    private static string ToSimplified(string text)
    {
        try
        {
            var buffer = new char[text.Length * 4 + 16];
            int written = LCMapStringEx("zh-CN", LcmapSimplifiedChinese, text, text.Length, buffer, buffer.Length, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return written > 0 ? new string(buffer, 0, written) : text;
        }
        catch { return text; }
    }

    public static void ApplyToOpenWindows()
    {
        // Does nothing before an Application object exists.
        if (Application.Current == null) return;
        foreach (Window w in Application.Current.Windows)
            Apply(w);
    }

    /// <summary>
    /// Translates every node under root, going depth-first through logical and visual children. An
    /// exception on one node is swallowed, and the walk still continues into that node's children.
    /// </summary>
    public static void Apply(DependencyObject? root)
    {
        if (root is null) return;
        var visited = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!visited.Add(node)) continue;
            if (GetIgnore(node)) continue;
            try { TranslateNode(node); } catch (Exception) { }
            try { foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToList()) stack.Push(child); } catch { }
            if (node is Visual or Visual3D)
            {
                try
                {
                    int n = VisualTreeHelper.GetChildrenCount(node);
                    for (int i = 0; i < n; i++) stack.Push(VisualTreeHelper.GetChild(node, i));
                }
                catch { }
            }
        }
    }


    /// <summary>
    /// Class handler for Loaded on every FrameworkElement. It hooks the element, then translates
    /// the whole subtree of a window or user control, or only the element itself otherwise.
    /// </summary>
    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        Hook(element);
        if (element is Window or UserControl)
        {
            // 窗口/用户控件：整棵子树一并翻译
            Apply(element);
            return;
        }
        TranslateNode(element);
    }

    /// <summary>
    /// Run is a content element, so it gets its own Loaded handler. Other content elements are
    /// ignored.
    /// </summary>
    private static void OnContentLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is Run run)
        {
            HookRun(run);
            TranslateRun(run);
        }
    }

    /// <summary>
    /// Dispatches by type. A Window is also a ContentControl, but the else-if chain sends it only
    /// to title translation.
    /// </summary>
    private static void TranslateNode(DependencyObject node)
    {
        if (node is FrameworkElement fe) Hook(fe);
        if (node is Window window) TranslateWindow(window);
        else if (node is TextBlock textBlock) TranslateTextBlock(textBlock);
        else if (node is TextBox textBox) TranslateTextBox(textBox);
        else if (node is ContentControl contentControl) TranslateContent(contentControl);
        else if (node is Run run) TranslateRun(run);
        // The popup's child is translated now and again each time the popup opens. The Hooked flag
        // ensures the Opened handler is attached only once.
        if (node is Popup popup)
        {
            if (!(bool)popup.GetValue(HookedProperty))
            {
                popup.SetValue(HookedProperty, true);
                popup.Opened += (_, _) => Apply(popup.Child);
            }
            Apply(popup.Child);
        }
        // Only a tooltip set as a plain string is translated here. Tooltips that hold elements are
        // not touched.
        if (node is FrameworkElement element && ToolTipService.GetToolTip(element) is string tip)
        {
            TranslateString(element, OriginalToolTipProperty, tip, value => ToolTipService.SetToolTip(element, value));
        }
    }

    private static void TranslateWindow(Window window)
    {
        if (!string.IsNullOrWhiteSpace(window.Title))
            TranslateString(window, OriginalTitleProperty, window.Title, value => window.Title = value);
    }

    private static void TranslateTextBox(TextBox textBox)
    {
        // Only read-only boxes are translated, and a focused one is skipped, so text the user
        // typed is never overwritten.
        if (GetIgnore(textBox) || textBox.IsKeyboardFocused || !textBox.IsReadOnly) return;
        if (!string.IsNullOrWhiteSpace(textBox.Text))
            TranslateString(textBox, OriginalTextProperty, textBox.Text, value =>
            {
                // When Text is bound, SetCurrentValue changes the displayed value while leaving
                // the binding in place.
                if (BindingOperations.IsDataBound(textBox, TextBox.TextProperty)) textBox.SetCurrentValue(TextBox.TextProperty, value);
                else textBox.Text = value;
            });
    }

    /// <summary>
    /// Only direct Run inlines are checked, so text inside other inline kinds is not counted.
    /// </summary>
    private static bool HasChineseRun(TextBlock textBlock)
        => textBlock.Inlines.OfType<Run>().Any(run => HasChinese(run.Text));

    private static void TranslateTextBlock(TextBlock textBlock)
    {
        if (GetIgnore(textBlock)) return;
        // 先记下 Run 内联，设置 Text 后它们会被替换。
        var runs = textBlock.Inlines.OfType<Run>().ToList();
        // Text is rewritten only when the block has at most one inline and no bound Run. Richer
        // content is handled run by run below, so separately formatted runs keep their formatting.
        if (!string.IsNullOrEmpty(textBlock.Text) && textBlock.Inlines.Count <= 1 && !runs.Any(r => BindingOperations.IsDataBound(r, Run.TextProperty)))
            TranslateString(textBlock, OriginalTextProperty, textBlock.Text, value =>
            {
                if (BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty)) textBlock.SetCurrentValue(TextBlock.TextProperty, value);
                else textBlock.Text = value;
            });
        foreach (var run in runs) TranslateRun(run);
    }

    /// <summary>
    /// Handles a string Content and, for headered controls, a string Header. Content that is not a
    /// string is not translated here.
    /// </summary>
    private static void TranslateContent(ContentControl control)
    {
        if (GetIgnore(control)) return;
        if (control.Content is string content)
            TranslateString(control, OriginalContentProperty, content, value =>
            {
                if (BindingOperations.IsDataBound(control, ContentControl.ContentProperty)) control.SetCurrentValue(ContentControl.ContentProperty, value);
                else control.Content = value;
            });
        if (control is HeaderedContentControl headered && headered.Header is string header)
            TranslateString(headered, OriginalHeaderProperty, header, value =>
            {
                if (BindingOperations.IsDataBound(headered, HeaderedContentControl.HeaderProperty)) headered.SetCurrentValue(HeaderedContentControl.HeaderProperty, value);
                else headered.Header = value;
            });
    }

    private static void TranslateRun(Run run)
    {
        if (GetIgnore(run)) return;
        if (string.IsNullOrEmpty(run.Text)) return;
        TranslateString(run, OriginalRunProperty, run.Text, value =>
        {
            if (BindingOperations.IsDataBound(run, Run.TextProperty)) run.SetCurrentValue(Run.TextProperty, value);
            else run.Text = value;
        });
    }

    /// <summary>
    /// Central step for every translated property. It works out the untranslated source for owner,
    /// stores it in originalProperty, and writes T(source) through setter when that differs from
    /// the current value.
    /// </summary>
    private static void TranslateString(DependencyObject owner, DependencyProperty originalProperty, string current, Action<string> setter)
    {
        // Re-entrancy guard: the setter below fires this owner's value-changed handler, which
        // arrives here while the flag is set.
        if ((bool)owner.GetValue(TranslatingProperty)) return;
        // 记录的原文可能已是译文或繁体；先归一化回简体原文（含一次繁简转换），让表能命中。
        var original = owner.GetValue(originalProperty) as string;
        // A stored source may be a translation or Traditional text captured earlier. It is mapped
        // back through Reverse, either directly or after Simplified conversion. Otherwise the
        // Simplified form is kept when it is an English table key.
        if (!string.IsNullOrEmpty(original))
        {
            var stripped = original.Trim();
            if (Reverse.TryGetValue(stripped, out var simplifiedSource))
                original = simplifiedSource;
            else
            {
                var simp = ToSimplified(stripped);
                if (!string.Equals(simp, stripped, StringComparison.Ordinal))
                {
                    if (Reverse.TryGetValue(simp, out simplifiedSource)) original = simplifiedSource;
                    else if (Tables.TryGetValue("en", out var tableEng) && tableEng.ContainsKey(simp)) original = simp;
                }
            }
        }
        // If current is neither the stored source nor a known translation of it, the app has
        // written new text. That text becomes the new source, unless the old source had no Chinese
        // and the new text maps back to a Chinese source. Example, with 保存 mapped to Save: the
        // first pass stores 保存 and shows Save. Later passes see Save as its translation and keep
        // the source. If the app then writes 载入中, that becomes the new source.
        if (string.IsNullOrEmpty(original) || !IsSameOrTranslation(current, original))
        {
            // 当前值来自用户/数据：有可能是其它语言（表内发现）的误捕获，否则视为新的原文样本
            if (!HasChinese(original) && TryFindChineseSource(current, out var source))
                original = source;
            else
                original = current;
            owner.SetValue(originalProperty, original);
        }
        // The stored value is read back here. The normalized form worked out above only steered
        // the comparison and the capture choice.
        original = owner.GetValue(originalProperty) as string;
        if (string.IsNullOrEmpty(original)) return;
        var translated = T(original);
        // An identical write is skipped, so no value-changed event fires for nothing. Under
        // zh-Hans, T returns the source itself, and writing it restores the Chinese text.
        if (string.Equals(translated, current, StringComparison.Ordinal)) return;
        // The flag is reset in finally, so a setter that throws does not leave the owner ignored
        // from then on.
        owner.SetValue(TranslatingProperty, true);
        try { setter(translated); }
        finally { owner.SetValue(TranslatingProperty, false); }
    }

    /// <summary>
    /// True when current equals the source exactly. After trimming, it is also true when Reverse
    /// maps current back to the source, or when any table maps the source to current.
    /// </summary>
    private static bool IsSameOrTranslation(string current, string original)
    {
        if (string.Equals(current, original, StringComparison.Ordinal)) return true;
        var trimmedOriginal = original.Trim();
        if (Reverse.TryGetValue(current.Trim(), out var simplifiedSource) && string.Equals(simplifiedSource.Trim(), trimmedOriginal, StringComparison.Ordinal)) return true;
        foreach (var table in Tables.Values)
            if (table.TryGetValue(trimmedOriginal, out var translated) && string.Equals(translated.Trim(), current.Trim(), StringComparison.Ordinal))
                return true;
        return false;
    }

    /// <summary>
    /// Looks for the Simplified source of text already on screen. It tries Reverse on the trimmed
    /// text, then Reverse or the English keys on its Simplified conversion. A Reverse hit counts
    /// only if that source contains Chinese.
    /// </summary>
    private static bool TryFindChineseSource(string current, out string source)
    {
        source = "";
        var stripped = current.Trim();
        if (Reverse.TryGetValue(stripped, out var simplifiedSource) && HasChinese(simplifiedSource)) { source = simplifiedSource; return true; }
        var simp = ToSimplified(stripped);
        if (!string.Equals(simp, stripped, StringComparison.Ordinal))
        {
            if (Reverse.TryGetValue(simp, out simplifiedSource) && HasChinese(simplifiedSource)) { source = simplifiedSource; return true; }
            if (Tables.TryGetValue("en", out var tableEng) && tableEng.ContainsKey(simp)) { source = simp; return true; }
        }
        return false;
    }

    /// <summary>
    /// Public entry for a TextBlock filled in code. It hooks the block so later Text changes get
    /// translated, and translates it now.
    /// </summary>
    public static void Track(TextBlock textBlock)
    {
        Hook(textBlock);
        TranslateTextBlock(textBlock);
    }

    /// <summary>
    /// Attaches value-changed handlers once per element. A headered control gets handlers for both
    /// Content and Header, each of which reruns TranslateContent. Every element gets a tooltip
    /// handler.
    /// </summary>
    private static void Hook(FrameworkElement element)
    {
        if ((bool)element.GetValue(HookedProperty)) return;
        element.SetValue(HookedProperty, true);
        if (element is TextBlock textBlock)
            AddHandler(TextBlock.TextProperty, typeof(TextBlock), textBlock, () => TranslateTextBlock(textBlock));
        if (element is ContentControl contentControl)
            AddHandler(ContentControl.ContentProperty, typeof(ContentControl), contentControl, () => TranslateContent(contentControl));
        if (element is HeaderedContentControl headered)
            AddHandler(HeaderedContentControl.HeaderProperty, typeof(HeaderedContentControl), headered, () => TranslateContent(headered));
        if (element is Window window)
            AddHandler(Window.TitleProperty, typeof(Window), window, () => TranslateWindow(window));
        AddHandler(ToolTipService.ToolTipProperty, typeof(ToolTipService), element, () =>
        {
            if (ToolTipService.GetToolTip(element) is string tip)
                TranslateString(element, OriginalToolTipProperty, tip, value => ToolTipService.SetToolTip(element, value));
        });
    }

    private static void HookRun(Run run)
    {
        if ((bool)run.GetValue(HookedProperty)) return;
        run.SetValue(HookedProperty, true);
        AddHandler(Run.TextProperty, typeof(Run), run, () => TranslateRun(run));
    }

    /// <summary>
    /// Subscribes action to changes of property on target. Each call also adds its own Unloaded
    /// handler, which unsubscribes, clears Hooked and removes itself, so a later Loaded hooks the
    /// element again. Targets that are neither FrameworkElement nor FrameworkContentElement keep
    /// the subscription. Errors are swallowed.
    /// </summary>
    private static void AddHandler(DependencyProperty property, Type ownerType, DependencyObject target, Action action)
    {
        try
        {
            var descriptor = DependencyPropertyDescriptor.FromProperty(property, ownerType);
            if (descriptor == null) return;
            // The delegate is held in a local so that the same instance can be removed later.
            EventHandler handler = (_, _) => action();
            descriptor.AddValueChanged(target, handler);
            // Removed on Unloaded; Hooked is cleared so the next Loaded hooks the element again.
            RoutedEventHandler? unloaded = null;
            unloaded = (_, _) =>
            {
                descriptor.RemoveValueChanged(target, handler);
                target.SetValue(HookedProperty, false);
                if (target is FrameworkElement unloadedElement) unloadedElement.Unloaded -= unloaded;
                else if (target is FrameworkContentElement unloadedContent) unloadedContent.Unloaded -= unloaded;
            };
            if (target is FrameworkElement element) element.Unloaded += unloaded;
            else if (target is FrameworkContentElement contentElement) contentElement.Unloaded += unloaded;
        }
        catch { }
    }

    // 诊断用：遍历逻辑树与视觉树，列出含简体字的控件文本
    public static List<string> FindSimplified(DependencyObject? root)
    {
        // Each hit is reported as Type|Name|text, or Window|title for a window. A TextBlock's runs
        // are checked only when its Text does not qualify, and a window title only when its
        // content is not a qualifying string.
        var results = new List<string>();
        if (root is null) return results;
        var visited = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!visited.Add(node)) continue;
            if (GetIgnore(node)) continue;
            try
            {
                if (node is TextBlock tb && tb.Text is { Length: > 0 } txt && HasSimplified(txt))
                    results.Add($"TextBlock|{tb.Name}|{txt}");
                else if (node is TextBlock tb2)
                    foreach (var run in tb2.Inlines.OfType<Run>())
                        if (!string.IsNullOrEmpty(run.Text) && HasSimplified(run.Text))
                            results.Add($"Run|{tb2.Name}|{run.Text}");
                if (node is ContentControl cc && cc.Content is string cs && HasSimplified(cs))
                    results.Add($"{cc.GetType().Name}|{cc.Name}|{cs}");
                else if (node is Window win && win.Title is { Length: > 0 } title && HasSimplified(title))
                    results.Add($"Window|{title}");
            }
            catch { }
            try { foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToList()) stack.Push(child); } catch { }
            // 与 Apply() 一致，同时遍历视觉树子节点
            if (node is Visual or Visual3D)
            {
                try
                {
                    int n = VisualTreeHelper.GetChildrenCount(node);
                    for (int i = 0; i < n; i++) stack.Push(VisualTreeHelper.GetChild(node, i));
                }
                catch { }
            }
        }
        return results;
    }

    // 诊断用：遍历逻辑树与视觉树，列出含中文字符的控件文本与提示
    public static List<string> FindChinese(DependencyObject? root)
    {
        // Same walk as FindSimplified, but it matches any Chinese character and also reports
        // string tooltips on any FrameworkElement.
        var results = new List<string>();
        if (root is null) return results;
        var visited = new HashSet<DependencyObject>();
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            if (!visited.Add(node)) continue;
            if (GetIgnore(node)) continue;
            try
            {
                if (node is TextBlock tb && tb.Text is { Length: > 0 } txt && HasChinese(txt))
                    results.Add($"TextBlock|{tb.Name}|{txt}");
                else if (node is TextBlock tb2)
                    foreach (var run in tb2.Inlines.OfType<Run>())
                        if (!string.IsNullOrEmpty(run.Text) && HasChinese(run.Text))
                            results.Add($"Run|{tb2.Name}|{run.Text}");
                if (node is ContentControl cc && cc.Content is string cs && HasChinese(cs))
                    results.Add($"{cc.GetType().Name}|{cc.Name}|{cs}");
                else if (node is Window win && win.Title is { Length: > 0 } title && HasChinese(title))
                    results.Add($"Window|{title}");
                if (node is FrameworkElement fe2 && ToolTipService.GetToolTip(fe2) is string tip && HasChinese(tip))
                    results.Add($"ToolTip|{fe2.Name}|{tip}");
            }
            catch { }
            try { foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>().ToList()) stack.Push(child); } catch { }
            if (node is Visual or Visual3D)
            {
                try
                {
                    int n = VisualTreeHelper.GetChildrenCount(node);
                    for (int i = 0; i < n; i++) stack.Push(VisualTreeHelper.GetChild(node, i));
                }
                catch { }
            }
        }
        return results;
    }

    /// <summary>
    /// Covers a wider range than IsCjk, which TranslateByPhrases and ReplaceBounded use. Null or
    /// empty text gives false.
    /// </summary>
    public static bool HasChinese(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        foreach (char c in text)
        {
            // CJK 统一汉字（含扩展 A）与 CJK 兼容汉字
            if (c >= '\u3400' && c <= '\u9FFF') return true;
            if (c >= '\uF900' && c <= '\uFAFF') return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the first embedded resource whose name ends in Localization.strings.json, shaped as
    /// language code to (Simplified source to translation), then builds NormalizedEn and Reverse.
    /// Any failure is swallowed and leaves the tables as far as they got, and T returns text
    /// unchanged for a language without a table.
    /// </summary>
    private static void LoadTables()
    {
        try
        {
            var assembly = typeof(Localization).Assembly;
            var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("Localization.strings.json", StringComparison.OrdinalIgnoreCase));
            if (name == null) return;
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream == null) return;
            var parsed = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream);
            if (parsed == null) return;
            foreach (var (code, table) in parsed)
                Tables[code] = new Dictionary<string, string>(table, StringComparer.Ordinal);
            if (Tables.TryGetValue("en", out var english))
                foreach (var (key, value) in english)
                    NormalizedEn[NormalizePunctuation(key)] = value;
            // Reverse keeps the first source seen for each key across all tables and ignores later
            // duplicates. Each source also registers its own Traditional form, so Traditional text
            // captured from the screen maps back to it.
            foreach (var table in Tables.Values)
                foreach (var (simplified, translated) in table)
                {
                    var key = translated.Trim();
                    if (key.Length > 0 && !Reverse.ContainsKey(key))
                        Reverse[key] = simplified;
                    // 所有翻译家族（zh-Hant / en）均可能被混匹配捕获，反向表纳入繁体
                    var traditionalKey = ToTraditional(simplified).Trim();
                    if (traditionalKey.Length > 0 && !Reverse.ContainsKey(traditionalKey))
                        Reverse[traditionalKey] = simplified;
                }
        }
        catch { }
    }

    /// <summary>
    /// Attached string property owned by Localization, with a null default, so an element never
    /// captured reads null.
    /// </summary>
    private static DependencyProperty Register(string name) =>
        DependencyProperty.RegisterAttached(name, typeof(string), typeof(Localization), new PropertyMetadata(null));
}
