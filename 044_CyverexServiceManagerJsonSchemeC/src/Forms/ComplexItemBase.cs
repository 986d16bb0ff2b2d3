/*
 * An empty class with no members and no declared base type.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Base;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.Forms;

public class ComplexItemBase
{

}
