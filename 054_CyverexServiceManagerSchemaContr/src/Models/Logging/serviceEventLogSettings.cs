/*
 * Declares serviceEventLogSettings, which adds nothing to componentEventLogSettings.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Logging
{
    public class serviceEventLogSettings : componentEventLogSettings
    {
        public serviceEventLogSettings() : base()
        {
        }
    }
}
