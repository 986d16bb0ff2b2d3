/*
 * Checks that a string property on a graph object is non-empty and reports an empty-value message
 * through the job context, naming the property by its display name. One variant only reports and
 * returns a flag, while another reports and then throws BadRequestException. The mode-aware entry
 * point picks between them by whether the context is in verification mode. Passing severity
 * Successful suppresses the report in each path.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.ForestRecovery.Contracts;
using Cyverex.ServiceManager.Jobs.Contracts;
using Cyverex.ServiceManager.Resources;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using log4net;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.ForestRecovery
{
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

        public Task<bool> CheckStringValueAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.Error)
        {
            var value = target.Get<string>(propName);
            return CheckStringValueAsync(target, propName, value, context, severity);
        }

        /// <summary>
        /// Returns true for any non-empty value, and both null and empty fail. The value is passed
        /// in, which lets callers check a value that is not read from target.
        /// </summary>
        public async Task<bool> CheckStringValueAsync(GraphObject target, string propName, string? value, IJobActionContext context, severity severity = severity.Error)
        {
            if (!string.IsNullOrEmpty(value))
            {
                return true;
            }

            if (severity != severity.Successful)
            {
                await context.ReportModeMessageAsync(severity, target, Errors.Forest_EmptyValue, GetPropertyName(target, propName));
            }

            return false;
        }

        /// <summary>
        /// The exception is thrown whatever the severity; severity only decides whether the message
        /// is also reported first.
        /// </summary>
        public async Task CheckStringValueAndThrowAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.Error)
        {
            var value = target.Get<string>(propName);
            if (string.IsNullOrEmpty(value))
            {
                var message = Errors.Forest_EmptyValue.SafeFormat(GetPropertyName(target, propName));

                if (severity != severity.Successful)
                {
                    await context.ReportModeMessageAsync(severity, target, message);
                }

                throw new BadRequestException(message);
            }
        }

        /// <summary>
        /// In verification mode an empty value is reported and work continues; otherwise it throws.
        /// The Boolean from the reporting path is not surfaced through the returned Task.
        /// </summary>
        public Task CheckStringValueModeAwareAsync(GraphObject target, string propName, IJobActionContext context, severity severity = severity.Error)
        {
            if (context.Verification)
            {
                return this.CheckStringValueAsync(target, propName, context, severity);
            }
            return CheckStringValueAndThrowAsync(target, propName, context, severity);
        }

        /// <summary>
        /// Uses the annotated display name for the object's type when one exists, and otherwise a
        /// beautified form of the raw property name.
        /// </summary>
        public string GetPropertyName(GraphObject target, string propName)
        {
            return annotationHelper.GetDisplayName(target.GetObjectType(), propName) ?? Cyverex.ServiceManager.Schema.Contracts.Constants.DisplayNameHelper.Beautify(propName, false);
        }
    }
}
