using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.ServiceManager.Schema.Contracts;

/// <summary>
/// A schema term to ease consumption
/// </summary>
public class Term
{
	/// <summary>
	/// The term for which this value was determined.
	/// <c>Singleton</c> or <c>Collection</c> for structural terms.
	/// </summary>
	public string ValueName { get; set; }

	/// <summary>
	/// The Full name of this term
	/// </summary>
	public string FullName { get; set; }

	/// <summary>
	/// The JSON term
	/// </summary>
	public schemaTerm PersistentTerm { get; set; }

	/// <summary>
	/// The native OData term
	/// </summary>
	public IEdmTerm NativeTerm { get; set; }
}
