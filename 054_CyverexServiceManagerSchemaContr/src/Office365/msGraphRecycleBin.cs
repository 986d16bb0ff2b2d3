using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Schema.Contracts.Office365;

/// <summary>
/// A Microsoft Graph recycle bin abstraction
/// </summary>
public class msGraphRecycleBin : recycleBin
{
	/// <summary>
	/// Constructs a new instance
	/// </summary>
	public msGraphRecycleBin()
	{
		// Set in the constructor so every new instance carries this object type, even before any
		// member is assigned.
		objectType = "microsoft.graph.msGraphRecycleBin";
	}
}
