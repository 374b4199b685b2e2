using System.Windows.Threading;

namespace Obtetec.Views;

/// <summary>
/// Full is the first member, so default(ToolsPageView) selects it.
/// </summary>
public enum ToolsPageView
{
    Full,
    Performance
}
