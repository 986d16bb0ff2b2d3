/*
 * A Scheme subtype holding only data: a target type, command bar, quick filter bar, details list,
 * saved-query description and search flag, with no behavior of its own.
 */
using Cyverex.ServiceManager.JsonScheme.Contracts.Commands;
using Cyverex.ServiceManager.JsonScheme.Contracts.Filtering;
using Cyverex.ServiceManager.JsonScheme.Contracts.Lists;
using Cyverex.ServiceManager.JsonScheme.Contracts.Schemes;

namespace Cyverex.ServiceManager.JsonScheme.Schemes
{
    public class ContentScheme : Scheme
    {
        public string TargetType { get; set; }

        /// <summary>
        /// These three parts are init-only, so they can be set only during construction or in an
        /// object initializer, while the other properties stay writable afterwards.
        /// </summary>
        public CommandBar CommandBar { get; init; }
        public QuickFilterBar FilterBar { get; init; }
        public DetailsList DetailsList { get; init; }
        public SavedQueriesDescription SavedQueries { get; set; }
        /// <summary>
        /// Nullable, so an unset value stays distinct from an explicit false.
        /// </summary>
        public bool? IsSearchSupported { get; set; }
    }
}
