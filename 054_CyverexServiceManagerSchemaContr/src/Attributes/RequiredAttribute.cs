using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as required.
    /// The user should not be able to create
    /// the object without providing the value,
    /// however the value might be assigned by virtualization.
    /// This and <seealso cref="GeneratedAttribute"/> and <seealso cref="SystemAttribute"/>  are
    /// all different.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class RequiredAttribute : System.ComponentModel.DataAnnotations.RequiredAttribute
    {
        /// <summary>
        /// A required property carrying any of these types is accepted even without a value, since
        /// the user cannot supply one.
        /// </summary>
        private static readonly Type[] NonEditableAttributes = new Type[]
        {
            typeof(SystemAttribute),
            typeof(KeyAttribute),
            typeof(GeneratedAttribute)
        };

        public RequiredAttribute() : base()
        {
        }

        /// <summary>
        /// Overrides the data-annotations check so that non-editable properties pass when empty.
        /// </summary>
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            bool isValid = IsValid(value);
            if (!isValid)
            {
                // check whether property is decorated with Key, Generated and/or System attribute
                if (validationContext.ObjectType.GetProperty(validationContext.MemberName).GetCustomAttributes(true)
                    .Cast<Attribute>().Any(a => NonEditableAttributes.Contains(a.GetType())))
                {
                    isValid = true;
                }
            }

            if (!isValid)
            {
                // Formats the default message of a fresh instance, so a custom ErrorMessage set on
                // this attribute is not used.
                string message = string.Format(new RequiredAttribute().ErrorMessageString, validationContext.MemberName);
                return new ValidationResult(message, new[] { validationContext.MemberName });
            }

            return ValidationResult.Success;
        }
    }
}
