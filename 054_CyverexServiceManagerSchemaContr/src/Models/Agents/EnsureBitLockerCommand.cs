/*
 * Command named EnsureBitLocker with a single switch, installFeature.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Install BitLocker feature")]
    public class ensureBitLockerCommand : forestAgentCommand
    {
        public ensureBitLockerCommand()
        {
            objectType = "cyverex.graph.ensureBitLockerCommand";
            name = "EnsureBitLocker";
        }

        /// <summary>
        /// Declared as a plain bool rather than bool?, so unlike the optional switches on the
        /// install commands it cannot be left null.
        /// </summary>
        public bool installFeature
        {
            get => GetMember<bool>();
            set => SetMember(value);
        }
    }
}
