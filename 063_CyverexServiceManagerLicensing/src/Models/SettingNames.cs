namespace Cyverex.ServiceManager.Licensing.Models
{
    /// <summary>
    /// Holds fixed setting ids; changing a value breaks the lookup of settings already stored under
    /// the old id.
    /// </summary>
    public class SettingNames
    {
        /// <summary>
        /// Represents state id.
        /// </summary>
        public const string State = "FA750FA8-0A39-478E-99A7-86DB26E3E485";
    }
}
