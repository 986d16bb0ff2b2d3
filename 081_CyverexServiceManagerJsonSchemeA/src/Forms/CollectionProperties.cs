using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
   /// <summary>
   /// List annotation
   /// </summary>
   /// <param name="columns">columns</param>
   public record CollectionProperties(ColumnInfo[] columns);

}
