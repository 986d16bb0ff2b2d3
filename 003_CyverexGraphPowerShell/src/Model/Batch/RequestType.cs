namespace Cyverex.Graph.PowerShell.Model.Batch
{
	public enum RequestType
	{
		None,
		Get,
		New,
		Set,
		Call,
		Delete,
		Next,
		Batch
	}
}
