/*
 * Parses a PowerShell-style filter string into a PsExpression tree. Parse tokenizes the text with
 * the PowerShell parser, then a recursive descent over one shared TokenReader builds comparisons
 * (name, operator, value), parenthesized groups, -not negations and -and/-or joins. Variables used
 * as attribute names are resolved during parsing through the evaluator carried in ParsingContex.
 * Syntax problems surface as PsExpressionParsingException, mostly naming the start column of the
 * offending token.
 */
using System;
using System.Linq;
using Cyverex.Graph.Common;

// ReSharper disable RedundantStringFormatCall

namespace Cyverex.Graph.PowerShell.Expressions.Parsing
{
	internal static partial class PsExpressionParser
	{
		internal static PsExpression Parse(string expression, PsExpressionVariableEvaluator evaluator)
		{
			// Tokenizer errors abort before any tree is built, and all their messages are joined,
			// one per line.
			System.Management.Automation.Language.Parser.ParseInput(expression, out var tks, out var errors);
			if (errors.Length != 0)
			{
				throw new PsExpressionParsingException($"Error: {string.Join(Environment.NewLine, errors.Select(o => o.Message))}");
			}

			var tokenReader = new TokenReader(tks);
			var context = new ParsingContex { ExpressionEvaluator = evaluator };

			var res = ParseFilterComponentList(tokenReader, context);

			// Anything left after the top-level expression, other than the end-of-input token, is
			// reported at the column of the first leftover token.
			if (!tokenReader.IsEof)
			{
				throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, tokenReader.Read()?.Extent.StartColumnNumber));
			}

