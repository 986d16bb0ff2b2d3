/*
 * Declares the job types, each a subclass of job or collectionJob whose constructor only sets
 * objectType to its own "cyverex.graph.<name>" string, most of them also carrying a DisplayName.
 */
using System.Linq;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Resources;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    [DisplayName("New Managed Host Job")]
    public class agentDeploymentJob : job
    {
        public agentDeploymentJob() : base()
        {
            objectType = "cyverex.graph.agentDeploymentJob";
        }
    }

    [DisplayName("Retrieve Logs from Managed Host Job")]
    public class retrieveLogsJob : job
    {
        public retrieveLogsJob() : base()
        {
            objectType = "cyverex.graph.retrieveLogsJob";
        }
    }



    [DisplayName("Event Collection Job")]
    public class eventCollectionJob : collectionJob
    {
        public eventCollectionJob() : base()
        {
            objectType = "cyverex.graph.eventCollectionJob";
        }
    }



    [DisplayName("Data Collection Job")]
    public class dataCollectionJob : collectionJob
    {
        public dataCollectionJob() : base()
        {
            objectType = "cyverex.graph.dataCollectionJob";
        }
    }




    /// <summary>
    /// Shares the DisplayName "Data Collection Job" with dataCollectionJob and
    /// microsoft365DataCollectionJob, so that label alone does not tell the three apart.
    /// </summary>
    [DisplayName("Data Collection Job")]
    public class activeDirectoryDataCollectionJob : dataCollectionJob
    {
        public activeDirectoryDataCollectionJob() : base()
        {
            objectType = "cyverex.graph.activeDirectoryDataCollectionJob";
        }
    }



    [DisplayName("Data Collection Job")]
    public class microsoft365DataCollectionJob : dataCollectionJob
    {
        public microsoft365DataCollectionJob() : base()
        {
            objectType = "cyverex.graph.microsoft365DataCollectionJob";
        }
    }



    /// <summary>
    /// Constructors run base first: dataCollectionJob writes its type string,
    /// microsoft365DataCollectionJob replaces it, and this one replaces it last, so a new instance
    /// has "cyverex.graph.microsoft365AuxiliaryCollectionJob".
    /// </summary>
    public class microsoft365AuxiliaryCollectionJob : microsoft365DataCollectionJob
    {
        public microsoft365AuxiliaryCollectionJob() : base()
        {
            objectType = "cyverex.graph.microsoft365AuxiliaryCollectionJob";
        }
    }



    [DisplayName("Rollback Job")]
    public class rollbackJob : job
    {
        public rollbackJob() : base()
        {
            objectType = "cyverex.graph.rollbackJob";
        }
    }

    /// <summary>
    /// collectionJob sets no objectType of its own; its subclasses eventCollectionJob and
    /// dataCollectionJob supply one.
    /// </summary>
    public class collectionJob : job
    {
        #region constructors

        public collectionJob() : base()
        {
        }

        #endregion
    }
}
