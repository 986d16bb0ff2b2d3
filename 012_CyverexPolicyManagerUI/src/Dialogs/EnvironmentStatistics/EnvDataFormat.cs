/*
 * Top-level statistics container pairing an Office section with an AD section; either stays null
 * until assigned.
 */
namespace Cyverex.PolicyManagerUI.Dialogs.EnvironmentStatistics
{
    public class EnvDataFormat
    {
        public EnvDataFormatOffice Office { get; set; }
        public EnvDataFormatAD AD { get; set; }
    }
}
