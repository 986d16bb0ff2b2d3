using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Initialize the database schema.
    /// </summary>
    public interface IStorageInitializer
    {
        /// <summary>
        /// Gets the name of the modeler.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the priority of the modeler process. The lower, the earlier.
        /// </summary>
        int Priority => int.MaxValue;

        /// <summary>
        /// Initializes the schema.
        /// </summary>
        /// <param name="modeler">The modeler to use.</param>
        Task InitAsync(IDatabaseModeler modeler);
    }
}
