using System;
using System.Runtime.Serialization;
namespace Cyverex.PolicyManager.Common.Replication
{
/// <summary>
/// Represents a High Availability task for migration, deployment etc.
/// </summary>
[Serializable]
[DataContract]
public class HATask
{
    /// <summary>
    /// Gets/sets current status of the HA task.
    /// </summary>
    [DataMember]
    public HATaskStatusEnum Status { get; set; }

    /// <summary>
    /// Gets/sets flag indicating whether task has failed.
    /// </summary>
    [DataMember]
    public bool HasError { get; set; }

    /// <summary>
    /// Gets/sets error details of the failed task.
    /// </summary>
    [DataMember]
    public string Error { get; set; }

    /// <summary>
    /// Gets/Sets id of the HA task.
    /// </summary>
    [DataMember]
    public Guid TaskId { get; set; }

    /// <summary>
    /// Gets/sets name of the HA task.
    /// </summary>
    [DataMember]
    public string Name { get; set; }

    /// <summary>
    /// Gets/sets UI order of the HA task.
    /// </summary>
    [DataMember]
    public int UIOrder { get; set; }

    /// <summary>
    /// Gets start date and time of the HA task execution.
    /// </summary>
    [DataMember]
    public DateTime Start { get; set; }

    /// <summary>
    /// Gets/sets completion date and time of the HA task execution.
    /// </summary>
    [DataMember]
    public DateTime Finish { get; set; }

    /// <summary>
    /// Gets the total number of objects to migrate, deploy..
    /// </summary>
    [DataMember]
    public int TotalObjects { get; set; }

    /// <summary>
    /// Gets number of the objects, which were already handled by HA task.
    /// </summary>
    [DataMember]
    public int HandledObjects { get; set; }

    /// <summary>
    /// Initialize new instance of HATask class.
    /// </summary>
    public HATask(Guid taskId, String taskName, int uiOrder = -1, int totalObjects = 0)
    {
        TaskId = taskId;
        Name = taskName;
        // UIOrder defaults to -1 and TotalObjects to 0 when not given; Start and Finish stay
        // DateTime.MinValue until StatusSet stamps them.
        Status = HATaskStatusEnum.NotStarted;
        UIOrder = uiOrder;
        TotalObjects = totalObjects;
    }

    /// <summary>
    /// Sets a new status and start/end date according to new status.
    /// </summary>
    [IgnoreDataMember]
    public HATaskStatusEnum StatusSet
    {
        // Write-only and ignored by serialization so that only Status is sent; assigning Status
        // directly skips the timestamps.
        set
        {
            Status = value;
            // Start and Finish use local time, not UTC, and each transition overwrites the earlier
            // stamp, so setting Inprogress twice moves Start forward.
            if (value == HATaskStatusEnum.Inprogress) { Start = DateTime.Now; }
            // Finish is stamped only for Completed; other statuses leave it at its previous value,
            // DateTime.MinValue when never completed.
            if (value == HATaskStatusEnum.Completed) { Finish = DateTime.Now; }
        }
    }

    /// <summary>
    /// Sets the task as completed (successfully).
    /// </summary>
    public void Complete() { StatusSet = HATaskStatusEnum.Completed; }

    public void CompleteWithError(string error)
    {
        // A failed task still ends as Completed, so callers must check HasError to tell failure
        // from success.
        StatusSet = HATaskStatusEnum.Completed;
        Error = error;
        HasError = true;
    }
}
}
