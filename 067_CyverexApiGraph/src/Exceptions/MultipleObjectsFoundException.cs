/*
 * Carries the ObjectKey that matched several objects. The exception filter turns it into an HTTP
 * 300 response.
 */
using System;

namespace Cyverex.Api.Graph.Exceptions
{
	sealed class MultipleObjectsFoundException : GraphApiException
	{
		public MultipleObjectsFoundException(String objectKey)
		{
			this.ObjectKey = objectKey;
		}

		public String ObjectKey { get; private set; }
	}
}
