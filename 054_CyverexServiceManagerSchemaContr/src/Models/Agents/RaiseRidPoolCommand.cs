/*
 * Command named RaiseRidPool with one optional long, ridIncrementValue.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    [DisplayName("Raise and Invalidate AD RID Pool")]
    public class raiseRidPoolCommand : forestAgentCommand
    {
        public raiseRidPoolCommand()
        {
            objectType = "cyverex.graph.raiseRidPoolCommand";
            name = "RaiseRidPool";
        }

        /// <summary>
        /// Nullable, so the command can be sent with no increment at all, which is distinct from an
        /// increment of zero.
        /// </summary>
        public long? ridIncrementValue
        {
            get => GetMember<long?>();
            set => SetMember(value);
        }
    }
}
