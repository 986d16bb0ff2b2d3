/*
 * Pairs a script id with its text.
 */
namespace Cyverex.ServiceManager.PowerShell.Contracts
{
	public class ShellScript
	{
		public ShellScript()
		{
		}

		public ShellScript(Guid id, string text)
		{
			// The "N" format gives 32 hex digits with no hyphens or braces.
			Id = id.ToString("N");
			Text = text;
		}

		public ShellScript(string id, string text)
		{
			Id = id;
			Text = text;
		}

		public string Id { get; set; }

		public string Text { get; set; }
	}
}
