/*
 * Supplies the current UTC time as a generated column value.
 */
using Cyverex.ServiceManager.Storage.Contracts;

using System;

namespace Cyverex.ServiceManager.Storage
{
	public class TimestampGenerator : IValueGenerator
	{
		public object GetValue()
		{
			return DateTime.UtcNow;
		}
	}
}
