/*
 * Adapts an IGraphReader to ParallelReader by handing it delegates that fetch the next page and
 * check completion. The result is exposed as an IPageReader. Page reads and Finished go through
 * the base class. DeltaLink and DefaultOptions are forwarded to the wrapped reader, which must
 * also implement IPageReader.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Provider.Contracts.Reader;
using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Reader;

public class ParallelGraphReader : ParallelReader<IList<GraphObject>>, IPageReader
{
    private readonly IGraphReader inner;

    public ParallelGraphReader(IGraphReader reader)
        : base(() => ((IPageReader)reader).ReadNextAsync(), () => ((IPageReader)reader).Finished)
    {
        inner = reader;
    }
    
    public string DeltaLink => ((IPageReader)inner).DeltaLink;

    Task<IList<GraphObject>> IPageReader.ReadNextAsync()
    {
        return base.ReadNextAsync();
    }

    bool IPageReader.Finished => base.Finished;

    public IEnumerable<Contracts.Query.QueryOption> DefaultOptions { get => ((IPageReader)inner).DefaultOptions; set => ((IPageReader)inner).DefaultOptions = value; }
}
