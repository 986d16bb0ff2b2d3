/*
 * Command carrying one controller password plus account and password pairs for other controllers.
 */
using Newtonsoft.Json;
using System.Net.Mail;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class PasswordResetCommand : AgentCommand
    {
        public string controllerPassword { get; set; }

        public AccountPassword[] otherControllersPasswords { get; set; }
    }
}
