/*
 * Global log switch: WriteLogMessage passes an object to LogDelegate only while IsEnabled is true
 * and a delegate is assigned, and the volatile flags let other threads see a toggle.
 */
namespace Cyverex
{
    public static class CALog
    {
        public static volatile bool IsEnabled = false;
        public static volatile bool IsExtendedEnabled = false;

        public static void WriteLogMessage(object logObject)
        {
            if (IsEnabled)
                LogDelegate?.Invoke(logObject);
        }

        public static WriteLogDelegate LogDelegate = null;
    }
}
