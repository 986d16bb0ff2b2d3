namespace Cyverex.PolicyManager
{
  using System;

  /// <summary>
  /// A job the CyverexScheduler runs: it gives the schedule that tells its next run time, and runs at the
  /// time it was due.
  /// </summary>
  public interface IScheduledJob
  {
    ISchedule GetScheduleInterface();

    void ExecuteAt(DateTime? dueTime);
  }

  /// <summary>
  /// Tells a job's next run time after a given time; null when it is not to run again.
  /// </summary>
  public interface ISchedule
  {
    DateTime? GetNextRunTime(DateTime currentTime);
  }
}
