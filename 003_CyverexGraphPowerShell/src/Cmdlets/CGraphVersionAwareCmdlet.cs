using System;
using System.Management.Automation;

using Cyverex.Graph.Client.Requests;
using Cyverex.Graph.Common.Environment;
using Cyverex.Graph.PowerShell.Configuration;
using Cyverex.Graph.PowerShell.Exceptions;
using Cyverex.Graph.PowerShell.Misc;
using Cyverex.Graph.PowerShell.Model;
using Cyverex.Graph.PowerShell.ObjectBuilders;
using Cyverex.Graph.PowerShell.Requests;
using Cyverex.Graph.PowerShell.Schema;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
    /// <summary>
    /// Base type for all CGraph version-aware cmdlets
    /// </summary>
    public abstract class CGraphVersionAwareCmdlet : CGraphCmdlet
    {
        /// <summary>
        /// Gets or sets the beta version
        /// </summary>
        [Parameter(Mandatory = false)]
        public SwitchParameter Beta { get; set; }

        /// <summary>
        /// Gets or sets a value indicating an optional request timeout in seconds.
        /// </summary>
        [Parameter(Mandatory = false)]
        [ValidateRange(1, int.MaxValue)]
        public int? TimeoutSec { get; set; }

        /// <summary>
        /// Gets a value indicating the use of the Beta endpoint
        /// </summary>
        protected bool IsBeta => Beta.IsPresent && Beta.ToBool();

        /// <summary>
        /// Get CGraph context
        /// </summary>
        /// <param name="session">The PowerShell session</param>
        /// <returns>CGraph context</returns>
        internal CGraphContext GetCGraphContext(Session session)
        {
            // A session that carries its own context wins; a null session or one without a context
            // falls back to the process-wide default.
            if (session != null && session.CGraphContext != null)
            {
                return session.CGraphContext;
            }

            // otherwise use default context
            return CGraphContext.Current;
        }

        /// <summary>
        /// Get the endpoint uri
        /// </summary>
        /// <param name="session">The PowerShell session</param>
        /// <returns>Graph endpoint uri</returns>
        protected Uri GetGraphEndpoint(Session session)
        {
            // Unlike the methods below, this does not require a connected context, only an
            // environment, so it can build an endpoint before schema or client exist.
            var env = session?.CGraphContext?.GraphEnvironment ?? CGraphContext.Current.GraphEnvironment;

            if (env is null)
            {
                throw new CGraphCmdletException(Strings.SessionIsNotConnectedError, 500);
            }

            // Only an MS environment gets a version segment, "beta" with -Beta and "v1.0"
            // otherwise; any other environment passes null and gets its endpoint without a version
            // choice.
            string targetVersion = env.IsMsEnvironment ? IsBeta ? "beta" : "v1.0" : null;
            return env.VersionEndpoint(targetVersion);
        }

        /// <summary>
        /// Get the current schema for the specified session
        /// </summary>
        /// <param name="session">The PowerShell session</param>
        /// <returns>CGraph schema</returns>
        internal CGraphSchema GetCGraphSchema(Session session)
        {
            var context = GetCGraphContext(session);

            // A null context and a context that is not connected both fail here, before the
            // environment is read.
            if (context?.IsConnected != true)
            {
                throw new CGraphCmdletException(Strings.SessionIsNotConnectedError, 500);
            }

            string targetVersion = context.GraphEnvironment.IsMsEnvironment ? IsBeta ? "beta" : "v1.0" : null;
            var endpoint = context.GraphEnvironment.VersionEndpoint(targetVersion);

            // The schema is looked up per endpoint, so beta and v1.0 can hold different schemas in
            // the same context.
            return context.GetSchema(endpoint);
        }

        /// <summary>
        /// Get a graph client for the specified session
        /// </summary>
        /// <param name="session">The PowerShell session</param>
        /// <returns>A graph client</returns>
        protected GraphClient GetGraphClient(Session session)
        {
            var context = GetCGraphContext(session);

            if (context?.IsConnected != true)
            {
                throw new CGraphCmdletException(Strings.SessionIsNotConnectedError, 500);
            }

            string targetVersion = context.GraphEnvironment.IsMsEnvironment ? IsBeta ? "beta" : "v1.0" : null;
            var endpoint = context.GraphEnvironment.VersionEndpoint(targetVersion);

            // TimeoutSec is passed through as is; null when the parameter is omitted.
            return context.GraphConnection.GetClient(endpoint, TimeoutSec);
        }
    }
}
