/*
 * Classifies a title and executable as a game by keyword matching on normalized text. IsGame
 * normalizes both and rejects the pair if any tool or launcher keyword appears. Only then does it
 * accept the pair if any game keyword appears; with neither it is not a game.
 */
using System.IO;

namespace Obtetec.Core;

/// <summary>
/// 游戏识别：统一剔除「助手 / 优化 / 加速 / 语音」等非游戏项。
/// 匹配规则：先【排除】工具词，再做游戏特征匹配。
/// </summary>
public static class GameFilter
{
    /// <summary>
    /// Game keywords, lower-case with no spaces or separators so they match normalized text;
    /// matching is by substring, so a short key matches any text that contains it.
    /// </summary>
    private static readonly string[] GameKeys =
    [
        "三角洲", "deltaforce", "无畏契约", "valorant", "英雄联盟", "leagueoflegends", "穿越火线", "crossfire",
        "反恐精英", "counterstrike", "csgo", "cs2", "绝地求生", "pubg", "apex", "apexlegends", "永劫无间", "narakabladepoint",
        "守望先锋", "overwatch", "使命召唤", "callofduty", "战地", "battlefield", "逃离塔科夫", "escapefromtarkov", "tarkov",
        "暗区突围", "彩虹六号", "rainbowsix", "命运2", "destiny2", "thefinals", "marvelrivals", "严阵以待", "readyornot",
        "战术小队", "squad", "猎杀对决", "huntshowdown", "黎明杀机", "deadbydaylight", "第五人格", "解限机", "卡拉彼丘",
        "无限机兵", "尘白禁区", "oncehuman", "七日世界", "三角洲行动", "魔兽世界", "worldofwarcraft", "剑网3", "jx3",
        "逆水寒", "天涯明月刀", "剑灵", "失落的方舟", "lostark", "星际战甲", "warframe", "命运方舟", "原神", "genshin",
        "崩坏", "honkai", "星穹铁道", "starrail", "绝区零", "zenless", "鸣潮", "wutheringwaves", "幻塔", "战双",
        "明日方舟", "少女前线", "星际公民", "starcitizen", "燕云十六声", "明末", "地下城与勇士", "dnf", "冒险岛", "maplestory",
        "梦幻西游", "大话西游", "跑跑卡丁车", "qq飞车", "炉石传说", "hearthstone", "云顶之弈", "teamfighttactics", "三国杀",
        "黑神话", "wukong", "艾尔登法环", "eldenring", "只狼", "sekiro", "赛博朋克", "cyberpunk", "荒野大镖客", "reddead",
        "gta", "grandtheftauto", "极限竞速", "forza", "地平线", "极品飞车", "needforspeed", "尘埃", "神力科莎", "assettocorsa",
        "欧卡", "eurotruck", "美国卡车", "americantruck", "微软模拟飞行", "flightsimulator", "我的世界", "minecraft",
        "泰拉瑞亚", "terraria", "星露谷", "stardew", "帕鲁", "palworld", "雾锁王国", "恐鬼症", "phasmophobia", "双人成行",
        "ittakes", "森林", "sonsoftheforest", "方舟生存", "arksurvival", "死亡搁浅", "deathstranding", "生化危机",
        "residentevil", "孤岛惊魂", "farcry", "刺客信条", "assassinscreed", "看门狗", "watchdogs", "巫师", "witcher",
        "上古卷轴", "skyrim", "辐射", "fallout", "骑马与砍杀", "mountblade", "暗黑破坏神", "diablo", "流放之路",
        "pathofexile", "最终幻想", "finalfantasy", "尼尔", "nier", "怪物猎人", "monsterhunter", "全战", "totalwar",
        "文明", "civilization", "三国志", "帝国时代", "ageofempires", "红色警戒", "命令与征服", "星际争霸", "starcraft",
        "魔兽争霸", "光环", "haloinfinite", "战争机器", "gears", "无主之地", "borderlands", "地铁", "metro", "潜行者",
        "stalker", "消逝的光芒", "dyinglight", "遗迹", "火箭联盟", "rocketleague", "城市天际线", "citiesskylines",
        "模拟人生", "thesims", "异星工厂", "factorio", "环世界", "rimworld", "幸福工厂", "satisfactory", "英灵神殿",
        "valheim", "腐蚀", "dayz", "nba2k", "fifa", "fc24", "fc25", "efootball", "实况足球", "足球经理", "footballmanager",
        "街霸", "streetfighter", "铁拳", "tekken", "拳皇", "kof", "飙酷车神", "thecrew"
    ];

    // 工具词：命中即判定为「非游戏」排除。顺序并不重要，遍历枚举。
    private static readonly string[] ToolKeys =
    [
        "助手", "优化", "加速", "帧率", "帧棒", "画质", "直播", "伴侣", "语音", "音频", "驱动", "组件", "运行库", "卸载", "更新", "管家", "卫士", "杀毒",
        "音乐", "视频", "播放器", "浏览器", "输入法", "壁纸", "办公", "office", "wps", "chrome", "edge", "winrar", "steam", "epic", "wegame", "battlenet",
        "ubisoft", "eaapp", "gog", "xbox", "launcher", "启动器", "平台", "客户端更新", "反作弊", "anti", "easyanticheat", "battleye", "vulkan", "opengl",
        "sdk", "framework", "runtime", "nvidia", "amdsoftware", "使用说明", "产品介绍", "控制器", "插件", "更新日志", "公告", "文档", "教程", "手册", "指南",
        "帮助", "精彩时刻", "集锦", "开箱", "评测", "壁纸引擎", "官方"
    ];

    // 统一清洗：转小写并去掉空格与分隔符，便于跨写法匹配。
    private static readonly char[] TrimChars = [' ', '·', '-', '_', '（', '）', '(', ')', '《', '》'];
    /// <summary>
    /// Lower-cases with the invariant culture and deletes every character in TrimChars; null or
    /// blank input gives empty. Example: "Some Game - Beta" becomes somegamebeta.
    /// </summary>
    private static string Normalize(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "";
        var normalized = s.ToLowerInvariant();
        foreach (var c in TrimChars)
            normalized = normalized.Replace(c.ToString(), "");
        return normalized;
    }

    /// <summary>是否判定为游戏：非工具 && 命中游戏特征。</summary>
    public static bool IsGame(string title, string exe)
    {
        // Title and exe name are normalized separately and joined with a space; no key contains a
        // space, so none can match across that boundary. GetFileNameWithoutExtension drops the
        // folder and extension.
        var text = Normalize(title) + " " + Normalize(Path.GetFileNameWithoutExtension(exe));
        // Tool keys are checked first and win: a title holding both a game key and a tool word
        // such as 助手 is rejected.
        foreach (var t in ToolKeys)
        {
            if (text.Contains(t, StringComparison.Ordinal))
                return false;
        }
        // Ordinal Contains on already lower-cased text, so matching ignores case only where
        // ToLowerInvariant maps the character.
        foreach (var k in GameKeys)
        {
            if (text.Contains(k, StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
