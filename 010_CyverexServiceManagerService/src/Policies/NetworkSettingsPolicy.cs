/*
 * A management policy that checks and serves requests for network settings and certificates.
 * Before an update to the network settings it validates the public host name, the proxy settings
 * and the HTTP client timeout. After the update it asks the network settings service to
 * reconfigure. Certificate entities cannot be updated directly. They are read, searched, bound and
 * unbound through the certificate service, and the generateCertificate action creates one, can
 * bind it, and can trigger a service restart. The subject parameter in the action annotations gets
 * the machine's host name as its default.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Policy.Contracts;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Schema;
using Cyverex.ServiceManager.Service.Configuration.Contracts;
using Cyverex.ServiceManager.Service.Contracts;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Service.Policies;

/// <summary>
/// Each handled request gets this policy's id through SetHandlerId. Requests it does not match pass
/// through unchanged.
/// </summary>
public sealed class NetworkSettingsPolicy : Cyverex.ServiceManager.Policy.Contracts.Policy
{
    private readonly IEdmEntityType networkSettingType;
    private readonly IEdmEntityType componentSettingType;
    private readonly IEdmEntityType certificateType;
    private readonly IEdmNavigationProperty assignedCertProp;
    private readonly IEdmNavigationProperty certificatesProp;
    private readonly IAnnotationHelper annotationHelper;
    private readonly ICertificateService certificateService;
    private readonly IDnsClientService dnsClientService;
    private readonly INetworkSettingsService networkSettingsService;
    private readonly IRuntimeQuery runtimeQuery;
    private readonly ISystemEnvironment systemEnvironment;
    private readonly IRequestService requestService;

    /// <summary>
    /// All schema types and navigation properties are resolved once here, and later requests are
    /// matched by comparing references against them.
    /// </summary>
    public NetworkSettingsPolicy(
        ILog logger,
        ISchema schema,
        ICertificateService certificateService,
        INetworkSettingsService networkSettingsService,
        IRuntimeQuery runtimeQuery,
        IRequestService requestService,
        ISystemEnvironment systemEnvironment,
        IDnsClientService dnsClientService,
        IAnnotationHelper annotationHelper) : base(logger, PolicyType.Management, BuiltinPolicyId.NetworkSettings)
    {
        this.annotationHelper = annotationHelper;
        this.certificateService = certificateService;
        this.dnsClientService = dnsClientService;
        this.networkSettingsService = networkSettingsService;
        this.runtimeQuery = runtimeQuery;
        this.systemEnvironment = systemEnvironment;
        this.requestService = requestService;
        this.componentSettingType = schema.GetEntityType("cyverex.graph.componentSettings");
        this.networkSettingType = schema.GetEntityType("cyverex.graph.networkSettings");
        this.certificateType = schema.GetEntityType("cyverex.graph.certificate");
        this.assignedCertProp = schema.GetNavigationProperty(networkSettingType, "assignedCertficate");
        this.certificatesProp = schema.GetNavigationProperty(networkSettingType, "certificates");
    }

    /// <summary>
    /// Updates are checked first. An update to a certificate fails, and an update to network
    /// settings is validated property by property. Link requests are handled only when they target
    /// certificates.
    /// </summary>
    public async override Task PreModifyAsync(ModifyRequest request)
    {
        if (request is UpdateEntityRequest update)
        {
            if (IsCertificatesRequest(request))
            {
                throw new NotAllowedException(Errors.Provider_ModifyNotAllowed, request.EntityType?.Name);
            }
            else if (IsNetSettingsRequest(request))
            {
                GraphObject entity = update.Item;

                // IsValueSet limits checks to properties present in this update, so partial
                // updates skip validation of untouched fields.
                if (entity.IsValueSet("publicHostName"))
                {
                    string hostName = entity.Get<string>("publicHostName")!;

                    // The public host name also rejects loopback names. The proxy address below
                    // allows them.
                    await ValidateHostNameAsync(
                        hostName,
                        GetPropertyName("cyverex.graph.networkSettings", "publicHostName"), true);
                }

                if (entity.IsValueSet("httpProxySettings"))
                {
                    proxySettings settings = entity.Get<proxySettings>("httpProxySettings")!;
                    // A null proxy settings object counts as disabled, so only the call to
                    // CheckProxyAsync runs for it.
                    bool enabled = settings?.enabled ?? false;

                    if (enabled)
                    {
                        await ValidateHostNameAsync(
                            settings.address,
                            GetPropertyName("cyverex.graph.proxySettings", "address"), false);

                        // The port must fall in the TCP range 1 to 65535. For example, port 0 or
                        // 70000 is rejected and port 8080 passes.
                        if (settings.port < 1 || settings.port > 65535)
                        {
                            throw new BadRequestException(Errors.Network_InvalidPortNumber.SafeFormat(
                                GetPropertyName("cyverex.graph.proxySettings", "port")));
                        }
                    }

                    // This is called whether or not the proxy is enabled.
                    await networkSettingsService.CheckProxyAsync(settings);
                }

                if (entity.IsValueSet("httpClientTimeout"))
                {
                    object timeout = entity.Get("httpClientTimeout")!;
                    // Valid values are integers from 0 to 600 inclusive.
                    ValidateTimeout("httpClientTimeout", timeout, 0, 600);
                }
            }
        }
        else if (request is LinkRequest link && IsCertificatesRequest(request))
        {
            // Only the assigned-certificate link is handled here. Other links to certificates
            // continue without a handler id.
            if (link.Property == assignedCertProp)
            {
                // Deleting the link, or setting it with no path, removes the current binding.
                if (link is DeleteLinkRequest || link.LinkPath == null)
                {
                    certificateService.DeleteBinding();
                }
                else
                {
                    // The thumbprint is the last key in the link path that belongs to the
                    // certificate type. No key, or no matching certificate, gives NotFound before
                    // any binding changes.
                    string thumbprint = PathExtension.LastKeyByType(link.LinkPath, certificateType);

                    if (string.IsNullOrEmpty(thumbprint))
                    {
                        throw new NotFoundException();
                    }

                    var certificate = certificateService.GetCertificate(thumbprint);

                    if (certificate == null)
                    {
                        throw new NotFoundException();
                    }

                    certificateService.BindCertificate(certificate);
                }

                request.SetHandlerId(Id);
            }
        }
    }

    /// <summary>
    /// Reconfiguration follows only entity updates to network settings. Certificate link changes
    /// and actions do not trigger it.
    /// </summary>
    public async override Task PostModifyAsync(ModifyRequest request)
    {
        if (IsNetSettingsRequest(request) && request is UpdateEntityRequest)
        {
            await networkSettingsService.ReconfigureAsync();
        }
    }

    public async override Task PreExecuteAsync(ActionRequest request)
    {
        if (request.IsMatch("generateCertificate", networkSettingType))
        {
            // Values are trimmed before the emptiness checks, so a name or subject made only of
            // whitespace is rejected.
            string? friendlyName = request.GetParameter<string>("friendlyName", null)?.Trim();
            string? subject = request.GetParameter<string>("subject", null)?.Trim();
            bool bind = request.GetParameter("bind", false);
            bool restart = request.GetParameter("restartService", false);

            if (string.IsNullOrEmpty(friendlyName))
            {
                throw new BadRequestException(Errors.Network_CertificateNameInvalid);
            }

            if (string.IsNullOrEmpty(subject))
            {
                throw new BadRequestException(Errors.Network_CertificateSubjectInvalid);
            }

            // The certificate is created in the personal ("My") store.
            var created = certificateService.GenerateCertificate(subject, friendlyName, System.Security.Cryptography.X509Certificates.StoreName.My.ToString());

            if (bind)
            {
                certificateService.BindCertificate(created);
            }

            // A restart is requested only when the new certificate was also bound.
            // restartService=true without bind=true is ignored.
            if (restart && bind)
            {
                // The restart is sent as a restartService action on the service settings path,
                // through the request service, instead of being carried out here.
                await requestService.ExecuteActionAsync(GraphPath.Build(
                    GraphPath.ServiceSettings,
                    "cyverex.graph.restartService"));
            }

            // The generated certificate becomes the action's result.
            request.SetResult(created);
            request.SetHandlerId(Id);
        }
    }

    public override Task PostExecuteAsync(ActionRequest request)
    {
        // This runs only when the effectiveActionAnnotations result is a sequence of
        // effectiveAnnotation. Any other result is left alone.
        if (request.IsMatch("effectiveActionAnnotations", networkSettingType) && 
            request.GetResponse().Result is
            IEnumerable<effectiveAnnotation> annotations)
        {
            // inject the generateCertificate-action subject's parameter default value.
            var generateCertAnn = annotations.GetOperationAnnotation("cyverex.graph.generateCertificate");

            var parameters = generateCertAnn?
                .Get<IEnumerable<GraphObject>>(Schema.Contracts.Constants.ShortTerms.ActionParameters, null);

            if (parameters != null && parameters.Any())
            {
                // The parameter name is matched without regard to case. If there is no subject
                // parameter, nothing is changed.
                GraphObject? subjectParam = parameters.FirstOrDefault(
                    a => a.GetName().Equals("subject", StringComparison.OrdinalIgnoreCase));

                subjectParam?.Set("defaultValue", systemEnvironment.HostName, false);
            }
        }

        return Task.CompletedTask;
    }

    public override Task PreGetAsync(GetObjectRequest request)
    {
        if (IsCertificatesRequest(request))
        {
            // A navigation to the assigned certificate returns the bound certificate. Any other
            // certificate read is resolved by the thumbprint key in the request path. Both paths
            // give NotFound when nothing matches.
            if ((request as GetNavigationRequest)?.Property == assignedCertProp)
            {
                GraphObject certificate = certificateService.GetCurrentCertificate();

                if (certificate == null)
                {
                    throw new NotFoundException();
                }

                request.SetResult(certificate);
                request.SetHandlerId(Id);
            }
            else
            {
                string thumbprint = PathExtension.LastKeyByType(request.Path, certificateType);

                if (string.IsNullOrEmpty(thumbprint))
                {
                    throw new NotFoundException();
                }

                GraphObject certificate = certificateService.GetCertificate(thumbprint);

                if (certificate == null)
                {
                    throw new NotFoundException();
                }

                request.SetResult(certificate);
                request.SetHandlerId(Id);
            }
        }

        return Task.CompletedTask;
    }

    public override Task PreSearchAsync(SearchRequest request)
    {
        // Searching the certificates collection fetches every certificate from the certificate
        // service. runtimeQuery.Apply then receives them together with the request.
        if (request is SearchNavigationRequest search && search.Property == certificatesProp)
        {
            var objects = certificateService.GetCertificates();
            runtimeQuery.Apply(objects, request);
            request.SetHandlerId(Id);
        }

        return Task.CompletedTask;
    }

    private bool IsNetSettingsRequest(Request request)
    {
        // The componentSettings type counts as network settings only when the last key equals this
        // fixed id. The networkSettings type always matches.
        return (request.EntityType == componentSettingType && request.Path.LastKey.IsIdEqual("88C035A4-0E02-498C-9118-C9689B2F3E83")) ||
            request.EntityType == networkSettingType;
    }

    private bool IsCertificatesRequest(Request request)
    {
        return request.EntityType == certificateType;
    }

    /// <summary>
    /// The value must be boxed as an int and lie within the bounds. For example, 601, -1 and the
    /// string "30" are all rejected with the same message, while 0 and 600 pass.
    /// </summary>
    private void ValidateTimeout(string propName, object value, int minValue, int maxValue)
    {
        if (value is not int timeout)
        {
            throw new BadRequestException(Errors.Network_InvalidTimeoutValue.SafeFormat(
                GetPropertyName("cyverex.graph.networkSettings", propName), minValue, maxValue));
        }
        else if (timeout < minValue || timeout > maxValue)
        {
            throw new BadRequestException(Errors.Network_InvalidTimeoutValue.SafeFormat(
                GetPropertyName("cyverex.graph.networkSettings", propName), minValue, maxValue));
        }
    }

    private string GetPropertyName(string type, string propName)
    {
        // The schema display name is used when one exists. Otherwise the raw property name is
        // beautified for the error text.
        return (annotationHelper.GetDisplayName(type, propName) ?? Schema.Contracts.Constants.DisplayNameHelper.Beautify(propName, false))!;
    }


    /// <summary>
    /// Checks run in order: empty, optional loopback, then the name checks. An IP literal parses
    /// and skips DNS. A name such as "server01" must pass Uri.CheckHostName and then resolve to at
    /// least one DNS result. A null or empty DNS result fails with the unable-to-resolve message.
    /// </summary>
    private async Task ValidateHostNameAsync(string hostName, string propertyName, bool checkLoopback)
    {
        if (string.IsNullOrEmpty(hostName) ||
           (checkLoopback && hostName.IsLoopBackAddress()))
        {
            throw new BadRequestException(Errors.Network_InvalidHostName.SafeFormat(propertyName));
        }

        if (!System.Net.IPAddress.TryParse(hostName, out _))
        {
            if (Uri.CheckHostName(hostName) == UriHostNameType.Unknown)
            {
                throw new BadRequestException(Errors.Network_InvalidHostName.SafeFormat(propertyName));
            }

            var result = await dnsClientService.ResolveAsync(hostName);

            if (result == null || !result.Any())
            {
                throw new BadRequestException(Errors.Network_UnableResolveHostName.SafeFormat(propertyName));
            }
        }
    }
}
