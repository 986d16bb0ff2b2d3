using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Backup.Models
{
    /// <summary>
    /// The password profile sent with a user that restore creates.
    /// </summary>
    public class PasswordProfile : GraphObject
    {
        public string password
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
    }
}
