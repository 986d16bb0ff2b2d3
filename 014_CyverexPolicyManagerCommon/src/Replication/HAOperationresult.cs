using System;
using System.Runtime.Serialization;
namespace Cyverex.PolicyManager.Common.Replication
{
/// <summary>
/// Represents result of High Availability operation execution.
/// </summary>
[Serializable]
[DataContract]
public class HAOperationresult
{
    /// <summary>
    /// Gets or sets the value indicating whether HA Operation execution succeeded.
    /// </summary>
    [DataMember]
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Gets or sets the details of HA Operation execution error when operation failed.
    /// </summary>
    [DataMember]
    public string ErrorDetails { get; set; }

    /// <summary>
    /// Gets or sets the system generated unique ID of the HA operation.
    /// </summary>
    [DataMember]
    public Guid OperationId { get; set; }
}
}
