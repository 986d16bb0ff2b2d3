namespace Cyverex.Graph.PowerShell.Expressions
{
	public enum BinaryOperator
	{
		Equals,
		LessOrEquals,
		GreaterOrEquals,
		NotEquals,
		LessThan,
		GreaterThan,
		Has,
		Like,
		NotLike
	}

	internal enum JoinOperator
	{
		And,
		Or
	}
}
