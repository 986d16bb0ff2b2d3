/*
 * Checks that string properties of a graph object are not empty and reports failures through the
 * job action context. The plain check reports and returns false. The throwing check reports and
 * then raises BadRequestException. The mode-aware check picks between them based on
 * context.Verification. Failure messages name the property by the display name that
 * GetPropertyName resolves.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;

namespace Cyverex.ServiceManager.Jobs;

public class PropertyValidator : IPropertyValidator
{
    protected readonly ILog logger;
    protected readonly ISchema schema;
    protected readonly IAnnotationHelper annotationHelper;

    public PropertyValidator(ILog logger, ISchema schema, IAnnotationHelper annotationHelper)
    {
        this.logger = logger;
        this.schema = schema;
        this.annotationHelper = annotationHelper;
    }

    public Task<bool> CheckStringValueAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.critical)
    {
        var value = target.Get<string>(propName);

        return CheckStringValueAsync(target, propName, value, context, severity);
    }

    /// <summary>
    /// Null and empty both fail. A whitespace-only string passes, because only IsNullOrEmpty is
    /// tested.
    /// </summary>
    public async Task<bool> CheckStringValueAsync(GraphObject target, string propName, string value, IJobActionContext context, severity severity = severity.critical)
    {
        if (!string.IsNullOrEmpty(value))
            return true;
        else
        {
            // With severity none the check still fails, but no message is reported.
            if (severity != severity.none)
                await context.ReportModeMessageAsync(severity, target, Errors.Job_Property_EmptyValue, GetPropertyName(target, propName));
            return false;
        }
    }

    public async Task CheckStringValueAndThrowAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.critical)
    {
        if (string.IsNullOrEmpty(target.Get<string>(propName)))
        {
            // The message is formatted once here, so the reported text and the exception text are
            // identical.
            var errMsg = Errors.Job_Property_EmptyValue.SafeFormat(GetPropertyName(target, propName));
            
            if (severity != severity.none)
                await context.ReportModeMessageAsync(severity, target: target, message: errMsg);

            throw new BadRequestException(errMsg);
        }
    }

    /// <summary>
    /// In verification mode a missing value is only reported and the run continues. Otherwise the
    /// call throws and stops the action. The bool result of the plain check is dropped here.
    /// </summary>
    public Task CheckStringValueModeAwareAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.critical)
    {
        if (context.Verification)
            return CheckStringValueAsync(target, propName, context, severity: severity);
        else
            return CheckStringValueAndThrowAsync(target, propName, context, severity: severity);
    }

    public string GetPropertyName(GraphObject target, string propName)
    {
        var attrName = annotationHelper.GetDisplayName(target.GetObjectType(), propName);
        // When the annotation gives no display name for this object type, it falls back to a
        // beautified form of the raw property name.
        return attrName ?? DisplayNameHelper.Beautify(propName);
    }
}
