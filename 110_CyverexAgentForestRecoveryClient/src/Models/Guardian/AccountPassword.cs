/*
 * Pairs an account name with its password as plain strings.
 */
using Newtonsoft.Json;

namespace Cyverex.Agent.ForestRecovery.Client.Models.Guardian
{
    public class AccountPassword
    {
        public string accountName { get; set; }
        public string password { get; set; }
    }
}
