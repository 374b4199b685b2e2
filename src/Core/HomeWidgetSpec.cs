/*
 * Width classes and height classes a home widget can take.
 */
namespace Obtetec.Core;

public enum HomeWidgetSize
{
    Small,
    Medium,
    Large,
    Wide
}

public enum HomeWidgetHeight
{
    Compact,
    Regular,
    Tall,
    ExtraTall
}
