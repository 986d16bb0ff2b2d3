using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions.Conditions;

/// <summary>
/// Базовый класс условия 
/// </summary>
[KnownType(typeof(EqualCondition))]
[KnownType(typeof(NotEqualCondition))]
public abstract class Condition
{
	/// <summary>
	/// Константа указывающая Condition
	/// </summary>
	private const string Prefix = "condition:";

	/// <summary>
	/// Идентификатор условия
	/// </summary>
	public string Id => Prefix + StringUtils.GetDashedId(GetType().Name, true);
}
