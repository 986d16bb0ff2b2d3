using System;
using Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities;
using Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities.CyverexGraph;
using Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities.MSGraph;

namespace Cyverex.Graph.Client.OData.Schema
{
    /// <summary>
    /// Annotations and capability restrictions of schema elements.
    /// </summary>
    public static class ODataSchemaElementExtensions
    {
        internal static void AddAnnotation(this ODataSchemaElement element, ODataAnnotation annotation)
        {
            element.Annotations.Add(annotation);
        }

        /// <summary>
        /// Reads the capability restrictions from the element's annotations. A term is matched by its last name
        /// segment (e.g. "Org.OData.Capabilities.V1.SortRestrictions"), so custom terms of the same name apply too.
        /// </summary>
        internal static void BuildRestrictions(this ODataSchemaElement element)
        {
            foreach (var annotation in element.Annotations)
            {
                var term = annotation.FullName;
                var shortName = term.Substring(term.LastIndexOf('.') + 1);
                if (annotation.Value == null || !Enum.TryParse(shortName, out CapabilityType type))
                {
                    continue;
                }

                CapabilityRestriction restriction = type switch
                {
                    CapabilityType.TopSupported => new TopSupported(annotation.Value),
                    CapabilityType.SkipSupported => new SkipSupported(annotation.Value),
                    CapabilityType.SortRestrictions => new SortRestrictions(annotation.Value),
                    CapabilityType.NavigationRestrictions => new NavigationRestrictions(annotation.Value),
                    CapabilityType.UpdateRestrictions => new UpdateRestriction(annotation.Value),
                    CapabilityType.SelectRestrictions => new SelectRestrictions(annotation.Value),
                    CapabilityType.GetOnPostSetSupported => new GetOnPostSetRestriction(annotation.Value),
                    _ => null
                };

                if (restriction != null)
                {
                    element.Restrictions.Set(restriction);
                }
            }
        }

        /// <summary>
        /// What the element supports: a capability without a restriction is supported, except the custom
        /// get-on-post-set tag, which has to be present.
        /// </summary>
        public static CapabilityFlags BuildCapabilityFlags(this ODataSchemaElement element)
        {
            var restrictions = element.Restrictions;
            var flags = CapabilityFlags.ChangeTracking | CapabilityFlags.Filterable | CapabilityFlags.Expand |
                        CapabilityFlags.Insert | CapabilityFlags.Delete | CapabilityFlags.Count;

            if (restrictions.Get(CapabilityType.SortRestrictions, SortRestrictions.Default).IsSortable)
                flags |= CapabilityFlags.Sortable;
            if (restrictions.Get(CapabilityType.NavigationRestrictions, NavigationRestrictions.Default).IsNavigable)
                flags |= CapabilityFlags.Navigateable;
            if (restrictions.Get(CapabilityType.UpdateRestrictions, UpdateRestriction.Default).IsSupported)
                flags |= CapabilityFlags.Update;
            if (restrictions.Get(CapabilityType.TopSupported, TopSupported.Default).IsSupported)
                flags |= CapabilityFlags.Top;
            if (restrictions.Get(CapabilityType.SkipSupported, SkipSupported.Default).IsSupported)
                flags |= CapabilityFlags.Skip;
            if (restrictions.Get(CapabilityType.SelectRestrictions, SelectRestrictions.Default).IsSelectable)
                flags |= CapabilityFlags.MsGraphSelectable;
            if (restrictions.Get<GetOnPostSetRestriction>(CapabilityType.GetOnPostSetSupported, null)?.IsSupported == true)
                flags |= CapabilityFlags.CGraphGetOnPostSetSupported;

            return flags;
        }
    }
}
