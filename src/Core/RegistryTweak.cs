/*
 * Plain data for the tweak catalog: a RegValue names one registry value with its default and
 * recommended data, and a RegistryTweak groups those values with state that RegistryTweaks.Refresh
 * and the UI fill in.
 */
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>一个注册表值：在 hive 的 subKey 下的 name，推荐值 / 默认值。</summary>
public class RegValue
{
    public RegistryHive Hive { get; init; }
    public string SubKey { get; init; }
    public string Name { get; init; }
    public RegistryValueKind Kind { get; init; }
    /// <summary>
    /// Holds an int for DWord entries and a string for String entries.
    /// </summary>
    public object Default { get; init; }
    public object Recommended { get; init; }
}

/// <summary>一个系统优化项（对应一个或多个注册表值）。</summary>
public class RegistryTweak
{
    public string Id { get; init; }
    public string Title { get; init; }
    public string Detail { get; init; }
    public RegValue[] Values { get; init; }

    public bool Applied { get; set; }      // 全部值都已是「推荐」
    public bool Selected { get; set; }     // 工作流里是否勾选
    public bool Readable { get; set; } = true; // 检测是否读到
    public string CurrentText { get; set; } = "—";
    public string Status { get; set; } = "";          // 工作流结果（已备份/已优化/还原/……）
    public bool? StatusOk { get; set; }                // 状态语义（true 成功 / false 失败 / null 进行中）
}
