/*
 * Holds one status entry (an id, API name, scope and app status) and turns its status value into
 * display text taken from the project's resource strings.
 */
using Cyverex.PolicyManager.Common.Model;

namespace Cyverex.PolicyManagerUI.CmdLetsUI.ViewModels
{
    public class SpStatusNode
    {
        public string Id { get; set; }

        public string APIName { get; set; }

        public string Scope { get; set; }

        public SpAppStatus Status { get; set; }

        /// <summary>
        /// Computed from Status on every read and has no setter, so setting Status is the only way
        /// to change this text.
        /// </summary>
        public string StatusString
        {
            get
            {
                switch (Status)
                {
                    case SpAppStatus.NotActive: 
                        return Properties.Resources.StatusSpAppNotActive;

                    case SpAppStatus.NotConfigured: 
                        return Properties.Resources.StatusSpAppNotConfigured;

                    case SpAppStatus.Configured: 
                        return Properties.Resources.StatusSpAppConfigured;

                    case SpAppStatus.InvalidCertificate:
                        return Properties.Resources.StatusSpAppInvalidCertificate;

                    default: 
                        return Properties.Resources.StatusSpAppConfigured;
                }
            }
        }
    }
}
