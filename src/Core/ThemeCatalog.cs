/*
 * Holds a fixed catalog of color themes and looks one up by id. Each theme pairs a dark and a
 * light ThemeSeed of hex color strings with a dark and a light AuroraSpec. Callers get a ThemeSpec
 * through ThemeCatalog.Get, choose the mode by passing a dark flag to Seed or Aurora, and turn the
 * stored hex strings into WPF Color values with ThemeSpec.Parse. Colors stay as strings in the
 * catalog and are converted only when Parse is called. The theme list is built once by a static
 * property initializer and exposed read-only.
 */
using System.Windows.Media;

namespace Obtetec.Core;

/// <summary>
/// Seed palettes.
/// </summary>
public sealed record ThemeSeed(
    string Accent, string Accent2,
    string Surface, string Surface2, string Chrome, string Line,
    string Ink, string Soft, string ButtonInk);

/// <summary>
/// Get matches Id without regard to case and uses IsDefault to choose the fallback entry, so at
/// least one catalog entry must have IsDefault set to true. The display names and Tag are data
/// only; no shown code reads them.
/// </summary>
public sealed record ThemeSpec(
    string Id, string Name, string EnglishName, string Tag, bool IsDefault,
    ThemeSeed Dark, ThemeSeed Light,
    AuroraSpec AuroraDark, AuroraSpec AuroraLight)
{
    /// <summary>
    /// Each mode accessor returns the dark member when dark is true and the light member otherwise,
    /// so a caller switches every theme role with a single flag.
    /// </summary>
    public ThemeSeed Seed(bool dark) => dark ? Dark : Light;
    public AuroraSpec Aurora(bool dark) => dark ? AuroraDark : AuroraLight;

    /// <summary>
    /// Accepts "RRGGBB" or "AARRGGBB", with or without leading '#' characters; TrimStart removes
    /// every leading '#', not only one.
    /// </summary>
    public static Color Parse(string hex)
    {
        var h = hex.TrimStart('#');
        // Six-digit input is made fully opaque: "#2BC7D9" becomes "FF2BC7D9", which gives A=255,
        // R=43, G=199, B=217. A string that is still shorter than eight characters makes the range
        // slices throw. Any characters after the eighth are ignored.
        if (h.Length == 6) h = "FF" + h;
        // The pairs are read in the order alpha, red, green, blue, matching the argument order of
        // FromArgb. A pair that is not valid hexadecimal makes Convert.ToByte throw a
        // FormatException.
        return Color.FromArgb(Convert.ToByte(h[..2], 16), Convert.ToByte(h[2..4], 16),
                              Convert.ToByte(h[4..6], 16), Convert.ToByte(h[6..8], 16));
    }
}

public static class ThemeCatalog
{
    /// <summary>
    /// Names the same entry that carries IsDefault = true, STEEL MONO. Get falls back by that flag,
    /// not by this constant, so changing the default means updating both.
    /// </summary>
    public const string DefaultId = "05";

    /// <summary>
    /// Scans All in order and returns the first entry whose Id equals id under ordinal,
    /// case-insensitive comparison. A null or unknown id does not match anything and falls through
    /// to the IsDefault entry. For example, Get("99") returns the "05" theme. If no entry had
    /// IsDefault set, First would throw InvalidOperationException.
    /// </summary>
    public static ThemeSpec Get(string id)
        => All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
           ?? All.First(t => t.IsDefault);

    /// <summary>
    /// Builds a ThemeSeed from its arguments in their given order. Each two-line Seed call in the
    /// table therefore reads accent, accent2, surface, surface2, chrome, line, then ink, soft,
    /// buttonInk.
    /// </summary>
    private static ThemeSeed Seed(string accent, string accent2,
        string surface, string surface2, string chrome, string line,
        string ink, string soft, string buttonInk)
        => new(accent, accent2, surface, surface2, chrome, line, ink, soft, buttonInk);

