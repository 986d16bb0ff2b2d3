/*
 * A no-op section handler that passes every line through unchanged, adds no lines and ignores
 * policy settings, so sections without a registered updater are copied as they stand.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo;

internal class DefaultHandler : ISectionHandler
{
    public static ISectionHandler Instance = new DefaultHandler();

    public IEnumerable<string> GetNewLines()
    {
        return Array.Empty<string>();
    }

    public void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems,
        IEnumerable<gpoPolicySetting> updateItems,
        IEnumerable<gpoPolicySetting> createItems)
    {
        return;
    }


    public string UpdateLine(string inputLine)
    {
        return inputLine;
    }
}
