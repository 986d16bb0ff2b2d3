/*
 * A file media object subtype that adds no members of its own.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public class auxiliaryFileObject : fileMediaObject
    {
    }
}
