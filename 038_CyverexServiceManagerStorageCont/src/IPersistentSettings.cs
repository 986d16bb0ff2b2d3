namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Provides methods to persist <see cref="DataBaseSettings"/>.
    /// </summary>
    public interface IPersistentSettings
    {
        /// <summary>
        /// Dump the <paramref name="settings"/> either in a file or any another source stream.
        /// </summary>
        /// <param name="settings">The settings to dump.</param>
        void Save(DataBaseSettings settings);

        /// <summary>
        /// Loads the <see cref="DataBaseSettings"/>.
        /// </summary>
        /// <returns>
        /// The loaded <see cref="DataBaseSettings"/> instance.
        /// </returns>
        DataBaseSettings Load();

        /// <summary>
        /// Configure the <see cref="IPersistentSettings"/> with the <see cref="DataBaseSettings"/> to apply.
        /// </summary>
        /// <param name="settings">The settings to apply.</param>
        void Configure(DataBaseSettings settings);
    }
}
