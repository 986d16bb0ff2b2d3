namespace Cyverex.ServiceManager.Storage.Contracts
{
    /// <summary>
    /// The column length.
    /// </summary>
    /// <seealso cref="object"/>
    public class ColumnLength
    {
        /// <summary>
        /// Column of 16 length.
        /// </summary>
        public const int Text16 = 16;

        /// <summary>
        /// Column of 64 length.
        /// </summary>
        public const int Text64 = 64;

        /// <summary>
        /// Column of 128 length.
        /// </summary>
        public const int Text128 = 128;

        /// <summary>
        /// Column of 256 length.
        /// </summary>
        public const int Text256 = 256;

        /// <summary>
        /// Column of 450 length.
        /// </summary>
        public const int Text450 = 450;

        /// <summary>
        /// Column of 850 length. SQL max index size (1700 with downlevel)/2 since unicode
        /// </summary>
        public const int Text850 = 850;

        /// <summary>
        /// Instances carry no state; all members are constants or static fields.
        /// </summary>
        public ColumnLength()
        {
        }

        /// <summary>
        /// Gets the none.
        /// </summary>
        /// <value>The none.</value>
        public static string None = null;

        /// <summary>
        /// Passed where a column length is expected to ask for an unbounded text column, as opposed
        /// to None, which leaves the length out.
        /// </summary>
        public static string Max = "max";
    }
}
