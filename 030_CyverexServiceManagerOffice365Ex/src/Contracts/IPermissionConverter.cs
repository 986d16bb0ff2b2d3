namespace Cyverex.ServiceManager.Office365.Exchange.Contracts;

using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Exchange;

/// <summary>
/// Converts mailbox permission data into a suitable format for use with Exchange Online.
/// </summary>
public interface IPermissionConverter
{
    /// <summary>
    /// Convert a mailbox permission <see cref="GraphObject"/> to the format required by the adapter.
    /// </summary>
    /// <param name="graphPerms">The input data.</param>
    /// <returns>The converted data.</returns>
    MailboxPermission ConvertMbxPermissions(GraphObject graphPerms);

    /// <summary>
    /// Convert a mailbox permission <see cref="exchangePermissionEntry"/> to the format required by the adapter.
    /// </summary>
    /// <param name="fullAccessEntry">The input data.</param>
    /// <returns>The converted data.</returns>
    MailboxPermission ConvertFullAccessPermissions(exchangePermissionEntry fullAccessEntry);

    /// <summary>
    /// Convert a recipeint permission <see cref="GraphObject"/> to the format required by the adapter.
    /// </summary>
    /// <param name="graphPerms">The input data.</param>
    /// <returns>The converted data.</returns>
    RecipientPermission ConvertRecipientPermissions(GraphObject graphPerms);

    /// <summary>
    /// Converts send-on-behalf permissions to a single string; useNames chooses whether entries are
    /// written as names rather than ids, and the tenant id scopes how they are resolved.
    /// </summary>
    string ConvertOnBehalfPermissions(string tenantId, GraphObject graphPerms, bool useNames);
}
