/*
 * Contract for asynchronously loading a packed file as a stream, or extracting it to a target.
 */
using System.IO;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Plugins.Contracts;

public interface IPackedFile
{
    Task<Stream> LoadPackedFileAsync(string archivedFile = default!);
    void Extract(string target);
}
