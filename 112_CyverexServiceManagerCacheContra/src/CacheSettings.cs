/*
 * Holds a single absolute expiration duration as a settable cache option.
 */
using System;

namespace Cyverex.ServiceManager.Cache.Contracts;

public class CacheSettings
{
    public TimeSpan AbsoluteExpiration { get; set; }
}
