namespace Cyverex.ServiceManager.Office365.Exchange;

using Cyverex.ServiceManager.Provider.Contracts.Query;

/// <summary>
/// An Exchange path translator.
/// </summary>
public interface IExchangePathTranslator
{
    /// <summary>
    /// Builds the delete reference URI for the specified entity and link paths.
    /// </summary>
    /// <param name="entityPath">The entity path.</param>
    /// <param name="linkPath">The link path.</param>
    /// <returns>The delete reference URI.</returns>
    string BuildDeleteRefPath(IRequestPath entityPath, IRequestPath linkPath);

    /// <summary>
    /// Translates the specified path.
    /// </summary>
    /// <param name="path">The path.</param>
    /// <returns>The translated path.</returns>
    IRequestPath? Translate(IRequestPath path);
}
