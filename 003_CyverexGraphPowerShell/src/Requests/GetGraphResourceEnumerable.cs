using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyverex.Graph.Common;
using Cyverex.Graph.PowerShell.Model;

namespace Cyverex.Graph.PowerShell.Requests
{
    /// <summary>
    /// Represent enumerable for iterating result for request cursor.
    /// </summary>
    internal sealed class GetGraphResourceEnumerable : IEnumerable
    {
        /// <summary>
        /// Function for first query.
        /// </summary>
        private readonly Func<Task<GetResourceResult>> _firstQuery;

        /// <summary>
        /// Function for next query.
        /// </summary>
        private readonly Func<GetResourceResult, Task<GetResourceResult>> _nextQuery;

        /// <summary>
        /// Function for post processing result,
        /// </summary>
        private readonly Func<object, object> _postProcessor;

        /// <summary>
        /// Indicates that cachedResult contains all result values.
        /// </summary>
        private bool _cacheReady;
        
        /// <summary>
        /// The maximum count of result
        /// </summary>
        private readonly long _maxResults = -1;

        /// <summary>
        /// Cache for server result.
        /// </summary>
        private readonly List<object> _cachedResult = new List<object>();

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="GetGraphResourceEnumerable"/> class.
        /// </summary>
        /// <param name="firstQuery"> Function for first query.</param>
        /// <param name="nextQuery">Function for next query.</param>
        public GetGraphResourceEnumerable(Func<Task<GetResourceResult>> firstQuery, Func<GetResourceResult, Task<GetResourceResult>> nextQuery) : this(-1, firstQuery, nextQuery)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GetGraphResourceEnumerable"/> class.
        /// </summary>
        /// <param name="maxResults">Maximum number of result.</param>
        /// <param name="firstQuery"> Function for first query.</param>
        /// <param name="nextQuery">Function for next query.</param>
        public GetGraphResourceEnumerable(long maxResults, Func<Task<GetResourceResult>> firstQuery, Func<GetResourceResult, Task<GetResourceResult>> nextQuery)
            : this(maxResults, firstQuery, nextQuery, null)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="GetGraphResourceEnumerable"/> class.
        /// </summary>
        /// <param name="maxResults">Maximum number of result.</param>
        /// <param name="firstQuery"> Function for first query.</param>
        /// <param name="nextQuery">Function for next query.</param>
        /// <param name="postProcessor">Function for post processing result.</param>
        public GetGraphResourceEnumerable(long maxResults, Func<Task<GetResourceResult>> firstQuery, Func<GetResourceResult, Task<GetResourceResult>> nextQuery, Func<object, object> postProcessor)
        {
            this._maxResults = maxResults;
            this._firstQuery = firstQuery;
            this._nextQuery = nextQuery;
            this._postProcessor = postProcessor;
        }
        #endregion Constructors
        
        #region IEnumerable Members
        public IEnumerator GetEnumerator()
        {
            // After one full enumeration, later passes replay the cache and send no more requests;
            // the post-processor is applied again on each pass.
            if (this._cacheReady)
            {
                if (this._postProcessor == null)
                {
                    foreach (var entityObject in this._cachedResult)
                    {
                        yield return entityObject;
                    }
                }
                else
                {
                    foreach (var entityObject in this._cachedResult)
                    {
                        yield return this._postProcessor(entityObject);
                    }
                }
            }
            else
            {
                this._cachedResult.Clear();

                // Blocks on the asynchronous query because IEnumerable is synchronous;
                // ConfigureAwait(false) avoids waiting on the caller's synchronization context.
                var result = this._firstQuery().ConfigureAwait(false).GetAwaiter().GetResult();
     
                long count = 0;

                if (result != null)
                {
                    while (true)
                    {
                        if (this._postProcessor == null)
                        {
                            foreach (var ewo in result.Entities)
                            {
                                // -1 and -2 both mean no limit. With a limit of 5 and pages of 3,
                                // the second page yields two items and the sixth increment stops
                                // the loop.
                                if (_maxResults != -1 && _maxResults != -2 && ++count > _maxResults)
                                {
                                    break;
                                }

                                // Raw entities are cached before post-processing, so a replay can
                                // run the post-processor on them again.
                                this._cachedResult.Add(ewo);
                                yield return ewo;
                            }
                        }
                        else
                        {
                            foreach (var ewo in result.Entities)
                            {
                                if (_maxResults != -1 && _maxResults != -2 && ++count > _maxResults)
                                {
                                    break;
                                }

                                this._cachedResult.Add(ewo);
                                yield return this._postProcessor(ewo);
                            }
                        }

                        // The limit check skips -1 but not -2, so a -2 limit also ends here after
                        // the first page, since any count is at least -2.
                        if ((_maxResults != -1 && count >= _maxResults) || !result.HasMoreData)
                            break;

                        result = this._nextQuery(result).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }

                // The cache counts as complete only once the iterator runs to the end; an
                // enumeration abandoned partway leaves partial items in the cache, which the next
                // pass clears before it queries again.
                this._cacheReady = true;
            }
        }
        #endregion IEnumerable Members
    }
}
