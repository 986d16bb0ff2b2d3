using System.Management.Automation.Language;

namespace Cyverex.Graph.PowerShell.Expressions.Parsing
{
	internal static partial class PsExpressionParser
	{
		/// <summary>
		/// The right side of a comparison: a quoted string or a number as written, a variable
		/// evaluated (a dotted path such as $x.Name in full), or a bare word such as true or an
		/// enum member, which is sent unquoted.
		/// </summary>
		private static object ParseValue(TokenReader tokenReader, ParsingContex context, ref bool isLiteral)
		{
			var resetIncrement = 0;
			try
			{
				var token = tokenReader.Read();
				if (token == null)
				{
					throw new PsExpressionParsingException(Strings.UnexpectedEndOfExpressionError);
				}

				++resetIncrement;

				if (token is StringToken stringToken)
				{
					return stringToken.Value;
				}

				if (token is NumberToken numberToken)
				{
					return numberToken.Value;
				}

				if (token.Kind == TokenKind.Variable)
				{
					var nativeExpression = ParseNativeExpression(token, tokenReader, context);
					return context.ExpressionEvaluator.EvaluateNativeExpression(nativeExpression);
				}

				if (token.Kind == TokenKind.Identifier || token.Kind == TokenKind.Generic)
				{
					isLiteral = true;
					return token.Text;
				}

				throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
			}
			catch
			{
				tokenReader.CorrectPosition(resetIncrement);
				throw;
			}
		}
	}
}
