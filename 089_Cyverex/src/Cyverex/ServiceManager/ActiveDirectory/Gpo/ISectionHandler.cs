/*
 * Handles one section of a text file through three calls. It takes remove, update and create
 * items, maps each input line to an output line, and yields extra lines to add.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory.Gpo;
using System.Collections.Generic;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    interface ISectionHandler
    {
        void SetPolicySettings(IEnumerable<gpoPolicySetting> removeItems, IEnumerable<gpoPolicySetting> updateItems, IEnumerable<gpoPolicySetting> createItems);

        string UpdateLine(string inputLine);

        IEnumerable<string> GetNewLines();
    }
}