			return res;
		}

		/// <summary>
		/// Dispatches on the next token: '(' starts a group, a name or variable starts a
		/// comparison, and -not starts a negation. Anything else, including end of input, is an
		/// error. A group or comparison may be followed by -and/-or, which makes it the left side
		/// of a join.
		/// </summary>
		private static PsExpression ParseFilterComponentList(TokenReader tokenReader, ParsingContex context)
		{
			var token = tokenReader.Peak();
			if (token.Kind == System.Management.Automation.Language.TokenKind.LParen)
			{
				// The matching ')' is found before descending so the inner parse can be checked to
				// stop exactly there. In "((a -eq 1) -and b -eq 2)" the '(' at 0 pairs with the
				// ')' at 10, not the one at 5.
				var rightParenPosition = tokenReader.FindPair(tokenReader.CurrentPosition, System.Management.Automation.Language.TokenKind.RParen, System.Management.Automation.Language.TokenKind.LParen);
				if (-1 == rightParenPosition)
				{
					throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
				}

				tokenReader.Read();
				var subExpr = ParseFilterComponentList(tokenReader, context);
				// Leftover tokens before the matching ')' are reported at the column of the
				// opening '('.
				if (tokenReader.CurrentPosition != rightParenPosition)
				{
					throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
				}

				token = tokenReader.Read();
				if (token.Kind != System.Management.Automation.Language.TokenKind.RParen)
				{
					throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
				}

				// The group node keeps the parenthesized part as one unit, and a following
				// -and/-or takes it as its left operand.
				subExpr = new PsGroupExpression(subExpr);
				token = tokenReader.Peak();
				if (IsJoinExpression(token, tokenReader))
				{
					subExpr = ParseJoinExpression(subExpr, tokenReader, context);
				}

				return subExpr;
			}

			if (IsFilterComponent(token, tokenReader))
			{
				var subExpr = ParseFilterComponent(tokenReader, context);
				token = tokenReader.Peak();
				if (IsJoinExpression(token, tokenReader))
				{
					subExpr = ParseJoinExpression(subExpr, tokenReader, context);
				}

				return subExpr;
			}

			if (IsNotExpression(token, tokenReader))
			{
				return ParseNotExpression(tokenReader, context);
			}

			throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
		}

		private static bool IsFilterComponent(System.Management.Automation.Language.Token token, TokenReader tokenReader)
		{
			if (token is null)
			{
				return false;
			}

			// Names may be plain identifiers, generic command-mode words or variables; a variable
			// is evaluated to obtain the name.
			return token.Kind == System.Management.Automation.Language.TokenKind.Identifier
			       || token.Kind == System.Management.Automation.Language.TokenKind.Variable
			       || token.Kind == System.Management.Automation.Language.TokenKind.Generic;
		}

		private static PsExpression ParseFilterComponent(TokenReader tokenReader, ParsingContex context)
		{
			var token = tokenReader.Peak();
			if (!IsFilterComponent(token, tokenReader))
			{
				throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token?.Extent.StartColumnNumber));
			}

			// Each comparison is read as name, then operator, then value, e.g. "displayName -like
			// 'abc*'".
			var identifier = ParseAttributeName(tokenReader, context);
			var binaryOperator = ParseSimpleOperator(tokenReader, context);
			var isLiteral = false;
			var rightValue = ParseValue(tokenReader, context, ref isLiteral);

			return new PsSimpleExpression(identifier, binaryOperator, rightValue, isLiteral);
		}

		private static string ParseAttributeName(TokenReader tokenReader, ParsingContex context)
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

				if (token.Kind == System.Management.Automation.Language.TokenKind.Identifier
				    || token.Kind == System.Management.Automation.Language.TokenKind.Generic)
				{
					// Plain names are taken verbatim, with no evaluation.
					return token.Text;
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Variable)
				{
					// A variable such as $user.Address.City is read as a member chain and
					// evaluated now. The result's string form becomes the attribute name, and a
					// null result is rejected.
					var nativeExpression = ParseNativeExpression(token, tokenReader, context);
					var value = context.ExpressionEvaluator.EvaluateNativeExpression(nativeExpression)?.ToString();
					if (value == null)
					{
						throw new PsExpressionParsingException(string.Format(Strings.IdentifierMustBeNotNullError, token.Extent.StartColumnNumber));
					}

					return value;
				}

				throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
			}
			catch
			{
				tokenReader.CorrectPosition(resetIncrement);
				throw;
			}
		}

		private static BinaryOperator ParseSimpleOperator(TokenReader tokenReader, ParsingContex context)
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

				// An operator can arrive as a Parameter token, matched by its text ignoring case,
				// or as a PowerShell comparison token kind. -has exists only in the Parameter
				// form, and case-sensitive forms such as -ceq are not accepted.
				if (token.Kind == System.Management.Automation.Language.TokenKind.Parameter)
				{
					if (string.Equals("-eq", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.Equals;
					}

					if (string.Equals("-le", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.LessOrEquals;
					}

					if (string.Equals("-ge", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.GreaterOrEquals;
					}

					if (string.Equals("-ne", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.NotEquals;
					}

					if (string.Equals("-lt", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.LessThan;
					}

					if (string.Equals("-gt", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.GreaterThan;
					}

					if (string.Equals("-has", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.Has;
					}

					if (string.Equals("-like", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.Like;
					}

					if (string.Equals("-notlike", token.Text, StringComparison.OrdinalIgnoreCase))
					{
						return BinaryOperator.NotLike;
					}

					throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Ieq)
				{
					return BinaryOperator.Equals;
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Ile)
				{
					return BinaryOperator.LessOrEquals;
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Ige)
				{
					return BinaryOperator.GreaterOrEquals;
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Ine)
				{
					return BinaryOperator.NotEquals;
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Ilt)
				{
					return BinaryOperator.LessThan;
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Igt)
				{
					return BinaryOperator.GreaterThan;
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Ilike)
				{
					return BinaryOperator.Like;
				}

				if (token.Kind == System.Management.Automation.Language.TokenKind.Inotlike)
				{
					return BinaryOperator.NotLike;
				}

				throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
			}
			catch
			{
				tokenReader.CorrectPosition(resetIncrement);
				throw;
			}
		}

		private static PsNativeExpression ParseNativeExpression(System.Management.Automation.Language.Token rootToken, TokenReader tokenReader, ParsingContex context)
		{
			if (rootToken.Kind != System.Management.Automation.Language.TokenKind.Variable
			    && rootToken.Kind != System.Management.Automation.Language.TokenKind.Identifier)
			{
				throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, rootToken.Extent.StartColumnNumber));
			}

			// Builds a linked chain with one node per dot-separated part: $a.b.c gives Name "$a",
			// whose Property is "b", whose Property is "c". Skip(1) steps over the Dot and returns
			// the member token, and the recursion accepts only a variable or identifier there.
			var expression = new PsNativeExpression { Name = rootToken.Text };

			var nextTokent = tokenReader.Peak();
			if (nextTokent != null && nextTokent.Kind == System.Management.Automation.Language.TokenKind.Dot)
			{
				expression.Property = ParseNativeExpression(tokenReader.Skip(1), tokenReader, context);
			}

			return expression;
		}

		private static bool IsNotExpression(System.Management.Automation.Language.Token token, TokenReader tokenReader)
		{
			// Both the -not operator token and a Parameter token spelled -not are accepted,
			// ignoring case.
			return token != null
			       && ((token.Kind == System.Management.Automation.Language.TokenKind.Not)
			           || (token.Kind == System.Management.Automation.Language.TokenKind.Parameter
			               && string.Equals("-not", token.Text, StringComparison.OrdinalIgnoreCase)));
		}

		private static PsExpression ParseNotExpression(TokenReader tokenReader, ParsingContex context)
		{
			if (!IsNotExpression(tokenReader.Read(), tokenReader))
			{
				throw new InvalidOperationException();
			}

			// The operand is a full component list, so -not takes in any following joins: "-not a
			// -eq 1 -and b -eq 2" negates the whole -and.
			return new PsNotExpression(ParseFilterComponentList(tokenReader, context));
		}

		private static bool IsJoinExpression(System.Management.Automation.Language.Token token, TokenReader tokenReader)
		{
			// Matches -and or -or as operator tokens or as Parameter tokens, and in both cases
			// checks the text, ignoring case.
			return token != null
			       && (((token.Kind == System.Management.Automation.Language.TokenKind.And || token.Kind == System.Management.Automation.Language.TokenKind.Parameter)
			            && string.Equals("-and", token.Text, StringComparison.OrdinalIgnoreCase))
			           || ((token.Kind == System.Management.Automation.Language.TokenKind.Or || token.Kind == System.Management.Automation.Language.TokenKind.Parameter)
			               && string.Equals("-or", token.Text, StringComparison.OrdinalIgnoreCase)));
		}

		private static PsExpression ParseJoinExpression(PsExpression left, TokenReader tokenReader, ParsingContex context)
		{
			if (!IsJoinExpression(tokenReader.Peak(), tokenReader))
			{
				throw new InvalidOperationException();
			}

			var joinOperator = ParseJoinOperator(tokenReader, context);
			// The right side is parsed by the full list parser, so joins nest to the right. "a -eq
			// 1 -and b -eq 2 -or c -eq 3" gives left a -eq 1 and right the -or of the other two,
			// and Create receives them in that shape.
			var right = ParseFilterComponentList(tokenReader, context);

			return PsJoinExpression.Create(joinOperator, left, right);
		}

		private static JoinOperator ParseJoinOperator(TokenReader tokenReader, ParsingContex context)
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

				// Besides the And and Or token kinds, Parameter tokens are allowed here and told
				// apart by their text.
				if (token.Kind != System.Management.Automation.Language.TokenKind.Parameter
				    && token.Kind != System.Management.Automation.Language.TokenKind.And
				    && token.Kind != System.Management.Automation.Language.TokenKind.Or)
				{
					throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
				}

				if (string.Equals("-and", token.Text, StringComparison.OrdinalIgnoreCase))
				{
					return JoinOperator.And;
				}

				if (string.Equals("-or", token.Text, StringComparison.OrdinalIgnoreCase))
				{
					return JoinOperator.Or;
				}

				throw new PsExpressionParsingException(string.Format(Strings.UnexpectedTokenError, token.Extent.StartColumnNumber));
			}
			catch
			{
				tokenReader.CorrectPosition(resetIncrement);
				throw;
			}
		}

		/// <summary>
		/// Carries the evaluator that every recursive call needs to resolve variable names.
		/// </summary>
		private class ParsingContex
		{
			internal PsExpressionVariableEvaluator ExpressionEvaluator { get; set; }
		}
	}
}
