/*
 * A graph object carrying an error message, code and type, with a one-line text form.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    public class executionError : GraphObject
    {
        public string? message { get => GetMember<string>(); set => SetMember(value); }

        public string? code { get => GetMember<string>(); set => SetMember(value); }

        [System]
        public string? type { get => GetMember<string>(); set => SetMember(value); }

        /// <summary>
        /// Message "Timeout", code "408" and type "http" give "Timeout Code:408 Type:http"; a null
        /// member prints as empty text.
        /// </summary>
        public override string ToString()
        {
            return $"{message} Code:{code} Type:{type}";
        }
    }
}
