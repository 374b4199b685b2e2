/*
 * Two records: a card's fixed definition, and a saved layout entry that points to a definition by
 * Id.
 */
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// 首页卡片的数据模型。
///
/// 每个卡片用一个稳定的 <see cref="HomeWidgetDefinition.Id"/> 标识：
/// 布局只存这个 id 与尺寸，标题、图标、代码、几号分栏全部来自这份定义。
/// </summary>
public sealed record HomeWidgetDefinition(
    string Id,
    string Title,
    string Subtitle,
    string IconData,
    int PageIndex,
    string Code,
    bool DefaultOn,
    HomeWidgetSize DefaultSize,
    bool Featured = false,
    HomeWidgetHeight DefaultHeight = HomeWidgetHeight.Regular,
    string Category = "状态",
    string Hint = "");

/// <summary>
/// WidthColumns and HeightPx of 0 mean no custom size. HomeWidgets.NormalizeLayouts clamps positive
/// values.
/// </summary>
public sealed record HomeWidgetLayout(
    string Id,
    HomeWidgetSize Size,
    HomeWidgetHeight Height = HomeWidgetHeight.Regular,
    double WidthColumns = 0,
    double HeightPx = 0);
