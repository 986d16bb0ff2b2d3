using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Attributes
{
    /// <summary>
    /// Decorates a property as encrypted value.
    /// That's mean we don't want store it in any form.
    /// This is better then <see cref="ConfidentialAttribute"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public sealed class EncryptedAttribute : CaFlagsAttribute
    {
    }
}
