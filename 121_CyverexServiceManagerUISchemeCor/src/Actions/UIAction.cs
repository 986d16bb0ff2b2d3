using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Cyverex.ServiceManager.UIScheme.Core.Actions.Handlers;

namespace Cyverex.ServiceManager.UIScheme.Core.Actions;

/// <summary>
/// Базовый класс для обработки события
/// </summary>
[KnownType(typeof(AjaxAction))]
[KnownType(typeof(ClickAction))]
[KnownType(typeof(BatchAjaxAction))]
public abstract class UIAction
{
	/// <summary>
	/// Константа указывающая обработчик событиям ('act:{kebared-case-class-name}')
	/// </summary>
	private const string Prefix = "act:";

	/// <summary>
	/// Идентификатор обработчика события определяющий его поведение в UI.
	/// </summary>
	public string Id => GetActionId(GetType().Name);

	/// <summary>
	/// Получение обработчика из имени класса
	/// </summary>
	/// <param name="className">имя класса</param>
	/// <returns>обработчик алгоритма выполнения операции({kebared-case-class-name})</returns>
	private static string GetActionId(string className)
	{
		// Only a capital followed by lowercase letters forms a word; digits and all-capital runs
		// are dropped, so "AjaxAction" yields "ajax", "action".
		var splittedClassName = Regex.Matches(className, "([A-Z][a-z]+)")
			.Cast<Match>()
			.Select(m => m.Value.ToLowerInvariant()).ToArray();

		// The last word (the "Action" suffix) is dropped: "BatchAjaxAction" gives
		// "act:batch-ajax". With no matches, Take(-1) is empty and the result is just "act:".
		return Prefix + string.Join("-", splittedClassName.Take(splittedClassName.Length - 1));
	}
}
