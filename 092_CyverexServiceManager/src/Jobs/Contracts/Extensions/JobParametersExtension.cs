using System.Linq.Expressions;
using System.Reflection;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Contracts.Models;
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Jobs.Contracts.Extensions
{
	public static class JobParametersExtension
    {
        /// <summary>
        /// Helper method for setting first level property of jobs action configuration object. 
        /// Property expression (lambda) is strongly typed and can be used only for first level properties.
        /// </summary>
        /// <typeparam name="TAction">Job action configuration</typeparam>
        /// <param name="jobParams">Job (rule) parameter object</param>
        /// <param name="memberLamda">Property expression independent of action type. Use "A => A.MyProperty" patter instead "(A as MyActionConfig).MyProperty"</param>
        /// <param name="value">Value to set</param>
        public static void SetActionValue<TAction>(this ruleParameters jobParams, Expression<System.Func<TAction, object>> memberLamda, object value)
            where TAction : actionConfig
        {
            // A lambda like "A => A.Flag" on a value-type property has a Convert (UnaryExpression)
            // wrapped around the member access because the result is boxed to object, so that is
            // unwrapped first. Otherwise the body is taken as a plain member access.
            if ((memberLamda.Body as UnaryExpression)?.Operand is not MemberExpression member)
            {
                member = memberLamda.Body as MemberExpression;
            }

            // Expressions that are not a single member access are ignored silently and nothing is
            // set.
            if (member != null)
            {
                // A member that is a field instead of a property leaves propInfo null, and the
                // next line then throws.
                var propInfo = member.Member as PropertyInfo;
                // The key is only the bare property name, so two action types sharing that
                // property name write the same parameter.
                jobParams.Set(propInfo.Name, value);
            }
        }

        /// <summary>
        /// Sets action configuration value using the full name of the action type as prefix of the property name.
        /// </summary>
        /// <typeparam name="TAction">Job action configuration</typeparam>
        /// <param name="jobParams">Job (rule) parameter object</param>
        /// <param name="memberLamda">Property expression independent of action type. Use "A => A.MyProperty" patter instead "(A as MyActionConfig).MyProperty"</param>
        /// <param name="value">Value to set</param>
        public static void SetFullActionValue<TAction>(this ruleParameters jobParams, Expression<System.Func<TAction, object>> memberLamda, object value)
            where TAction : actionConfig
        {
            if ((memberLamda.Body as UnaryExpression)?.Operand is not MemberExpression member)
            {
                member = memberLamda.Body as MemberExpression;
            }

            if (member != null)
            {
                var propInfo = member.Member as PropertyInfo;
                // Use full name with class reference
                var fullName = $"{typeof(TAction).FullName}.{propInfo.Name}";
                jobParams.Set(fullName, value);
            }
        }

        /// <summary>
        /// Sets disabled flag for Job action
        /// </summary>
        /// <typeparam name="TAction">Job action configuration</typeparam>
        public static void DisableAction<TAction>(this ruleParameters jobParams)
            where TAction : actionConfig
        {
            // Uses the same "FullName.property" key format as SetFullActionValue, so the flag
            // applies only to this action type.
            var disabled = typeof(TAction).FullName + "." + nameof(actionConfig.disabled);
            jobParams.Set(disabled, true);
        }

        /// <summary>
        /// Non-generic form for when the action type is only known at run time. The type should
        /// derive from actionConfig, although nothing here checks it.
        /// </summary>
        public static void DisableAction(this ruleParameters jobParams, System.Type actionType)
        {
            var disabled = actionType.FullName + "." + nameof(actionConfig.disabled);
            jobParams.Set(disabled, true);
        }
    }
}
