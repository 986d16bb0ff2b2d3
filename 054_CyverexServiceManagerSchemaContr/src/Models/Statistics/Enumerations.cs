/*
 * Declares the statistics counter enums: who produces a counter, which target system it counts,
 * counter classification and type, and request types. Some are written in hex, but every one runs
 * sequentially as single choices.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <ignore/>
    public enum counterProducerType
    {
        job = 0,
        client = 1,
        service = 2
    }

    /// <ignore/>
    public enum counterTargetSystemType
    {
        undefined = 0,

        /// <summary>
        /// Sequential, not bits: unifiedLog (0x3) equals service | azureAD, so values cannot be
        /// combined.
        /// </summary>
        service = 0x1,

        azureAD = 0x2,

        unifiedLog = 0x3,

        exo = 0x4,

        activeDirectory = 0x5,

        azureRM = 0x6,

        winRM = 0x7,

        database = 0x8
    }

    /// <ignore/>
    public enum performanceCounterClassification
    {
        inbound = 0x00,

        outbound = 0x01,

        requestProcessing = 0x02
    }

    /// <ignore/>
    public enum performanceCounterType
    {
        /// <summary>
        /// Each area fills an unbroken block: request processing 0 to 1, client 2 to 4, database 5
        /// to 9 and remote 10 to 15.
        /// </summary>
        requestProcessing = 0,
        requestProcessingByModule = 1,
        clientRequests = 2,
        clientRequestsByAddress = 3,
        clientRequestsByOperationType = 4,
        databaseRequests = 5,
        databaseRequestsByTargetName = 6,
        databaseRequestsByOperationType = 7,
        databaseRequestsByJob = 8,
        databaseRequestsByClientAddress = 9,
        remoteRequests = 10,
        remoteRequestsByTargetName = 11,
        remoteRequestsByTargetType = 12,
        remoteRequestsByOperationType = 13,
        remoteRequestsByJob = 14,
        remoteRequestsByClientAddress = 15
    }

    /// <ignore/>
    public enum requestType
    {
        none = 0,
        /// <summary>
        /// The @ is a verbatim prefix, so the member's name is get; values run from none (0) to
        /// authentication (11).
        /// </summary>
        @get = 1,
        search = 2,
        create = 3,
        modify = 4,
        delete = 5,
        operation = 6,
        batch = 7,
        count = 8,
        stream = 9,
        other = 10,
        authentication = 11
    }
}