    /// <summary>
    /// Forwards the arguments in order to the AuroraSpec constructor. When the last argument is
    /// omitted, contrast defaults to 1.0. The same fixed number 31249 is appended for every theme,
    /// so all auroras share that final value.
    /// </summary>
    private static AuroraSpec Aurora(string shape, string[] colors,
        double proportion, double softness, double distortion, double swirl,
        int iterations, double shapeScale, double detail, string baseColor,
        double opacity, double vignette, double contrast = 1.0)
        => new(shape, colors, proportion, softness, distortion, swirl,
               iterations, shapeScale, detail, baseColor, opacity, vignette, contrast, 31249);

    /// <summary>
    /// Lists nine themes. Each entry gives its seeds in the order dark then light, followed by its
    /// aurora specs in the order dark then light. Every aurora color array holds seven hex strings.
    /// Every light seed uses "#FFFFFF" for both surface and buttonInk. Because Get returns the
    /// first match, a duplicated Id would always resolve to the earlier entry.
    /// </summary>
    public static IReadOnlyList<ThemeSpec> All { get; } = new[]
    {
        new ThemeSpec("02", "深海", "ABYSS", "深色 / 大涡 / 低纹理", false,
            Seed("#2BC7D9", "#6E8CFF", "#050D12", "#08161E", "#02070A", "#12313D",
                 "#EFF8FA", "#96AEBA", "#031114"),
            Seed("#0B6E8C", "#5A66C8", "#FFFFFF", "#EEF6FA", "#F7FBFD", "#D2E3EB",
                 "#081217", "#49606C", "#FFFFFF"),
            Aurora("abyss",
                new[] { "#010307", "#04161F", "#082D39", "#0B4C5B", "#177E8E", "#32C4D2", "#9DEBF2" },
                0.34, 0.38, 0.18, 0.55, 10, 0.20, 1.0, "#010307", 0.90, 0.20, 0.95),
            Aurora("abyss",
                new[] { "#E3F0F4", "#C7E1EB", "#9BC5D5", "#639CB2", "#337A93", "#1A5E76", "#2BC7D9" },
                0.54, 0.40, 0.14, 0.42, 8, 0.18, 0.96, "#DFF0F4", 0.84, 0.08, 1.08)),
        new ThemeSpec("05", "钢青", "STEEL MONO", "单色 / 工业 / 克制", true,
            Seed("#B9D4DD", "#6D8E9A", "#080D10", "#0D151A", "#04080A", "#1F3038",
                 "#F2F6F7", "#9DAEB5", "#071013"),
            Seed("#36525E", "#6F8791", "#FFFFFF", "#F0F4F6", "#FAFCFD", "#D9E2E6",
                 "#0B1114", "#4F6068", "#FFFFFF"),
            Aurora("steel",
                new[] { "#010405", "#061015", "#0A1A20", "#152C35", "#2D4C59", "#7E9FA9", "#DCEBEF" },
                0.30, 0.20, 0.10, 0.35, 6, 0.24, 1.0, "#010405", 0.88, 0.34, 0.98),
            Aurora("steel",
                new[] { "#F2F8FA", "#E1EDF1", "#C9DCE3", "#A8C2CC", "#7F9EA9", "#4C6874", "#8FB2BD" },
                0.55, 0.24, 0.08, 0.30, 5, 0.22, 0.98, "#F2F8FA", 0.52, 0.06, 0.92)),
        new ThemeSpec("06", "琥珀", "EMBER", "暖色 / 低饱和 / 电影感", false,
            Seed("#FFB067", "#D97A4A", "#110A07", "#1A0F0A", "#070403", "#3A2116",
                 "#FBF2EA", "#C0A595", "#180A04"),
            Seed("#A34A28", "#B23F55", "#FFFFFF", "#FAF0E5", "#FDF8F2", "#E6D2BE",
                 "#1A0E09", "#634B3E", "#FFFFFF"),
            Aurora("ember",
                new[] { "#050202", "#120906", "#2A1209", "#4A1F0E", "#8A3F1E", "#D08048", "#FFC57C" },
                0.34, 0.34, 0.14, 0.45, 7, 0.28, 1.0, "#050202", 0.90, 0.20, 0.92),
            Aurora("ember",
                new[] { "#FBF2E6", "#F4E2CE", "#E8CDB0", "#D3A983", "#AC774F", "#74452B", "#D79A63" },
                0.56, 0.32, 0.10, 0.38, 6, 0.26, 0.98, "#FBF2E6", 0.58, 0.06, 0.92)),
        new ThemeSpec("09", "红移", "REDSHIFT", "攻击性 / 红黑 / 高对比", false,
            Seed("#E5484D", "#FF9A6B", "#120506", "#1B090A", "#080203", "#3A1618",
                 "#FFF2F0", "#C3A09C", "#1A0405"),
            Seed("#B02A30", "#C25A46", "#FFFFFF", "#FBEEE9", "#FFF9F6", "#EAD2C9",
                 "#180B09", "#6E544D", "#FFFFFF"),
            Aurora("redshift",
                new[] { "#050101", "#0D0304", "#1A0608", "#3A0B10", "#7A1420", "#D93A42", "#FF9A7A" },
                0.28, 0.16, 0.16, 0.40, 7, 0.26, 1.0, "#050101", 0.92, 0.32, 0.96),
            Aurora("redshift",
                new[] { "#FFF9F6", "#FBE9E2", "#F3D0C8", "#E0A79F", "#C45B58", "#8E2E34", "#F08A6E" },
                0.54, 0.20, 0.12, 0.32, 6, 0.24, 0.98, "#FFF9F6", 0.56, 0.06, 0.90)),
        new ThemeSpec("11", "紫曜", "ULTRAVIOLET", "紫罗兰 / 深色 / 高戏剧性", false,
            Seed("#B98CFF", "#FF8AD8", "#120A1E", "#1A1028", "#05030A", "#3A2A55",
                 "#F6F1FF", "#B6A6C9", "#0A0412"),
            Seed("#5B2BB5", "#B02A7A", "#FFFFFF", "#F7F0FF", "#FCF9FF", "#E4D6F2",
                 "#120A1A", "#5E4E70", "#FFFFFF"),
            Aurora("ribbon",
                new[] { "#030208", "#0A0618", "#170B30", "#2E1156", "#5B2BB5", "#A64BE8", "#FF9FE8" },
                0.38, 0.30, 0.22, 0.78, 12, 0.28, 1.05, "#020106", 0.92, 0.28, 0.92),
            Aurora("ribbon",
                new[] { "#F7EFFF", "#E4D2F8", "#C9A9EC", "#A876D8", "#7A45C9", "#A24BC0", "#FF8AD8" },
                0.50, 0.40, 0.18, 0.60, 10, 0.24, 0.95, "#F7EFFF", 0.62, 0.08, 0.88)),
        new ThemeSpec("12", "翡翠", "JADE", "翡翠 / 深绿 / 高级感", false,
            Seed("#63D6A0", "#D8C27A", "#0B1812", "#102219", "#030705", "#234A36",
                 "#F0FAF4", "#A0BBAE", "#041009"),
            Seed("#1F6B4A", "#8A6A2F", "#FFFFFF", "#EEF7F1", "#F9FDFA", "#D3E8DA",
                 "#07130D", "#4E6658", "#FFFFFF"),
            Aurora("jadevein",
                new[] { "#010403", "#04120C", "#0A2A1C", "#15563A", "#2FA36F", "#9FE7BC", "#D8C27A" },
                0.38, 0.42, 0.20, 0.68, 11, 0.22, 1.0, "#010403", 0.91, 0.28, 0.88),
            Aurora("jadevein",
                new[] { "#F3FAF5", "#D8EDE0", "#AED6BE", "#6FAE8A", "#2F7A56", "#8A6A2F", "#D8C27A" },
                0.55, 0.46, 0.14, 0.52, 9, 0.18, 0.95, "#F3FAF5", 0.60, 0.08, 0.88)),
        new ThemeSpec("13", "香槟", "CHAMPAGNE", "香槟金 / 金箔 / 高质感", false,
            Seed("#E8CF9A", "#B08A55", "#17140D", "#201B12", "#080604", "#4A3D2A",
                 "#FBF6EC", "#C2B49C", "#161007"),
            Seed("#8A6428", "#A67C3F", "#FFFFFF", "#FAF4E9", "#FDFBF7", "#E8DCC8",
                 "#17110A", "#6B5C48", "#FFFFFF"),
            Aurora("goldcurtain",
                new[] { "#050403", "#0B0A07", "#1A1710", "#3A2F1D", "#8A6F3E", "#D8B96E", "#FFE7A8" },
                0.46, 0.32, 0.20, 0.48, 8, 0.34, 1.1, "#030303", 0.95, 0.24, 1.02),
            Aurora("goldcurtain",
                new[] { "#FBF4E6", "#F2E2C8", "#E0C8A2", "#C39C6C", "#8E6A3F", "#5E472A", "#C9A45C" },
                0.55, 0.34, 0.16, 0.42, 7, 0.30, 1.0, "#FBF4E6", 0.58, 0.08, 0.86)),
        new ThemeSpec("14", "蔷薇", "ROSE QUARTZ", "灰玫瑰 / 柔光 / 低攻击性", false,
            Seed("#F2AFC6", "#C77E9C", "#1C1017", "#261520", "#0A0508", "#553145",
                 "#FFF5F8", "#D1B4C0", "#1A0810"),
            Seed("#A64E6E", "#7A4A8A", "#FFFFFF", "#FCEFF4", "#FFF9FB", "#F0D8E1",
                 "#1A0D12", "#6E5660", "#FFFFFF"),
            Aurora("roselattice",
                new[] { "#0A0508", "#170C12", "#2A1620", "#4A2838", "#8A5570", "#D49AB4", "#F7D9E6" },
                0.32, 0.34, 0.12, 0.38, 7, 0.24, 1.0, "#0A0508", 0.90, 0.18, 0.94),
            Aurora("roselattice",
                new[] { "#FBF0F5", "#F5DDE8", "#EBC7D9", "#D9A7BF", "#B97D98", "#8E5B72", "#D99AB2" },
                0.56, 0.36, 0.10, 0.32, 6, 0.22, 0.98, "#FBF0F5", 0.66, 0.03, 0.96)),
        new ThemeSpec("16", "青柠", "LIME", "青柠 / 黄绿 / 高能", false,
            Seed("#C9DF6A", "#94B84A", "#12160B", "#1A2110", "#070903", "#33421E",
                 "#F7FCEB", "#B7C49E", "#111504"),
            Seed("#566E1C", "#7E8E38", "#FFFFFF", "#F6FAE6", "#FDFFF6", "#D6E2BC",
                 "#101505", "#5E6B4A", "#FFFFFF"),
            Aurora("monolith",
                new[] { "#030602", "#071006", "#12230B", "#27450F", "#5C8A1C", "#B6D94C", "#E9F59E" },
                0.36, 0.40, 0.26, 0.62, 11, 0.24, 1.08, "#020401", 0.91, 0.30, 0.88),
            Aurora("monolith",
                new[] { "#F8FCE8", "#E4F0C4", "#C6DC92", "#9ABD5C", "#6A8C30", "#456018", "#7FAE2E" },
                0.54, 0.44, 0.18, 0.45, 9, 0.20, 0.95, "#F8FCE8", 0.60, 0.10, 0.82)),
    };
}
