/*
 * AD statistics shape: Domains maps a string key to a licensed flag and a count, and Total is a
 * separate value that nothing here derives from the entries.
 */
using System.Collections.Generic;

namespace Cyverex.PolicyManagerUI.Dialogs.EnvironmentStatistics
{
    public class EnvDataFormatADDomains
    {
        public bool IsLicensed { get; set; }
        public int Count { get; set; }
    }

    public class EnvDataFormatAD
    {
        public Dictionary<string, EnvDataFormatADDomains> Domains { get; set; }
        public int Total { get; set; }
    }
}
