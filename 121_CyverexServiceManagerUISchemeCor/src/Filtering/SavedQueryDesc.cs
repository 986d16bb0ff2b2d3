/*
 * Id and display name of one saved query.
 */
namespace Cyverex.ServiceManager.UIScheme.Core.Filtering;

public class SavedQueryDesc
{
    public string Id { get; set; }
    public string Name { get; set; }
}
