using System.Management.Automation;

using Cyverex.Graph.PowerShell.Model.Batch;

namespace Cyverex.Graph.PowerShell.Cmdlets
{
    /// <summary>
    /// Adds batch, query and header options, and an explicit session, to the version-aware base.
    /// </summary>
    public abstract class CGraphBatchAwareCmdlet : CGraphVersionAwareCmdlet
    {
        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public BatchOperation BatchOperation
        {
            get;
            set;
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public string[] BatchDependsOn
        {
            get;
            set;
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        [Alias("AdditionalQueryOptions")]
        public Parameters.PropertyValuesParameter QueryOptions
        {
            get;
            set;
        }

        [Parameter(Mandatory = false)]
        [ValidateNotNull]
        public Parameters.PropertyValuesParameter HeaderOptions
        {
            get;
            set;
        }

        [Parameter(Mandatory = false, HelpMessageResourceId = "CmdletParameterHelpMessage_Connection")]
        [ValidateNotNull]
        public Model.Session Connection
        {
            get;
            set;
        }

        [Parameter(Mandatory = true, ParameterSetName = "OData")]
        public string ODataPath
        {
            get;
            set;
        }

        protected bool IsConnected()
        {
            // The session passed in -Connection wins; only when it is absent or disconnected is
            // the current global context checked.
            if (!(this.Connection?.CGraphContext?.IsConnected ?? false))
            {
                return CGraphContext.Current?.IsConnected ?? false;
            }

            return true;
        }

        /// <summary>
        /// Ensure the session is connected.
        /// </summary>
        protected void EnsureConnected()
        {
            if (!IsConnected())
            {
                // Status 500 is reported even though this is a client-side state error.
                throw new Exceptions.CGraphCmdletException(Strings.SessionIsNotConnectedError, 500);
            }
        }
    }
}
