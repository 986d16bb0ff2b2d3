using log4net;
using MsGpo.Reporting.Settings.Interfaces;

namespace MsGpo.Reporting
{
    /// <summary>
    /// Base of the extensions that read their settings from a GPO themselves. The context is the
    /// reporting library's GPOContext, bound at run time.
    /// </summary>
    public abstract class GPOExtension : ISettingBuilder
    {
        public abstract void Initialize(object context, ILog logger);

        /// <summary>
        /// The folder of the GPO side (Machine or User) the context stands for.
        /// </summary>
        protected static string GetSysvolPath(dynamic context)
        {
            return (string)context.GetSysvolPath();
        }

        /// <summary>
        /// The domain controller the context reads from.
        /// </summary>
        protected static string GetServerName(dynamic context)
        {
            return (string)context.GetDSContext().ServerName;
        }
    }

    /// <summary>
    /// One extension entry of a GPO side: the extension's settings under the name it is shown with.
    /// Error holds the errors of the extension (none for the ones read here).
    /// </summary>
    public class GPOExtensionData
    {
        public string Name { get; set; }

        public GPOExtension Extension { get; set; }

        public object[] Error { get; set; }
    }
}
