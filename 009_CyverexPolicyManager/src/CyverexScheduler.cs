namespace Cyverex.PolicyManager
{
  using System;
  using System.Collections.Generic;
  using System.Threading;

  /// <summary>
  /// Class used to manage a list of IScheduledJobs.
  /// </summary>
  public class CyverexScheduler
  {
    #region Private members
    /// <summary>
    /// Guards SetTimer and TimerCallback; once Stop clears it, neither arms the timer nor picks a
    /// job again.
    /// </summary>
    private bool _active;
    private WaitableTimerMgr _timer;
    private RegisteredWaitHandle _waitHandle;
    /// <summary>
    /// Run time the timer was last armed for, before any time shift; the callback passes it to the
    /// job as its scheduled time.
    /// </summary>
    private DateTime? _nextTime;

    /// <summary>
    /// Time shift in seconds for test purpose
    /// </summary>
    private static int _timeShift = 0;

    /// <summary>
    /// Pairs a job with its schedule and its next run time; a null NextRunTime means the job is
    /// never picked.
    /// </summary>
    private class JobDetails
    {
      public JobDetails(IScheduledJob job, DateTime startTime)
      {
        Job = job;
        Schedule = job.GetScheduleInterface();
        // The first run is computed from the time the job is added, not from any earlier run.
        NextRunTime = Schedule.GetNextRunTime(startTime);
      }

      public IScheduledJob Job;
      public ISchedule Schedule;
      public DateTime? NextRunTime;
    }

    /// <summary>
    /// Every read and write of the entries, _nextTime and the timer happens under a lock on this
    /// dictionary.
    /// </summary>
    private readonly Dictionary<IScheduledJob, JobDetails> _entries = new Dictionary<IScheduledJob, JobDetails>();
    #endregion

    /// <summary>
    /// Put your handler code in here (it will be run in a .NET thread pool thread).
    /// </summary>
    private void TimerCallback(object state, bool timedOut)
    {
      IScheduledJob job = null;

      DateTime? nextTime;

      lock (_entries)
      {
        // Read before SetTimer overwrites it, so the job gets the time it was scheduled for.
        nextTime = _nextTime;
        // Find the first job entry to run.
        var entry = GetNextJobEntry();

        DateTime utcNow = DateTime.UtcNow;

        // If there is an entry found, run it and
        // set the nextrun time to the next time
        if (entry != null && _active)
        {
          job = entry.Job;

          // Advances from the planned run time rather than from now, so runs keep their cadence
          // even if the callback fires late.
          entry.NextRunTime = entry.Schedule.GetNextRunTime(entry.NextRunTime.Value);

          // Just in case we missed a few runs, adjust time.
          if (entry.NextRunTime < utcNow)
            entry.NextRunTime = entry.Schedule.GetNextRunTime(utcNow);
        }
      }

      // NOTE: This call is made in a separate lock so that the timer
      //       callback is not blocked; a list update would cause
      //       Register/UnRegister of timers, both of which require
      //       a timer wait handle.
      //
      lock (_entries)
      {
        this.SetTimer();
      }

      // The job runs outside the lock so a long task does not block AddJob, RemoveJob or the next
      // timer callback.
      if (job != null)
      {
        try
        {
          PolicyManagerWindowsService.GetLog().Trace("ExecuteAt: {0}", nextTime?.ToLocalTime().ToString()
            ?? string.Empty); 
          // Exceptions are logged and swallowed so one failing job does not stop the thread pool
          // wait from firing again.
          job.ExecuteAt(nextTime);
        }
        catch (Exception ex)
        {
          PolicyManagerWindowsService.GetLog().Error(ex, "TimerCallback");
        }
      }
    }

    /// <summary>
    /// Set time shift to cause validate time events start earlier then scheduled.
    /// </summary>
    /// <param name="seconds">Amount of seconds to shift back</param>
    public static void SetTimeShift(int seconds)
    {
      PolicyManagerWindowsService.GetLog().Trace("[CyverexScheduler.SetTimeShift]>>>");
      // Static, so it affects every scheduler instance on its next SetTimer; a positive value adds
      // seconds to the set time.
      _timeShift = seconds;
      PolicyManagerWindowsService.GetLog().Trace("[CyverexScheduler.SetTimeShift]: Time shift is [{0}] sec", seconds);
    }

    /// <summary>
    /// Start a timer instance.
    /// </summary>
    public void Start()
    {
      PolicyManagerWindowsService.GetLog().Trace("Timer Start>>");

      lock (_entries)
      {
        _timer = new WaitableTimerMgr(EventResetMode.AutoReset);
        // Infinite timeout and executeOnlyOnce false keep the callback registered for every timer
        // signal until Stop unregisters it.
        _waitHandle = ThreadPool.RegisterWaitForSingleObject(_timer, TimerCallback, null, -1, false);

        _active = true;

        SetTimer();
      }

      PolicyManagerWindowsService.GetLog().Trace("Timer Start<<");
    }

    /// <summary>
    /// Stop a timer instance. The timer cannot be restarted.
    /// </summary>
    public void Stop()
    {
      PolicyManagerWindowsService.GetLog().Trace("Timer Stop>>");

      lock (_entries)
      {
        _active = false;

        if (_timer != null)
        {
          // Unregister comes before Close so the wait is not left on a closed handle.
          _waitHandle.Unregister(_timer);
          _timer.CancelTimer();
          _timer.Close();
          _timer = null;
        }
      }

      PolicyManagerWindowsService.GetLog().Trace("Timer Stop<<");
    }

    /// <summary>
    /// Clear all IScheduledJobs from the list.
    /// </summary>
    public void Clear()
    {
      PolicyManagerWindowsService.GetLog().Trace("Timer Clear");

      lock (_entries)
      {
        _entries.Clear();

        SetTimer();
      }
    }

    /// <summary>
    /// Add an IScheduledJob implementation to the jobs list.
    /// </summary>
    /// <param name="job">job.</param>
    public void AddJob(IScheduledJob job)
    {
      PolicyManagerWindowsService.GetLog().Trace("Timer AddJob");

      lock (_entries)
      {
        // Removing first lets AddJob replace an existing entry instead of throwing on a duplicate
        // key.
        _entries.Remove(job);

        _entries.Add(job, new JobDetails(job, DateTime.UtcNow));

        SetTimer();
      }
    }

    /// <summary>
    /// Remove a job.
    /// </summary>
    /// <param name="job">job.</param>
    public void RemoveJob(IScheduledJob job)
    {
      PolicyManagerWindowsService.GetLog().Trace("Timer RemoveJob");

      lock (_entries)
      {
        _entries.Remove(job);

        SetTimer();
      }
    }

    /// <summary>
    /// Tell the scheduler a job was update and it should ask for the schedule.
    /// </summary>
    /// <param name="job">The job that was updated.</param>
    public void UpdateJobSchedule(IScheduledJob job)
    {
      PolicyManagerWindowsService.GetLog().Trace("Timer Update");
      lock (_entries)
      {
        if (_entries.TryGetValue(job, out JobDetails jd))
        {
          jd.Schedule = job.GetScheduleInterface();
          // SetTimer re-arms the timer so the new run time takes effect at once.
          jd.NextRunTime = jd.Schedule.GetNextRunTime(DateTime.UtcNow);

          SetTimer();
        }
      }
    }

    /// <summary>
    /// Find the next job to execute.
    /// </summary>
    /// <returns>job entry.</returns>
    private JobDetails GetNextJobEntry()
    {
      JobDetails job = null;

      foreach (JobDetails entry in _entries.Values)
      {
        if (entry.NextRunTime == null)
          continue;

        if (job != null)
        {
          // Ties keep the first entry found, so the earliest job wins and equal times pick
          // whichever the dictionary yields first.
          if (job.NextRunTime <= entry.NextRunTime)
            continue;
        }

        job = entry;
      }

      return job;
    }

    private void SetTimer()
    {
      if (!_active)
        return;

      var job = GetNextJobEntry();

      if (job == null)
      {
        // With no runnable job the timer is left unarmed until a job is added.
        _timer.CancelTimer();
        PolicyManagerWindowsService.GetLog().Trace("[SetTimer]: Timer is canceled");
      }
      else
      {
        _nextTime = job.NextRunTime.Value;
        var serviceTime = job.NextRunTime.Value;
        PolicyManagerWindowsService.GetLog().Trace("[SetTimer]: NextRunTime='{0}'", serviceTime.ToLocalTime());

        if (_timeShift != 0)
        {
          // With a shift of 30 and a run time of 10:00:00, the timer fires at 10:00:30.
          serviceTime = serviceTime.AddSeconds(_timeShift);
          PolicyManagerWindowsService.GetLog().Trace("[SetTimer]: timeShift ['{0}']", serviceTime.ToLocalTime());
        }

        // Need the actual run time to be able to figure
        // out which events should be run.
        _timer.SetTimer(serviceTime);
      }

      PolicyManagerWindowsService.GetLog().Trace("SetTimer<<");
    }
  }
}
