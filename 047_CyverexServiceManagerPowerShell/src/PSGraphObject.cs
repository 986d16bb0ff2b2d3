/*
 * Wraps a GraphObject in a distinct type for PowerShell, keeping the wrapped object internal and
 * using its text for ToString.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.PowerShell;

public class PSGraphObject
{
    internal GraphObject BaseObject { get; private set; }

    public PSGraphObject(GraphObject graphObject)
    {
        BaseObject = graphObject;
    }

    public override string ToString()
    {
        // Yields null instead of throwing when no object is wrapped.
        return BaseObject?.ToString();
    }
}
