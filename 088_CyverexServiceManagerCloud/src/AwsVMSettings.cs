/*
 * Adds a list of allowed relay VM sizes to the shared VM settings.
 */
using System.Web;

namespace Cyverex.ServiceManager.Cloud
{
    internal class AwsVMSettings : VMSettings
    {
        public string[] relayVMSizes { get; set; }
    }
}
