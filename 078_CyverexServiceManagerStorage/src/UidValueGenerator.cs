/*
 * Supplies a new random GUID each time a value is generated.
 */
using Cyverex.ServiceManager.Storage.Contracts;

using System;

namespace Cyverex.ServiceManager.Storage
{
	public class UidValueGenerator : IValueGenerator
	{
		public object GetValue()
		{
			return Guid.NewGuid();
		}
	}
}
