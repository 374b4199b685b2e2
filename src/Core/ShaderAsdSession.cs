/*
 * Holds the persisted state of one ASD check and the result handed back to callers. ShaderAsd
 * serializes the session to JSON and moves Stage through cleaning, warmup, completed, interrupted
 * and cancelled.
 */
using System;

namespace Obtetec.Core;

// Shader 编译清理工具的会话数据
public sealed class ShaderAsdSession
{
    /// <summary>会话唯一 ID</summary>
    public string Id { get; set; } = "";
    /// <summary>会话阶段：cleaning（清理中）/ warmup（预热中）为进行中</summary>
    public string Stage { get; set; } = "";
    public DateTime StartedUtc { get; set; }
    /// <summary>
    /// CleanedUtc is set only when clearing succeeds and the session enters warmup. FinishedUtc
    /// stays null until the session reaches a terminal stage.
    /// </summary>
    public DateTime? CleanedUtc { get; set; }
    public DateTime? FinishedUtc { get; set; }
    /// <summary>
    /// Activated, ResultFile and ResultBytes describe the large file Finish found. When Activated
    /// is false, they are empty and 0.
    /// </summary>
    public bool Activated { get; set; }
    public long ResultBytes { get; set; }
    public string DriverVersion { get; set; } = "";
    public string GameRoot { get; set; } = "";
    public string PsoPath { get; set; } = "";
    public string D3DCachePath { get; set; } = "";
    public string ResultFile { get; set; } = "";
    public string Message { get; set; } = "";

    /// <summary>是否仍在运行（清理或预热阶段）</summary>
    public bool IsRunning => Stage is "cleaning" or "warmup";
}

// 启动 ASD 的结果
public sealed class ShaderAsdResult
{
    public bool Ok { get; set; }
    public ShaderAsdSession? Session { get; set; }
    public string Message { get; set; } = "";
}
