using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

using EnsureThat;

using System;

namespace Cyverex.ServiceManager.Configuration.Contracts.Extensions;

public static class ConnectionCredentialExtensions
{
    /// <summary>
    /// Convert a GraphObject to parent type.
    /// </summary>
    /// <param name="graphObject">Graph object.</param>
    /// <returns>Typed object.</returns>
    public static connectionCredential ToCredential(this GraphObject graphObject)
    {
        EnsureArg.IsNotNull(graphObject, nameof(graphObject));

        // Already-typed credentials are returned as they are, without conversion.
        if (graphObject is tokenCredential token)
            return token;
        else if (graphObject is passwordCredential password)
            return password;

        // Untyped objects are classified by the objectType property first, then by which secret
        // property is present.
        var objectType = graphObject.Get("objectType", (string)null);

        // The token check comes before the password check, so an object carrying both a refresh
        // token and a password converts to a token credential.
        if (StringComparer.OrdinalIgnoreCase.Equals(objectType, "cyverex.graph.tokenCredential") ||
            graphObject.Get("refreshToken", (string)null) != null)
            return graphObject.ToDerivedType<tokenCredential>();

        if (StringComparer.OrdinalIgnoreCase.Equals(objectType, "cyverex.graph.passwordCredential") ||
            graphObject.Get("password", (string)null) != null)
            return graphObject.ToDerivedType<passwordCredential>();

        // Null means the object matched neither credential shape; callers must handle it.
        return null;
    }

    /// <summary>
    /// Determine if a graph object is in type <see cref="passwordCredential"/>.
    /// </summary>
    public static bool IsPasswordCredential(this GraphObject graphObject)
    {
        EnsureArg.IsNotNull(graphObject, nameof(graphObject));

        return graphObject is passwordCredential ||
            graphObject.IsObjectType("cyverex.graph.passwordCredential") ||
            graphObject.Get("password", (string)null) != null;
    }

    /// <summary>
    /// Determine if a graph object is in type <see cref="tokenCredential"/>.
    /// </summary>
    public static bool IsTokenCredential(this GraphObject graphObject)
    {
        EnsureArg.IsNotNull(graphObject, nameof(graphObject));

        return graphObject is tokenCredential ||
            graphObject.IsObjectType("cyverex.graph.tokenCredential") ||
            graphObject.Get("refreshToken", (string)null) != null;
    }

    /// <summary>
    /// Returns whether the credential is for connecting to a tenant or for authenticating a
    /// domain administrator.
    /// </summary>
    /// <param name="credential">The credential.</param>
    /// <returns>The credential type.</returns>
    public static credentialType GetCredentialType(this GraphObject credential)
    {
        // Credentials with no type property count as tenant credentials.
        EnsureArg.IsNotNull(credential, (string)null);

        return credential.Get<credentialType>("type", credentialType.azureAD);
    }
}
