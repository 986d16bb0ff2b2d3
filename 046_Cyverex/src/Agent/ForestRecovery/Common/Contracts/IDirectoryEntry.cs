using System;

namespace Cyverex.Agent.ForestRecovery.Common.Contracts;

/// <summary>
/// Disposable; callers own each entry they receive and must dispose it. Changes made with
/// SetProperty are only written when Commit is called.
/// </summary>
public interface IDirectoryEntry : IDisposable
{
    /// <summary>
    /// Gets a single-valued property value.
    /// </summary>
    /// <typeparam name="T">
    /// Type parameter.
    /// </typeparam>
    /// <param name="name">
    /// Attribute name.
    /// </param>
    /// <returns>
    /// Value; null if none.
    /// </returns>
    T GetProperty<T>(string name);

    /// <summary>
    /// Sets a single-valued property.
    /// </summary>
    /// <param name="name">
    /// Attribute name.
    /// </param>
    /// <param name="value">
    /// The value or null.
    /// </param>
    void SetProperty(string name, object value);

    /// <summary>
    /// Commits directory update.
    /// </summary>
    void Commit();
}
