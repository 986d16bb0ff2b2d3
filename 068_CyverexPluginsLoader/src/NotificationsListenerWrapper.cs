/*
 * Adapts either listener interface to IPluginMonitorListener2 and keeps notification failures away
 * from the caller. Each constructor sets only one of the two listener fields. Configuration
 * updates therefore reach only an IPluginMonitorListener, while plugin and update-operation
 * notifications reach only an IPluginMonitorListener2; a call meant for the other kind completes
 * without doing anything. Any exception the listener throws is logged through the given logger and
 * not propagated.
 */
using System;
using System.Threading.Tasks;
using Cyverex.Plugins.Common;
using log4net;

namespace Cyverex.Plugins.Loader
{
    internal class NotificationsListenerWrapper : IPluginMonitorListener2
    {
        private readonly IPluginMonitorListener _listener;
        private readonly IPluginMonitorListener2 _listener2;
        private readonly ILog _logger;

        public NotificationsListenerWrapper(IPluginMonitorListener listener, ILog logger)
        {
            _listener = listener;
            _logger = logger;
        }

        public NotificationsListenerWrapper(IPluginMonitorListener2 listener, ILog logger)
        {
            _listener2 = listener;
            _logger = logger;
        }

        /// <summary>
        /// Not part of IPluginMonitorListener2; it forwards only when the wrapper was built from an
        /// IPluginMonitorListener.
        /// </summary>
        public async Task OnConfigurationUpdateAsync(IConfigurationUpdateData data)
        {
            if (_listener != null)
            {
                try
                {
                    await _listener.OnConfigurationUpdateAsync(data);
                }
                catch (Exception exn)
                {
                    _logger.Error("Failed notifying about ConfigurationUpdate", exn);
                }
            }
        }

        public async Task OnPluginUpdatedAsync(string name, PluginUpdateKind kind, PluginDescription description)
        {
            if (_listener2 != null)
            {
                try
                {
                    await _listener2.OnPluginUpdatedAsync(name, kind, description);
                }
                catch (Exception exn)
                {
                    // The plugin name is put in the message so the log shows which plugin's
                    // notification failed.
                    _logger.Error("Failed notifying about plugin '" + name + "' update", exn);
                }
            }
        }

        public async Task OnUpdateOperation(string plugin, updateOperationKind kind, string details = null)
        {
            if (_listener2 != null)
            {
                try
                {
                    await _listener2.OnUpdateOperation(plugin, kind, details);
                }
                catch (Exception exn)
                {
                    // Both the operation kind and details are logged, since the plugin name is
                    // not.
                    _logger.Error($"Failed notifying about Update operation. Operation = {kind}, Details = {details}", exn);
                }
            }
        }
    }
}
