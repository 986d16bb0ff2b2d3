/*
 * Declares report file formats, csv through xlsx numbered 1 to 5, with undefined as 0.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Reporting
{
    /// <ignore/>
    public enum reportFileFormat
    {
        undefined = 0,
        csv = 1,
        json = 2,
        html = 3,
        pdf = 4,
        xlsx = 5
    }
}
