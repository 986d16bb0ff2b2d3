/*
 * Carries the ObjectKey that matched nothing. The exception filter turns it into an HTTP 404
 * response.
 */
using System;

namespace Cyverex.Api.Graph.Exceptions
{
	sealed class ObjectNotFoundException : GraphApiException
	{
		public ObjectNotFoundException(String objectKey)
		{
			this.ObjectKey = objectKey;
		}

		public String ObjectKey { get; private set; }
	}
}
