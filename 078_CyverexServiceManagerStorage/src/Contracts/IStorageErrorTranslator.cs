/*
 * Contract that maps a storage exception to another Exception for callers.
 */
using System;

namespace Cyverex.ServiceManager.Storage.Contracts;

public interface IStorageErrorTranslator
{
    Exception Translate(Exception ex);
}
