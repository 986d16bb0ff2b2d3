/*
 * Base for every named schema element, holding its annotations and capability restrictions.
 * Derived names come from Name: CapitalizedName upper-cases the first letter, and the default
 * DisplayName then splits that at word boundaries. The description texts are looked up in the
 * annotation collection under the core vocabulary terms, and the capability flags are rebuilt from
 * the element on every read.
 */
using Cyverex.Graph.Client.OData.Schema.Annotations;
using Cyverex.Graph.Client.OData.Schema.Annotations.Capabilities;


namespace Cyverex.Graph.Client.OData.Schema
{
  public abstract class ODataSchemaElement
  {
    /// <summary>
    /// Both collections are created with the element and are only exposed through read-only
    /// properties, so callers fill them in place.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    private readonly ODataAnnotationCollection _annotations = new ODataAnnotationCollection();
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    private readonly CapabilityRestrictionCollection _restrictions = new CapabilityRestrictionCollection();

    protected ODataSchemaElement()
    {
    }

    /// <summary>
    /// Set through the public constructors of derived types or by internal code.
    /// </summary>
    public string Name { get; internal set; }

    public string CapitalizedName
    {
      get { return NamingHelper.CamelCasefy(Name); }
    }

    public string Descritpion
    {
      // Returns whatever the annotation collection holds for the core Description term.
      get { return _annotations.GetStringValue("Org.OData.Core.V1.Description"); }
    }

    public string LongDescritpion
    {
      get { return _annotations.GetStringValue("Org.OData.Core.V1.LongDescription"); }
    }

    public abstract string FullName { get; }

    public virtual string DisplayName
    {
      // For Name "displayName" this gives "DisplayName" and then "Display Name".
      get { return NamingHelper.GetDisplayName(CapitalizedName); }
    }

    public CapabilityFlags CapabilityFlags
    {
      // Computed on each access, not cached, so it reflects the current annotations and
      // restrictions.
      get { return this.BuildCapabilityFlags(); }
    }

    public ODataAnnotationCollection Annotations
    {
      get { return _annotations; }
    }

    public CapabilityRestrictionCollection Restrictions
    {
      get { return _restrictions; }
    }
  }
}
