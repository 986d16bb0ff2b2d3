namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    /// <summary>
    /// Describes the requested operation (Get,Modify,Delete or Create)
    /// </summary>
    public enum RequestType
    {
        /// <summary>
        /// No operation has been determined.
        /// </summary>
        None = 0,

        /// <summary>
        /// Describes a Get operation that reads by key or path, without a filter.
        /// </summary>
        Get = 1,

        /// <summary>
        /// Descripes a Search operation (get with filter)
        /// </summary>
        Search = 2,

        /// <summary>
        /// Describes a Create/Insert operation
        /// </summary>
        Create = 3,

        /// <summary>
        /// Describes an Update operation
        /// </summary>
        Modify = 4,

        /// <summary>
        /// Describes a Delete operation
        /// </summary>
        Delete = 5,

        /// <summary>
        /// Describes an Action operation
        /// </summary>
        Action = 6,

        /// <summary>
        /// Describes a batch request that groups several operations.
        /// </summary>
        Batch = 7,
        /// <summary>
        /// Describes a request for the count of records only.
        /// </summary>
        Count = 8,

        /// <summary>
        /// Described a Get operation of stream data for a property (typically ryMedia).
        /// </summary>
        GetStream,

        // The names some callers use for the operations above.
        Unknown = None,
        Read = Get,
        Retrieve = Get,
        Query = Search,
        Update = Modify,
        UpdateEntity = Modify,
        Modified = Modify,
        Execute = Action,
        Deleted = Delete,
        DeleteEntity = Delete,
        Stream = GetStream,

        // Request kinds that some policies check for.
        Expand = 10,
        PageRead,
        InternalSearch,
        UpdateStream
    }
}
