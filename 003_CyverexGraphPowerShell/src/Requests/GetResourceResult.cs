using System.Collections;

namespace Cyverex.Graph.PowerShell.Requests
{
    using Common;
    /// <summary>
    /// One page of entities plus the link to the next page, if any.
    /// </summary>
    public class GetResourceResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetResourceResult"/> class.
        /// </summary>
        /// <param name="entities">The entities.</param>
        public GetResourceResult(IEnumerable entities):this(entities, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GetResourceResult"/> class.
        /// </summary>
        /// <param name="entities">The entities.</param>
        /// <param name="nextLink">The next link.</param>
        public GetResourceResult(IEnumerable entities, string nextLink)
        {
            // Entities must not be null, but an empty collection is accepted.
            ExceptionHelper.CheckArgumentNotNull(entities, "entities");
            Entities = entities;
            NextLink = nextLink;

        }

        /// <summary>
        /// Gets a value indicating whether this instance has more data.
        /// </summary>
        public bool HasMoreData => !string.IsNullOrEmpty(NextLink);

        /// <summary>
        /// Gets the entities.
        /// </summary>
        public IEnumerable Entities { get; private set; }

        /// <summary>
        /// Gets the next link.
        /// </summary>
        internal string NextLink { get; private set; }
    }
}
