/*
 * Defines a setting value that holds an activation state, an activation email and a company. Each
 * is read and written through the protected setting base's member storage, and the constructor
 * stamps the object type before any member is set.
 */
namespace Cyverex.ServiceManager.Licensing.Models
{
    using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

    public class stateSettingValue : protectedSettingValue
    {
        public stateSettingValue()
        {
            this.Set("objectType", "cyverex.graph.stateSettingValue", false);
        }

        public activationState state
        {
            get => this.GetMember<activationState>();
            set => this.SetMember(value);
        }

        public string? activationEmail
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }

        public string? company
        {
            get => this.GetMember<string>();
            set => this.SetMember(value);
        }
    }
}
