using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace Cyverex.PolicyManager.Common.Replication
{
/// <summary>
/// High Availability operation
/// </summary>
[Serializable]
[DataContract]
public class HAOperation
{
    /// <summary>
    /// Initialize a new instance of HAOperation class.
    /// </summary>
    /// <param name="operation">HA Operation.</param>
    public HAOperation(HAOperationEnum operation)
    {
        // Every new operation gets a fresh OperationId; deserialization does not run this
        // constructor and restores the serialized ID instead.
        OperationId = Guid.NewGuid();
        Status = HAOperationStatusEnum.NotStarted;
        // Tasks is not initialized here and stays null until assigned.
        Operation = operation;
    }

    /// <summary>
    /// Gets/sets the ID of the operation
    /// </summary>
    [DataMember]
    public Guid OperationId { get; set; }

    /// <summary>
    /// Gets/sets current status of the HA operation.
    /// </summary>
    [DataMember]
    public HAOperationStatusEnum Status { get; set; }

    /// <summary>
    /// Gets/sets type of the HA operation.
    /// </summary>
    [DataMember]
    public HAOperationEnum Operation { get; set; }

    /// <summary>
    /// Gets/sets start date and time of the HA operation execution.
    /// </summary>
    [DataMember]
    public DateTime? Start { get; set; }

    /// <summary>
    /// Gets/sets completion date and time of the HA operation execution.
    /// </summary>
    [DataMember]
    public DateTime? Finish { get; set; }

    /// <summary>
    /// List of HA tasks, which comprise the operation
    /// </summary>
    [DataMember]
    public List<HATask> Tasks { get; set; }

    /// <summary>
    /// Sets a new status and start/end date according to new status.
    /// </summary>
    [IgnoreDataMember]
    public HAOperationStatusEnum StatusSet
    {
        // Only InProgress and Completed set a timestamp; other statuses change Status alone.
        set
        {
            Status = value;
            // Uses local time; unlike HATask, Start and Finish are nullable, so null means the
            // stage was never reached.
            if (value == HAOperationStatusEnum.InProgress) { Start = DateTime.Now; }
            if (value == HAOperationStatusEnum.Completed) { Finish = DateTime.Now; }
        }
    }
}
}
