/*
 * Gives a forward cursor over PowerShell parser tokens, bounded by an exclusive end index. Read
 * and Skip advance CurrentPosition and return null at the bound, Peak looks without moving, and
 * CorrectPosition moves by a signed offset. IsEof also reports true at an EndOfInput token, even
 * before the bound.
 */
using Cyverex.Graph.Common;

namespace Cyverex.Graph.PowerShell.Expressions.Parsing
{
	internal sealed class TokenReader
	{
		private readonly System.Management.Automation.Language.Token[] _tokens;
		/// <summary>
		/// Exclusive end of the readable range: tokens.Length, or index + length.
		/// </summary>
		private readonly int _endPosition;

		internal TokenReader(System.Management.Automation.Language.Token[] tokens)
		{
			ExceptionHelper.CheckArgumentNotNull(tokens, "tokens");

			_tokens = tokens;
			_endPosition = tokens.Length;
		}

		public TokenReader(System.Management.Automation.Language.Token[] tokens, int index, int length)
		{
			ExceptionHelper.CheckArgumentNotNull(tokens, "tokens");
			ExceptionHelper.CheckArgumentIsTrue(() => tokens.Length >= (index + length), "tokens");

			_tokens = tokens;
			CurrentPosition = index;
			_endPosition = index + length;
		}

		public System.Management.Automation.Language.Token[] Tokens => _tokens;

		public int CurrentPosition { get; private set; }

		public bool IsEof => CurrentPosition >= _endPosition || _tokens[CurrentPosition].Kind == System.Management.Automation.Language.TokenKind.EndOfInput;

		public System.Management.Automation.Language.Token Read()
		{
			var index = CurrentPosition;
			if (index < _endPosition)
			{
				CurrentPosition = index + 1;
				return _tokens[index];
			}

			return null;
		}

		/// <summary>
		/// Returns the token count places ahead and moves just past it: at position 3, Skip(2)
		/// returns token 5 and leaves position 6, while Skip(0) acts like Read.
		/// </summary>
		public System.Management.Automation.Language.Token Skip(int count)
		{
			ExceptionHelper.CheckArgumentIsTrue(count >= 0, "count");

			var index = CurrentPosition;
			if (index + count < _endPosition)
			{
				CurrentPosition = index + count + 1;
				return _tokens[index + count];
			}

			return null;
		}

		public System.Management.Automation.Language.Token Peak()
		{
			var index = CurrentPosition;
			if (index >= _endPosition)
			{
				return null;
			}

			return _tokens[index];
		}

		/// <summary>
		/// Returns the old position on success; if the new position falls outside 0 to the end, it
		/// returns -1 and does not move.
		/// </summary>
		public int CorrectPosition(int length)
		{
			var currentPosition = CurrentPosition;
			var newPosition = currentPosition + length;
			if (newPosition <= _endPosition && newPosition >= 0)
			{
				CurrentPosition = newPosition;
				return currentPosition;
			}

			return -1;
		}

		/// <summary>
		/// pairCount starts at 1, so the token at start counts as already opened; each oppositeKind
		/// nests one level deeper, and the searchKind that brings it to zero is the match, else -1.
		/// </summary>
		public int FindPair(int start, System.Management.Automation.Language.TokenKind searchKind, System.Management.Automation.Language.TokenKind oppositeKind)
		{
			var i = start;
			var pairCount = 1;
			while (++i < _endPosition)
			{
				if (_tokens[i].Kind == oppositeKind)
				{
					++pairCount;
				}
				else if (_tokens[i].Kind == searchKind && --pairCount == 0)
				{
					return i;
				}
			}

			return -1;
		}
	}
}
