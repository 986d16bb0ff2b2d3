/*
 * Holds fixed GUID strings that identify each configuration setting area, from authentication to
 * performance counters, as compile-time constants.
 */
namespace Cyverex.ServiceManager.Configuration.Contracts.Constants
{
    /// <summary>
    /// Being const, these values are compiled into every assembly that references them, so changing
    /// one takes effect there only after those assemblies are rebuilt.
    /// </summary>
    public static class SettingId
    {
        public const string Authentication = "9481015A-BD2D-45E8-B913-AD8DA17BB7DC";
        public const string Logging = "5BA1BB6E-8147-40B7-BF9D-01B5B70CEF4D";
        public const string Storage = "094781F7-355B-4B95-8452-716CB95380B0";
        public const string Reporting = "44AEB08D-1887-4C9B-8548-CA4A24C191CF";
        public const string PowerShell = "5FDB2CBF-3AC6-4BB3-A493-6E6E8B0C1EE2";
        public const string Telemetry = "5bb02527-2444-40ff-9fa4-9b95dceb02c8";
        public const string JobManager = "F6C272E4-75A2-40DB-A083-EF1A845FAD29";
        public const string EventLog = "1EA664A4-0B9F-4665-9372-F3C55EB01D72";
        public const string Messages = "DB3BDEEE-6D67-4BBC-84A5-F74C6135C410";
        public const string PerfCounters = "DF5FF469-AA36-4AE4-B2C2-82051AD62CE2";
    }
}
