/*
 * Describes a VM size entry as an entity whose four properties, name, cpu, ram and price, are all
 * tagged Computed.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    public class azureVmSize : entity
    {
        [Computed]
        public string name
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
        [Computed]
        public int cpu
        {
            get => GetMember<int>();
            set => SetMember(value);
        }
        /// <summary>
        /// ram is an int with no unit stated in its type.
        /// </summary>
        [Computed]
        public int ram
        {
            get => GetMember<int>();
            set => SetMember(value);
        }
        /// <summary>
        /// price is a string rather than a number, so arithmetic on it needs parsing first.
        /// </summary>
        [Computed]
        public string price
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
    }
}
