namespace Cyverex.ServiceManager.Schema.Contracts.Models.Jobs
{
    /// <summary>master job object</summary>
    public class masterJob : job
    {
        /// <summary>
        /// constructor
        /// </summary>
        public masterJob()
        {
        }

    }
}
