using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property that contains one or more urls.
    /// The urls should be surrounded with curly brackets/braces
    /// If this attribute is set the <see cref="SystemAttribute"/>
    /// is also set by it's own logic. The format is as follows:
    /// if the property is single-valued then the value will be either "" or a string
    /// starting with "{" and ending with "}". If the property is multi-valued then
    /// the value will be either [] or an array of 1 or more string items each starting
    /// with "{" and ending with "}". An implication is that parsing of the string
    /// can be done as follows:
    /// 1) if the value[0] == '{' then the value is single-valued &amp; non-empty
    /// 2) if the value[0] == '[' then the value is multi-valued &amp; can be empty or non-empty
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = true)]
    public sealed class UrlAttribute : CaFlagsAttribute
    {
    }
}
