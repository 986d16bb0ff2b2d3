/*
 * Button that adds URL, state property and run-state value settings, all marked Required for
 * validation, plus optional loading text.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Contracts.BasicInput;

public class RunnableButton : Button
{
	[Required]
	public string? Url { get; set; }

	[Required]
	public string? StateProp { get; set; }

	[Required]
	public string RunStateValue { get; set; }

	public string? LoadingText { get; set; }
}
