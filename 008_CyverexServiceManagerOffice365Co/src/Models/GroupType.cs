/*
 * Two string constants naming group types, written in Pascal case.
 */
namespace Cyverex.ServiceManager.Office365.Contracts.Models;

public static class GroupType
{
	public const string Unified = "Unified";
	public const string DynamicMembership = "DynamicMembership";
}
