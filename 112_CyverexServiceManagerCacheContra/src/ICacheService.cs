/*
 * Defines a string-keyed generic cache contract whose setters return the value given, with
 * absolute, sliding or permanent lifetimes and get-or-add variants that take synchronous or
 * asynchronous factories.
 */
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Cache.Contracts;

public interface ICacheService
{
    /// <summary>
    /// Omitting relative passes default(TimeSpan), which is TimeSpan.Zero.
    /// </summary>
    T SetAbsolute<T>(string key, T value, TimeSpan relative = default);

    T SetSlide<T>(string key, T value, TimeSpan timeout);

    T SetPermanent<T>(string key, T value);

    bool TryGetValue<T>(string key, out T value);

    T Get<T>(string key);

    T GetOrAdd<T>(string key, Func<T> loadFunc, bool neverExpires = false);

    /// <summary>
    /// As in SetAbsolute, an omitted timeout arrives as TimeSpan.Zero.
    /// </summary>
    Task<T> GetOrAddAbsoluteAsync<T>(string key, 
                                                  Func<Task<T>> factory, 
                                                  TimeSpan timeout = default);

    Task<T> GetOrAddSlideAsync<T>(string key,
                                  Func<Task<T>> factory,
                                  TimeSpan timeout);

    Task<T> GetOrAddPermanentAsync<T>(string key,
                                      Func<Task<T>> factory);


    void Remove(string key);

    int Count { get; }
}
