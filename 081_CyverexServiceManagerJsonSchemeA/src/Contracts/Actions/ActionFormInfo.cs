using Cyverex.ServiceManager.Schema.Contracts.Models.Queries;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Actions;

/// <summary>
///     Form info [json]
/// </summary>
/// <param name="Title">Form title</param>
/// <param name="Description">Form description</param>
/// <param name="OkText">Button ok text</param>
/// <param name="CancelText">Button cancel text</param>
/// <param name="OkRedirectUrl">Redirect url after succesful operation</param>
/// <param name="Parameters">Action parameters</param>
#pragma warning disable CA2227
public record ActionFormInfo(string Title, string Description, string OkText, string CancelText, string OkRedirectUrl,
    OperationParamAnnotation[] Parameters);
#pragma warning restore CA2227
