/*
 * Turns an XML string into a sequence of shell objects.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public interface IShellSerializer
    {
        IEnumerable<IShellObject> Deserialize(string xml);
    }
}
