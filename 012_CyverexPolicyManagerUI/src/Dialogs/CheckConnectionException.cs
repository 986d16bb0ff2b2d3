/*
 * Exception subclass that carries only a caller-supplied message and adds no other state.
 */
using System;

namespace Cyverex.PolicyManagerUI.Dialogs
{
	class CheckConnectionException : Exception
	{
		public CheckConnectionException(string message) : base(message) { }
	}
}
