/*
 * Contract that adds archive databases and returns the resulting archiveDatabase entries as an
 * array.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.Storage;

public interface IArchiveProvider
{
    Task<archiveDatabase[]> AddArchivesAsync(IEnumerable<archiveDatabase> databases);
}
