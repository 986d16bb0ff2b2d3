/*
 * Builds AwsConnection objects from a raw access key and secret, from a stored credential record,
 * or from a managed subscription found by id. The subscription path runs GetSubscriptionAsync,
 * which queries managed subscriptions with their credentials expanded. The credential is then
 * dispatched on its objectType to pick two fields, and CreateAsync wraps those in a connection.
 * The only shared state is the injected request service.
 */
using Errors = Cyverex.ServiceManager.Resources.Errors;

using log4net;

using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Cloud.AWS;

internal class AwsResourcesClientFactory : IAwsResourcesClientFactory
{
    private readonly ILog logger;
    private readonly IRequestService requestService;

    public AwsResourcesClientFactory(IRequestService requestService, ILog logger)
    {
        this.requestService = requestService;

        this.logger = logger;
    }

    public Task<AwsConnection> CreateClientAsync(string accessKey, string secret)
    {
        EnsureThat.EnsureArg.IsNotNull(accessKey);
        EnsureThat.EnsureArg.IsNotNull(secret);

        return CreateAsync(accessKey, secret);
    }

    public Task<AwsConnection> CreateClientAsync(connectionCredential credential)
    {
        EnsureThat.EnsureArg.IsNotNull(credential);

        // For token credentials, the name serves as the access key and the refresh token as the
        // secret.
        if (credential.objectType == "cyverex.graph.tokenCredential")
        {
            var tokenCredential = credential.ToDerivedType<tokenCredential>();

            return CreateClientAsync(tokenCredential.name, tokenCredential.refreshToken);
        }

        if (credential.objectType == "cyverex.graph.passwordCredential")
        {
            var passwordCredential = credential.ToDerivedType<passwordCredential>();

            return CreateClientAsync(passwordCredential.name, passwordCredential.password);
        }

        // Any other objectType value, including one not set, ends here.
        throw new NotSupportedException();
    }

    public async Task<AwsConnection> CreateSubscriptionClientAsync(cloudSubscription subscription)
    {
        // A subscription loaded without its credentials expanded fails this check before any
        // dispatch.
        EnsureThat.EnsureArg.IsNotNull(subscription.credentials);

        var client = await CreateClientAsync(subscription.credentials);

        return client;
    }

    public async Task<AwsConnection> CreateSubscriptionClientAsync(string subscriptionId)
    {
        var subscription = await GetSubscriptionAsync(subscriptionId);

        return await CreateSubscriptionClientAsync(subscription);
    }

    private async Task<cloudSubscription> GetSubscriptionAsync(string id)
    {
        // Single quotes are doubled so the id stays inside the quoted filter literal; for example,
        // o'b becomes o''b.
        var escapedId = id?.Replace("'", "''");
        // The filter matches either the record id or the subscriptionId field, so callers may pass
        // either: id eq 'x' or subscriptionId eq 'x'.
        var filter = $"{nameof(id)} eq '{escapedId}' or {nameof(cloudSubscription.subscriptionId)} eq '{escapedId}'";

        // Credentials are expanded because CreateSubscriptionClientAsync reads them next; only the
        // first match is returned.
        var account = await requestService.SearchFirstAsync<cloudSubscription>(GraphPath.ManagedSubscriptions,
                                                                       options:
                                                                       new QueryOption[]
                                                                       {
                                                                           new FilterOption(filter),
                                                                           new ExpandOption(nameof(cloudSubscription.credentials))
                                                                       });

        if (account == null)
        {
            throw new NotFoundException(Errors.Aws_AccountNotFound, id);
        }

        return account;
    }

    private Task<AwsConnection> CreateAsync(string accessKey, string secret)
    {
        // No network call is made; the returned task is already complete.
        return Task.FromResult(new AwsConnection(accessKey, secret));
    }
}
