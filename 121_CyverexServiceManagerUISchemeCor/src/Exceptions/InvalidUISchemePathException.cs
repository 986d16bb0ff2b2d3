using System;
using System.Runtime.Serialization;

namespace Cyverex.ServiceManager.UIScheme.Core.Exceptions
{
	/// <summary>
	/// Трактуется как 400, например, при запросе несуществующего objectType либо формы и т. п.
	/// </summary>
	public class InvalidUISchemePathException : Exception
	{
		public InvalidUISchemePathException() { }

		public InvalidUISchemePathException(string message) : base(message) { }

		public InvalidUISchemePathException(string message , Exception innerException) : base(message , innerException) { }

		/// <summary>
		/// Serialization constructor: restores the exception from SerializationInfo, so any state
		/// added to this type must be written and read here too.
		/// </summary>
		protected InvalidUISchemePathException(SerializationInfo info , StreamingContext context) : base(info , context) { }
	}
}
