/*
 * Base exception for graph API failures. GraphApiExceptionFilterAttribute turns its two sealed
 * subclasses into 404 and 300 responses, and anything else into 500.
 */
using System;

namespace Cyverex.Api.Graph.Exceptions
{
	class GraphApiException : Exception
	{
		public GraphApiException()
		{ }

		public GraphApiException(String message)
			: base(message)
		{
		}

		public GraphApiException(String message, Exception innerException)
			: base(message, innerException)
		{
		}

		protected GraphApiException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
				: base(info, context)
		{
		}
	}
}
