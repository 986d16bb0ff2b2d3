/*
 * PSNotConfigured is 0, so an unset field reads as not configured.
 */
using System.Xml.Serialization;

namespace MsGpo.Reporting.Extensions.Scripts;

public enum PSRunOrder {
    PSNotConfigured,
    RunPSFirst,
    RunPSSecond,
}
