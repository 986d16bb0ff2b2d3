namespace Cyverex.ServiceManager.Schema.Contracts.Models
{
    /// <summary>
    /// contains info about a license file
    /// </summary>
    public class licenseFile : fileMediaObject
    {
        /// <summary>
        /// constructor
        /// </summary>
        public licenseFile()
        {
        }
    }
}
