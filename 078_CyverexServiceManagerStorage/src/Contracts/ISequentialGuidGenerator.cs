/*
 * Contract that hands out a Guid on each call to GetNext.
 */
using System;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface ISequentialGuidGenerator
{
    Guid GetNext();
}
