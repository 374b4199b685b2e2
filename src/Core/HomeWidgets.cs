/*
 * Holds the fixed catalog of home-page cards and presets, and reads and writes the user's card
 * layout as JSON. Reading goes LoadLayouts → ParseLayouts → NormalizeLayouts, and a missing,
 * unreadable or legacy file falls back to DefaultLayouts. Writing goes SaveLayouts →
 * NormalizeLayouts, then a temp file is moved over the real one. Every list passes through
 * NormalizeLayouts, which matches ids against All, drops unknown and duplicate cards, repairs
 * undefined sizes and clamps custom dimensions. Load, Save and Normalize are id-only wrappers over
 * the layout methods that use each definition's default size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// Values start at 1, so a zero or cast value outside the set is not defined, and NormalizeLayouts
/// replaces it with the card's default. The lowercased names written on save are all accepted by
/// ParseSize.
/// </summary>
public enum HomeWidgetSize
{
    Small = 1,
    Medium = 2,
    Large = 3,
    Wide = 4
}

/// <summary>
/// Numbered from 1 like HomeWidgetSize. The lowercased names written on save (compact, regular,
/// tall, extratall) are all accepted by ParseHeight.
/// </summary>
public enum HomeWidgetHeight
{
    Compact = 1,
    Regular = 2,
    Tall = 3,
    ExtraTall = 4
}

public static class HomeWidgets
{
    /// <summary>
    /// NormalizeLayouts applies this cap. All has exactly 34 entries and duplicates are dropped, so
    /// the cap is reached only when every card is on the page.
    /// </summary>
    public const int MaxWidgets = 34;

    /// <summary>
    /// Evaluated on each access. SaveLayouts creates the Obtetec folder under the roaming
    /// application-data directory if it is missing.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Obtetec",
        "home-widgets.json");

    /// <summary>
    /// The catalog that every layout id is checked against. Positional arguments are Id, Title,
    /// Subtitle, IconData (vector path commands), PageIndex, Code, DefaultOn, DefaultSize,
    /// Featured, DefaultHeight, Category and, optionally, Hint. Several cards share a PageIndex,
    /// and two cards share one icon path.
    /// </summary>
    public static readonly IReadOnlyList<HomeWidgetDefinition> All = new[]
    {
        new HomeWidgetDefinition("fps-live", "实时帧率",
            "PresentMon 只读采样，当前帧率、1% Low 与游戏进程一屏可见。",
            "M1.5,8 H4 L5.6,3.4 L7.8,12.6 L9.6,6.1 L11.2,8 H14.5",
            22, "W01", true, HomeWidgetSize.Large, true, HomeWidgetHeight.Tall,
            "状态"),
        new HomeWidgetDefinition("live-guard", "直播守护",
            "只读检测 OBS、抖音、虎牙、斗鱼与 B 站直播姬。",
            "M2.3,5.2 H9.8 V10.8 H2.3 Z M9.8,7 L14,5.2 V10.8 L9.8,9 M4.6,8 A1.2,1.2 0 1 1 4.59,8",
            22, "W02", true, HomeWidgetSize.Medium, false, HomeWidgetHeight.Regular,
            "状态"),
        new HomeWidgetDefinition("perf-snapshot", "性能快照",
            "最近一次采样的 1% Low、平均帧与 P99 帧时间。",
            "M2,13.5 H14 M4.2,13.5 V9.5 M8,13.5 V6 M11.8,13.5 V3.5",
            22, "W03", true, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "状态"),
        new HomeWidgetDefinition("frame-ecg", "帧时间心电图",
            "最近一次采样的帧时间曲线，卡顿一眼可见。",
            "M1.5,8 H4 L5.5,3.8 L7.5,12.2 L9.4,6.2 L10.8,9 H14.5",
            22, "W04", true, HomeWidgetSize.Medium, false, HomeWidgetHeight.Regular,
            "状态"),
        new HomeWidgetDefinition("optimize", "优化方案",
            "竞技、直播、离电三套方案，共用一次预检与统一撤销。",
            "M8.2,1.5 L3.5,8.7 H6.8 L6.2,14.5 L12.5,6.9 H9.2 Z M2.0,2.3 L3.1,3.4 M14.0,2.3 L12.9,3.4",
            14, "W06", true, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优"),
        new HomeWidgetDefinition("game-library", "游戏档案",
            "按游戏归档的采样数量与最近一次记录。",
            "M3.2,5.4 H12.8 C13.8,5.4 14.4,6.2 14.2,7.2 L13.6,11.2 C13.4,12.2 12.4,12.7 11.5,12.1 L9.9,11 H6.1 L4.5,12.1 C3.6,12.7 2.6,12.2 2.4,11.2 L1.8,7.2 C1.6,6.2 2.2,5.4 3.2,5.4 Z M4.3,7.4 V9.6 M3.2,8.5 H5.4 M10.6,7.8 H10.7 M12,8.8 H12.1",
            22, "W07", true, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "状态"),
        new HomeWidgetDefinition("stutter-box", "卡顿黑匣子",
            "把最近一次采样里的卡顿事件、严重级别与评分拆开看。",
            "M2,3.2 H14 M2,8 H9.5 M2,12.8 H11.5 M11.2,6.2 L13.4,8 L11.2,9.8",
            22, "W08", true, HomeWidgetSize.Small, false, HomeWidgetHeight.Regular,
            "状态"),
        new HomeWidgetDefinition("gpu-tune", "显卡调校",
            "核心频率、显存偏移与风扇曲线；默认只读，确认后应用。",
            "M2.2,12.2 C3.4,7.7 7.2,4.5 12.2,4.5 C14.2,6.9 15.2,9.2 15.2,12.2 M8.2,12.2 L10.8,7.8 M2.2,12.2 H15.2",
            15, "W09",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "GPU / 频率 · 风扇"),
        new HomeWidgetDefinition("power-plan", "电源计划",
            "平衡、高性能与离电策略，一键切换。",
            "M8,2.2 V8.2 M4.6,4.1 A5,5 0 1 0 11.4,4.1",
            5, "W10",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "SYSTEM / 平衡 · 离电"),
        new HomeWidgetDefinition("network-repair", "网络修复",
            "DNS、代理与 Winsock 修复，先检测再执行。",
            "M8,2.2 A5.8,5.8 0 1 0 8,13.8 A5.8,5.8 0 1 0 8,2.2 M2.2,8 H13.8 M8,2.2 C5.8,4.4 5.8,11.6 8,13.8 M8,2.2 C10.2,4.4 10.2,11.6 8,13.8",
            8, "W11",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "修复", "REPAIR / DNS · 代理"),
        new HomeWidgetDefinition("backup-restore", "备份还原",
            "系统还原点、注册表与配置快照。",
            "M2.5,3.5 C2.5,2.5 5,2 8,2 C11,2 13.5,2.5 13.5,3.5 V12.5 C13.5,13.5 11,14 8,14 C5,14 2.5,13.5 2.5,12.5 Z M2.5,3.5 C2.5,4.5 5,5 8,5 C11,5 13.5,4.5 13.5,3.5 M2.5,8 C2.5,9 5,9.5 8,9.5 C11,9.5 13.5,9 13.5,8",
            18, "W12",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "修复", "SNAPSHOT / 还原点 · 配置"),
        new HomeWidgetDefinition("icc-color", "ICC 色彩",
            "加载或回退显示器色彩配置。",
            "M8,2.4 C6,5.2 4.2,7.5 4.2,9.7 A3.8,3.8 0 1 0 11.8,9.7 C11.8,7.5 10,5.2 8,2.4 Z M6.4,9.4 A2,2 0 0 0 8.2,11.4",
            10, "W13",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "显示", "DISPLAY / 加载 · 回退"),
        new HomeWidgetDefinition("dlss-model", "DLSS 模型",
            "检查游戏 DLSS 预设与模型版本。",
            "M8,2 L9.7,6.3 L14,8 L9.7,9.7 L8,14 L6.3,9.7 L2,8 L6.3,6.3 Z M11.5,2.2 L12,3.4 L13.2,4 L12,4.6 L11.5,5.8 L11,4.6 L9.8,4 L11,3.4 Z",
            4, "W14",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "显示", "GRAPHICS / 预设 · 模型"),
        new HomeWidgetDefinition("nvidia-settings", "NVIDIA 设置",
            "驱动级低延迟、垂直同步与电源模式。",
            "M2.2,5 H13.8 V11.2 H2.2 Z M5.5,8.1 A2.5,2.5 0 1 1 10.5,8.1 A2.5,2.5 0 1 1 5.5,8.1 M4,2 V5 M8,2 V5 M12,2 V5 M4,11.2 V14 M8,11.2 V14 M12,11.2 V14",
            3, "W15",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "显示", "NVIDIA / 低延迟 · 同步"),
        new HomeWidgetDefinition("system-tune", "系统调优",
            "启动项、服务与基础策略；逐项确认，可撤销。",
            "M2,4 H14 M2,8 H14 M2,12 H14 M5,2 V6 M10,6 V10 M6,10 V14",
            1, "W16",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "SYSTEM / 启动 · 服务"),
        new HomeWidgetDefinition("startup-manager", "启动项",
            "开机自启、延迟启动与登录项，先预览再停用。",
            "M2,3.5 H14 M2,8 H9 M2,12.5 H12 M10.5,7 L13,8.5 L10.5,10",
            1, "W17",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "SYSTEM / 自启 · 延迟"),
        new HomeWidgetDefinition("priority-scheduler", "进程调度",
            "把游戏进程放到更靠前的调度位置。",
            "M3,3 H6.5 V13 H3 Z M8,3 H12.8 V8.5 H8 Z M8,10 H12.8 V13 H8 Z",
            6, "W18",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "RUNTIME / 优先级 · 核心"),
        new HomeWidgetDefinition("runtime-env", "运行环境",
            "VC++、DirectX 与常见运行库缺口检查。",
            "M8,2 L14,5.2 V10.8 L8,14 L2,10.8 V5.2 Z M2,5.2 L8,8.4 L14,5.2 M8,8.4 V14",
            7, "W19",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "RUNTIME / 运行库 · 组件"),
        new HomeWidgetDefinition("virt-repair", "虚拟化修复",
            "Hyper-V、WSL 与内核隔离冲突排查。",
            "M8,2 L14,5 L8,8 L2,5 Z M2,8 L8,11 L14,8 M2,11 L8,14 L14,11",
            9, "W20",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "修复", "REPAIR / Hyper-V · WSL"),
        new HomeWidgetDefinition("crash-report", "崩溃归因",
            "把事件日志、转储与最近变更放在一起看。",
            "M8,2 L14,13 H2 Z M8,6 V9 M8,11 V11.1",
            20, "W21",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "实验室", "LAB / 事件 · 转储"),
        new HomeWidgetDefinition("companion", "副屏小组件",
            "手机副屏、桌面悬浮窗与实时读数。",
            "M5,2 H11 V14 H5 Z M7,12 H9",
            21, "W22",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "实验室", "LAB / 手机 · 桌面"),
        new HomeWidgetDefinition("performance-profile", "性能档案",
            "每款游戏的基线、历史与差异对比。",
            "M2,13 H14 M4,13 V9 M8,13 V6 M12,13 V3",
            22, "W23",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "工具", "PROFILE / 基线 · 历史"),
        new HomeWidgetDefinition("deep-boost", "深度加速",
            "电源、调度与后台负载的联合加速。",
            "M8.5,2 L3.5,8.8 H7 L6.3,14 L12.8,6.8 H9.3 Z",
            24, "W24",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "BOOST / 电源 · 调度"),
        new HomeWidgetDefinition("appearance", "外观主题",
            "九套主题、强调色与明暗切换。",
            "M8,3 A5,5 0 1 0 8,13 A5,5 0 1 0 8,3 M8,1 V2 M8,14 V15 M1,8 H2 M14,8 H15 M3,3 L4,4 M12,12 L13,13 M13,3 L12,4 M4,12 L3,13",
            19, "W25",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "工具", "APPEARANCE / 九套主题"),
        new HomeWidgetDefinition("app-settings", "应用设置",
            "启动、通知、更新与本地数据管理。",
            "M8,2.5 L9.4,3.4 L11,3 L11.8,4.6 L13.4,5.2 L13.1,6.8 L14,8 L13.1,9.2 L13.4,10.8 L11.8,11.4 L11,13 L9.4,12.6 L8,13.5 L6.6,12.6 L5,13 L4.2,11.4 L2.6,10.8 L2.9,9.2 L2,8 L2.9,6.8 L2.6,5.2 L4.2,4.6 L5,3 L6.6,3.4 Z M8,6 A2,2 0 1 0 8,10 A2,2 0 1 0 8,6",
            12, "W26",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "工具", "APP / 启动 · 通知"),
        new HomeWidgetDefinition("quick-optimize", "一键优化",
            "三套方案共用预检、执行与撤销。",
            "M8,2 C10.5,4.5 11.5,7.5 10,11 L8,9.2 L6,11 C4.5,7.5 5.5,4.5 8,2 Z M8,6 V6.1 M2,12 L4,10 M14,12 L12,10",
            14, "W27",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "QUICK / 三套方案"),
        new HomeWidgetDefinition("toolbox", "工具台",
            "帧率、延迟、基准与显示链路工具。",
            "M2.5,11.5 A3,3 0 0 1 6.7,8.3 L11.2,3.8 A2.2,2.2 0 0 1 14.2,6.8 L9.7,11.3 A3,3 0 0 1 6.5,13.5 L4.5,13.5 Z M9.8,5.2 L11.8,7.2",
            17, "W28",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "工具", "TOOLS / 基准 · 监测"),
        new HomeWidgetDefinition("aurkyn", "AURKYN",
            "BRIRILIA 引擎与实验模块入口。",
            "M8,2 L13.5,8 L8,14 L2.5,8 Z M2.5,8 H13.5 M8,2 L5.5,8 L8,14 M8,2 L10.5,8 L8,14",
            13, "W29",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "工具", "BRIRILIA / 引擎"),
        new HomeWidgetDefinition("backup-point", "系统还原点",
            "创建、查看与回滚系统快照。",
            "M2.5,3.5 C2.5,2.5 5,2 8,2 C11,2 13.5,2.5 13.5,3.5 V12.5 C13.5,13.5 11,14 8,14 C5,14 2.5,13.5 2.5,12.5 Z M2.5,3.5 C2.5,4.5 5,5 8,5 C11,5 13.5,4.5 13.5,3.5 M2.5,8 C2.5,9 5,9.5 8,9.5 C11,9.5 13.5,9 13.5,8",
            18, "W30",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "修复", "SNAPSHOT / 创建 · 回滚"),
        new HomeWidgetDefinition("fan-curve", "风扇曲线",
            "查看与调整显卡风扇转速曲线。",
            "M8,8 C5.5,6.5 4,4.8 4.6,3.4 C5.3,2 7,2.3 7.3,4.2 L8,8 M8,8 C10,10 10.3,12 9,13 C7.7,14 6.2,12.8 7.2,11.2 L8,8 M8,8 C10.8,7.3 12.8,6.1 13.4,7.4 C14,8.8 12.2,9.8 10.4,9.5 L8,8 M8,8 C6.1,9.1 4.4,9.1 4.3,7.7 C4.2,6.3 5.9,5.8 7.2,6.9 Z",
            15, "W31",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "调优", "GPU / 转速 · 曲线"),
        new HomeWidgetDefinition("driver-status", "驱动状态",
            "NVIDIA 驱动版本、延迟与当前模式。",
            "M4,2 V5 M8,2 V5 M12,2 V5 M4,11 V14 M8,11 V14 M12,11 V14 M2,4 H14 V12 H2 Z M5.5,8 A2.5,2.5 0 1 1 10.5,8 A2.5,2.5 0 1 1 5.5,8",
            3, "W32",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "显示", "NVIDIA / 版本 · 延迟"),
        new HomeWidgetDefinition("benchmark", "基准测试",
            "跑一次基线，和上一版直接对比。",
            "M2,13 H14 M3,13 V7 M7,13 V4 M11,13 V9 M13,13 V6",
            17, "W33",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "工具", "TOOLS / 基线 · 对比"),
        new HomeWidgetDefinition("monitor-health", "显示链路体检",
            "刷新率、线材、HDR 与输出格式检查。",
            "M2,3 H14 V11 H2 Z M6,11 V14 M10,11 V14 M4,13 H12",
            17, "W34",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "显示", "DISPLAY / 刷新 · HDR"),
        new HomeWidgetDefinition("latency-check", "延迟检测",
            "输入延迟、渲染队列与系统计时器。",
            "M2,8 H5 L6.5,4.5 L8.5,11.5 L10,7 L11,8 H14",
            7, "W35",
            false, HomeWidgetSize.Small, false, HomeWidgetHeight.Compact,
            "工具", "RUNTIME / 输入 · 队列")
    };

    /// <summary>
    /// Named starting layouts, looked up by FindPreset. The focus preset reads DefaultLayouts, a
    /// property that builds a fresh array, so it does not depend on static field order. No preset
    /// entry sets a custom width or height.
    /// </summary>
    public static readonly IReadOnlyList<HomeWidgetPreset> Presets = new[]
    {
        new HomeWidgetPreset("focus", "精简 / 4 卡", "上一版默认：帧率、直播、快照与优化。",
            DefaultLayouts),
        new HomeWidgetPreset("balanced", "均衡 / 6 卡", "四张状态卡，加帧时间与游戏档案。",
            new[]
            {
                new HomeWidgetLayout("fps-live", HomeWidgetSize.Medium, HomeWidgetHeight.Regular),
                new HomeWidgetLayout("live-guard", HomeWidgetSize.Medium, HomeWidgetHeight.Regular),
                new HomeWidgetLayout("perf-snapshot", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
                new HomeWidgetLayout("optimize", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
                new HomeWidgetLayout("frame-ecg", HomeWidgetSize.Medium, HomeWidgetHeight.Regular),
                new HomeWidgetLayout("game-library", HomeWidgetSize.Small, HomeWidgetHeight.Compact)
            }),
        new HomeWidgetPreset("studio", "全景 / 9 卡", "数据、修复与工具入口混合排列。",
            new[]
            {
                new HomeWidgetLayout("fps-live", HomeWidgetSize.Medium, HomeWidgetHeight.Tall),
                new HomeWidgetLayout("frame-ecg", HomeWidgetSize.Medium, HomeWidgetHeight.Regular),
                new HomeWidgetLayout("live-guard", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
                new HomeWidgetLayout("perf-snapshot", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
                new HomeWidgetLayout("optimize", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
                new HomeWidgetLayout("game-library", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
                new HomeWidgetLayout("stutter-box", HomeWidgetSize.Medium, HomeWidgetHeight.Regular),
                new HomeWidgetLayout("backup-restore", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
                new HomeWidgetLayout("fan-curve", HomeWidgetSize.Small, HomeWidgetHeight.Compact)
            })
    };

    /// <summary>
    /// Ids of the default layout in order: fps-live, live-guard, perf-snapshot, optimize.
    /// </summary>
    public static IReadOnlyList<string> Defaults => DefaultLayouts.Select(x => x.Id).ToArray();

    /// <summary>
    /// Builds a new array on each access, so a caller can change its ToList copy without affecting
    /// later defaults. All four cards are Small and Compact.
    /// </summary>
    public static IReadOnlyList<HomeWidgetLayout> DefaultLayouts => new[]
    {
        new HomeWidgetLayout("fps-live", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
        new HomeWidgetLayout("live-guard", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
        new HomeWidgetLayout("perf-snapshot", HomeWidgetSize.Small, HomeWidgetHeight.Compact),
        new HomeWidgetLayout("optimize", HomeWidgetSize.Small, HomeWidgetHeight.Compact)
    };

    /// <summary>
    /// Case-insensitive lookup that returns the canonical definition, so callers use def.Id to fix
    /// casing: "FPS-Live" resolves to "fps-live". Unknown ids, including quick-dock, which All does
    /// not contain, return null.
    /// </summary>
    public static HomeWidgetDefinition? Find(string id) =>
        All.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

    public static HomeWidgetPreset? FindPreset(string id) =>
        Presets.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Keeps only the card order from LoadLayouts and drops the sizes.
    /// </summary>
    public static List<string> Load()
    {
        return LoadLayouts().Select(x => x.Id).ToList();
    }

    /// <summary>
    /// Never throws. A missing file, a read error or malformed JSON gives DefaultLayouts and writes
    /// nothing; only the two quick-dock paths rewrite the file.
    /// </summary>
    public static List<HomeWidgetLayout> LoadLayouts()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return DefaultLayouts.ToList();
            }

            // The check below is a plain case-insensitive text search for the quoted id. It fires
            // wherever "quick-dock" appears as a JSON string, not only as a widget id.
            string text = File.ReadAllText(FilePath);
            // 含旧版 quick-dock 模块的配置，无条件迁移到默认布局。
            if (text.IndexOf("\"quick-dock\"", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                List<HomeWidgetLayout> migrated = DefaultLayouts.ToList();
                SaveLayouts(migrated);
                return migrated;
            }

            // ParseLayouts throws on invalid JSON, and the catch below turns that into the default
            // layout.
            List<HomeWidgetLayout> normalized = ParseLayouts(text);
            if (IsQuickDockDefault(normalized))
            {
                normalized = DefaultLayouts.ToList();
                SaveLayouts(normalized);
            }

            return normalized;
        }
        catch
        {
            // Any read or parse exception ends here, and the file on disk is left unchanged.
            return DefaultLayouts.ToList();
        }
    }

    /// <summary>
    /// Each known id is saved with its definition's default size and height, so custom widths and
    /// heights from an earlier save are lost. Unknown ids become null and are removed by OfType.
    /// </summary>
    public static void Save(IEnumerable<string> ids)
    {
        SaveLayouts(ids.Select(id =>
        {
            HomeWidgetDefinition? def = Find(id);
            return def is null
                ? null
                : new HomeWidgetLayout(def.Id, def.DefaultSize, def.DefaultHeight);
        }).OfType<HomeWidgetLayout>());
    }

    /// <summary>
    /// Every failure is swallowed, whether in the directory, serialization, write or move step, so
    /// callers cannot tell whether the layout was stored.
    /// </summary>
    public static void SaveLayouts(IEnumerable<HomeWidgetLayout> layouts)
    {
        try
        {
            // FilePath is always combined from at least a folder and a file name, so it has a
            // directory part.
            string directory = Path.GetDirectoryName(FilePath)!;
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Layouts are normalized before writing, so the file never holds unknown, duplicate or
            // out-of-range entries.
            List<HomeWidgetLayout> normalized = NormalizeLayouts(layouts);
            // ParseLayouts never reads version. A zero width or heightPx is written as JSON null,
            // which ParseLayouts skips as a non-number, so it reads back as 0. Example entry:
            // {"id":"fps-live","size":"large","height":"tall","width":null,"heightPx":null}.
            object document = new
            {
                version = 5,
                widgets = normalized.Select(x => new
                {
                    id = x.Id,
                    size = x.Size.ToString().ToLowerInvariant(),
                    height = x.Height.ToString().ToLowerInvariant(),
                    width = x.WidthColumns > 0 ? (double?)x.WidthColumns : null,
                    heightPx = x.HeightPx > 0 ? (double?)x.HeightPx : null
                })
            };

            string json = JsonSerializer.Serialize(document, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // The temp file is moved over FilePath, so a failed write leaves the previous file in
            // place rather than a half-written one.
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch
        {
            // 忽略写入失败
        }
    }

    /// <summary>
    /// Null input gives an empty list. Ids become default-sized layouts, pass through
    /// NormalizeLayouts and return canonical, deduplicated and capped:
    /// ["FPS-LIVE","fps-live","nope"] becomes ["fps-live"].
    /// </summary>
    public static List<string> Normalize(IEnumerable<string>? ids)
    {
        return NormalizeLayouts(ids?.Select(id =>
            {
                HomeWidgetDefinition? def = Find(id);
                return def is null
                    ? null
                    : new HomeWidgetLayout(def.Id, def.DefaultSize, def.DefaultHeight);
            }).OfType<HomeWidgetLayout>())
            .Select(x => x.Id).ToList();
    }

    /// <summary>
    /// Keeps the input order, and the first occurrence of a card wins. Null input or null items are
    /// tolerated and skipped.
    /// </summary>
    public static List<HomeWidgetLayout> NormalizeLayouts(IEnumerable<HomeWidgetLayout>? layouts)
    {
        var result = new List<HomeWidgetLayout>();
        if (layouts is null)
        {
            return result;
        }

        foreach (HomeWidgetLayout item in layouts)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Id))
            {
                continue;
            }

            HomeWidgetDefinition? def = Find(item.Id);
            if (def is null)
            {
                continue;
            }

            // Duplicates are compared by canonical id, so ids that differ only in case count as
            // the same card.
            if (result.Any(x => string.Equals(x.Id, def.Id, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            // Enum.IsDefined catches numbers cast to the enum that are out of range, such as 0 or
            // 9, and replaces them with the definition's default.
            HomeWidgetSize size = Enum.IsDefined(typeof(HomeWidgetSize), item.Size)
                ? item.Size
                : def.DefaultSize;
            HomeWidgetHeight height = Enum.IsDefined(typeof(HomeWidgetHeight), item.Height)
                ? item.Height
                : def.DefaultHeight;
            // 自定义尺寸（0 = 跟随预设）
            double widthCols = item.WidthColumns > 0 ? Math.Clamp(item.WidthColumns, 0.5, 4.0) : 0;
            // Positive values are clamped: width 6 becomes 4.0 and 0.2 becomes 0.5; heightPx 100
            // becomes 148 and 900 becomes 460. Zero, negative or NaN values fail the > 0 test and
            // stay 0.
            double heightPx = item.HeightPx > 0 ? Math.Clamp(item.HeightPx, 148, 460) : 0;
            result.Add(new HomeWidgetLayout(def.Id, size, height, widthCols, heightPx));
            // Once MaxWidgets entries are kept, the remaining input is ignored.
            if (result.Count >= MaxWidgets)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// True only for exactly these six ids in this order, ignoring case, with no custom width or
    /// height on any entry.
    /// </summary>
    private static bool IsQuickDockDefault(IReadOnlyList<HomeWidgetLayout> layouts)
    {
        if (layouts.Count != 6)
        {
            return false;
        }

        string[] expected =
        {
            "fps-live", "quick-dock", "live-guard",
            "perf-snapshot", "optimize", "game-library"
        };
        if (!layouts.Select(x => x.Id).SequenceEqual(expected, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        return layouts.All(x => x.WidthColumns <= 0 && x.HeightPx <= 0);
    }

    /// <summary>
    /// Accepts either a bare array of id strings or an object with a widgets array. Any other
    /// shape, such as an object without widgets, gives DefaultLayouts. JsonDocument.Parse throws on
    /// invalid JSON, and LoadLayouts catches it.
    /// </summary>
    private static List<HomeWidgetLayout> ParseLayouts(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        var result = new List<HomeWidgetLayout>();

        // 兼容旧版纯 ID 列表
        if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                {
                    continue;
                }

                // Legacy entries carry only ids, so each gets its definition's default size and
                // height. Non-string items and unknown ids are skipped.
                HomeWidgetDefinition? def = Find(item.GetString() ?? "");
                if (def is not null)
                {
                    result.Add(new HomeWidgetLayout(def.Id, def.DefaultSize, def.DefaultHeight));
                }
            }

            return NormalizeLayouts(result);
        }

        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("widgets", out JsonElement widgets) ||
            widgets.ValueKind != JsonValueKind.Array)
        {
            return DefaultLayouts.ToList();
        }

        foreach (JsonElement item in widgets.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Entries whose id is missing, not a string or unknown end up with an empty or
            // unmatched id and are skipped.
            string id = item.TryGetProperty("id", out JsonElement idEl) &&
                        idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString() ?? ""
                : "";
            HomeWidgetDefinition? def = Find(id);
            if (def is null)
            {
                continue;
            }

            // Size is taken from a name or alias via ParseSize, or from a defined enum number;
            // anything else keeps the definition's default. Height below follows the same rule.
            HomeWidgetSize size = def.DefaultSize;
            if (item.TryGetProperty("size", out JsonElement sizeEl))
            {
                if (sizeEl.ValueKind == JsonValueKind.String)
                {
                    size = ParseSize(sizeEl.GetString(), def.DefaultSize);
                }
                else if (sizeEl.ValueKind == JsonValueKind.Number &&
                         sizeEl.TryGetInt32(out int sizeNumber) &&
                         Enum.IsDefined(typeof(HomeWidgetSize), sizeNumber))
                {
                    size = (HomeWidgetSize)sizeNumber;
                }
            }

            HomeWidgetHeight height = def.DefaultHeight;
            if (item.TryGetProperty("height", out JsonElement heightEl))
            {
                if (heightEl.ValueKind == JsonValueKind.String)
                {
                    height = ParseHeight(heightEl.GetString(), def.DefaultHeight);
                }
                else if (heightEl.ValueKind == JsonValueKind.Number &&
                         heightEl.TryGetInt32(out int heightNumber) &&
                         Enum.IsDefined(typeof(HomeWidgetHeight), heightNumber))
                {
                    height = (HomeWidgetHeight)heightNumber;
                }
            }

            // Width and heightPx are read raw here, and NormalizeLayouts clamps them at the end.
            double width = 0;
            if (item.TryGetProperty("width", out JsonElement widthEl) &&
                widthEl.ValueKind == JsonValueKind.Number &&
                widthEl.TryGetDouble(out double widthRaw))
            {
                width = widthRaw;
            }

            double heightPx = 0;
            if (item.TryGetProperty("heightPx", out JsonElement heightPxEl) &&
                heightPxEl.ValueKind == JsonValueKind.Number &&
                heightPxEl.TryGetDouble(out double heightPxRaw))
            {
                heightPx = heightPxRaw;
            }

            // Example: {"id":"FPS-LIVE","size":"m","height":3,"width":9} becomes fps-live, Medium,
            // Tall, with width clamped to 4.0 by NormalizeLayouts.
            result.Add(new HomeWidgetLayout(def.Id, size, height, width, heightPx));
        }

        return NormalizeLayouts(result);
    }

    private static HomeWidgetSize ParseSize(string? value, HomeWidgetSize fallback)
    {
        // Input is trimmed and lowercased before matching. "full" and "大" also mean Large, and
        // null or unrecognized text returns the fallback.
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            "small" or "s" or "小" => HomeWidgetSize.Small,
            "medium" or "m" or "中" => HomeWidgetSize.Medium,
            "large" or "full" or "l" or "全" or "大" => HomeWidgetSize.Large,
            "wide" or "w" or "宽" => HomeWidgetSize.Wide,
            _ => fallback
        };
    }

    private static HomeWidgetHeight ParseHeight(string? value, HomeWidgetHeight fallback)
    {
        // Single letters overlap with ParseSize: "s", "m" and "l" mean Compact, Regular and Tall
        // here, and "xl" means ExtraTall. Null or unrecognized text returns the fallback.
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            "compact" or "short" or "紧凑" or "s" => HomeWidgetHeight.Compact,
            "regular" or "标准" or "medium" or "m" => HomeWidgetHeight.Regular,
            "加高" or "tall" or "high" or "l" => HomeWidgetHeight.Tall,
            "extra" or "xtall" or "xl" or "超高" or "extratall" => HomeWidgetHeight.ExtraTall,
            _ => fallback
        };
    }
}
