/*
 * Groups small option enums: how a DN is built, how a label is chosen, how rules are filtered, the
 * kinds of tree node, and the units for web column width.
 */
namespace Cyverex.PolicyManagerUI.View
{
    public enum DNBuildFormat
    {
        UseTargetDN,
        UseCutedPartOfTargetDN,
        UseSourceDN
    }

    public enum LabelCreatingMode
    {
        SelectExisting,
        NewLabel
    }

    public enum RulesFilterParameter
    {
        ByPlatform,
        ByCategory
    }

    public enum TreeItemType
    {
        Root,
        BRule,
        Container
    }

    public enum WebColumnWidthType
    {
        Default,
        Pixels,
        Percent
    }
}
