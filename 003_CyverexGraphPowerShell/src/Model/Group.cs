/*
 * Group model: a directory object with only the inherited Id and property bag.
 */
namespace Cyverex.Graph.PowerShell.Model
{
    public sealed class Group : DirectoryObject
    {
    }
}
