using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Statistics.Contracts.Services
{
   /// <summary>
   /// Class AggregationProperty.
   /// </summary>
   public class AggregationProperty
   {
      /// <summary>
      /// Gets or sets the name.
      /// </summary>
      /// <value>The name.</value>
      public string Name { get; set; }

      /// <summary>
      /// Gets or sets the edm property.
      /// </summary>
      /// <value>The edm property.</value>
      public IEdmProperty EdmProperty { get; set; }

      /// <summary>
      /// Gets or sets the type of the element.
      /// </summary>
      /// <value>The type of the element.</value>
      public IEdmType ElementType { get; set; }

      /// <summary>
      /// Gets or sets a value indicating whether this instance is collection.
      /// </summary>
      /// <value><c>true</c> if this instance is collection; otherwise, <c>false</c>.</value>
      public bool Collection { get; set; }

      /// <summary>
      /// Gets or sets the kind.
      /// </summary>
      /// <value>The kind.</value>
      public AggregationPropertyKind Kind { get; set; }

      /// <summary>
      /// Gets or sets the name of the value.
      /// </summary>
      /// <value>The name of the value.</value>
      public string ValueName { get; set; }

      /// <summary>
      /// Gets or sets the display name of the value.
      /// </summary>
      /// <value>The display name of the value.</value>
      public string ValueDisplayName { get; set; }
   }

   /// <summary>
   /// Enum AggregationPropertyKind
   /// </summary>
   public enum AggregationPropertyKind
   {
      /// <summary>
      /// The generic
      /// </summary>
      Generic,
      /// <summary>
      /// The system identifier
      /// </summary>
      SystemId,
      /// <summary>
      /// The object type
      /// </summary>
      ObjectType
   }
}
