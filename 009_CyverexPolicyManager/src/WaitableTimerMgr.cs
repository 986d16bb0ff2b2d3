namespace Cyverex.PolicyManager
{
  using System;
  using System.Threading;

  /// <summary>
  /// A wait handle that is signalled at an absolute time (a waitable timer): SetTimer arms it for that time,
  /// CancelTimer disarms it. A time already past signals it at once. With a period, it is signalled again every
  /// period after that.
  /// </summary>
  public sealed class WaitableTimerMgr : EventWaitHandle
  {
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMilliseconds(int.MaxValue);
    private readonly object _sync = new object();
    private Timer _timer;
    private DateTime _dueUtc;
    private int _periodMs;

    public WaitableTimerMgr(EventResetMode mode)
      : base(false, mode)
    {
    }

    public void SetTimer(DateTime dueTime)
    {
      SetTimer(dueTime, 0);
    }

    public void SetTimer(DateTime dueTime, int periodMs)
    {
      lock (_sync)
      {
        _periodMs = periodMs;
        _dueUtc = dueTime.Kind == DateTimeKind.Local ? dueTime.ToUniversalTime() : dueTime;
        Arm();
      }
    }

    public void CancelTimer()
    {
      lock (_sync)
      {
        _timer?.Dispose();
        _timer = null;
      }
    }

    private void Arm()
    {
      _timer?.Dispose();
      var delay = _dueUtc - DateTime.UtcNow;
      if (delay < TimeSpan.Zero)
        delay = TimeSpan.Zero;
      // a time further off than one timer period is reached in steps
      _timer = new Timer(OnTimer, null, delay > MaxDelay ? MaxDelay : delay, Timeout.InfiniteTimeSpan);
    }

    private void OnTimer(object state)
    {
      lock (_sync)
      {
        if (_timer == null)
          return;
        if (DateTime.UtcNow < _dueUtc)
        {
          Arm();
          return;
        }
        _timer.Dispose();
        _timer = null;
        if (_periodMs > 0)
        {
          _dueUtc = DateTime.UtcNow.AddMilliseconds(_periodMs);
          Arm();
        }
      }
      Set();
    }

    protected override void Dispose(bool explicitDisposing)
    {
      CancelTimer();
      base.Dispose(explicitDisposing);
    }
  }
}
