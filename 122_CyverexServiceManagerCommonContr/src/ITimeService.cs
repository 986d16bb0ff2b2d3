/*
 * Declares reading the system time and asynchronously getting a correction offset.
 */
namespace Cyverex.ServiceManager.Common.Contracts;

public interface ITimeService
{
    DateTime GetSystemTime();
    Task<TimeSpan> GetCorrectionOffsetAsync(CancellationToken token);
}
