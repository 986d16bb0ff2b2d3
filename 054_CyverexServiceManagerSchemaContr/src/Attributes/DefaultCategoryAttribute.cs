using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Defines a default category name and value for a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    internal class DefaultCategoryAttribute : Attribute
    {
        /// <summary>
        /// Setters are private, so values are fixed once the attribute is built.
        /// </summary>
        public string Name { get; private set; }
        public string Value { get; private set; }

        /// <summary>
        /// Internal constructor, so only this assembly can apply the attribute. Several categories
        /// may be set on one class.
        /// </summary>
        internal DefaultCategoryAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
