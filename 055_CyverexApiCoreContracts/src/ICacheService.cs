/*
 * Keyed cache lookup that takes a delegate able to produce the item.
 */
using System;

namespace Cyverex.Api.Core.Contracts
{
    public interface ICacheService
    {
        T GetOrAdd<T>(string key, Func<T> getItem);
    }
}
