/*
 * Settings entry naming a policy by Id and Name, with a Disabled flag.
 */
using System;

namespace Cyverex.ServiceManager.Policy.Contracts
{
    public class PolicyDefinition
    {
        public Guid Id { get; set; }

        public bool Disabled { get; set; }

        public string Name { get; set; }
    }
}
