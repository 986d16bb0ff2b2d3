using log4net;

namespace MsGpo.Reporting.Settings.Interfaces
{
    /// <summary>
    /// An extension that builds its settings from a GPO context.
    /// </summary>
    public interface ISettingBuilder
    {
        void Initialize(object context, ILog logger);
    }
}
