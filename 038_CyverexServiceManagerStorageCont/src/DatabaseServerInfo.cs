namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// Describes the database server information.
    /// </summary>
    public class DatabaseServerInfo
    {
        /// <summary>
        /// Gets or sets the name of the machine.
        /// </summary>
        /// <value>The name of the machine.</value>
        public string MachineName { get; set; }

        /// <summary>
        /// Gets or sets the name of the instance.
        /// </summary>
        /// <value>The name of the instance.</value>
        public string InstanceName { get; set; }

        /// <summary>
        /// Gets or sets the product version.
        /// </summary>
        /// <value>The product version.</value>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the full version text.
        /// </summary>
        /// <value>The full text.</value>
        public string FullVersionText { get; set; }

        /// <summary>
        /// Gets or sets the short version text.
        /// </summary>
        /// <value>The short text.</value>
        public string ShortVersionText { get; set; }

        /// <summary>
        /// Gets or sets the product level.
        /// </summary>
        /// <value>The product level.</value>
        public string ProductLevel { get; set; }

        /// <summary>
        /// Gets or sets the edition.
        /// </summary>
        /// <value>The edition.</value>
        public string Edition { get; set; }

        /// <summary>
        /// Gets or sets the engine edition.
        /// </summary>
        /// <value>The engine edition.</value>
        public int EngineEdition { get; set; }

        /// <summary>
        /// Gets or sets the edition identifier.
        /// </summary>
        /// <value>The edition identifier.</value>
        public long EditionID { get; set; }

        /// <summary>
        /// Gets or sets the instance default data path.
        /// </summary>
        /// <value>The instance default data path.</value>
        public string InstanceDefaultDataPath { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is local database.
        /// 1 = local enabled, 0 = disabled, -1 = alway disabled.
        /// </summary>
        /// <value><c>true</c> if this instance is local database; otherwise, <c>false</c>.</value>
        public int IsLocalDB { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is azure flavor.
        /// </summary>
        /// <value><c>true</c> if this instance is azure flavor; otherwise, <c>false</c>.</value>
        public bool IsAzure => Edition != null && Edition.Contains("SQL Azure");

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public System.Version Version
        {
            get
            {
                // Returns null when ProductVersion is missing or not a parseable dotted version;
                // for example "15.0.2000.5" gives 15.0.2000.5 and "15" gives null, since TryParse
                // needs at least major and minor.
                if (ProductVersion != null && System.Version.TryParse(ProductVersion, out var v))
                {
                    return v;
                }

                return null;
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // Version texts, engine edition and IsAzure are left out of this summary.
            return $"MachineName: {MachineName} InstanceName: {InstanceName} ProductVersion: {ProductVersion} ProductLevel: {ProductLevel} Edition: {Edition} EditionID: {EditionID} InstanceDefaultDataPath: {InstanceDefaultDataPath} IsLocalDB: {IsLocalDB}";
        }
    }
}
