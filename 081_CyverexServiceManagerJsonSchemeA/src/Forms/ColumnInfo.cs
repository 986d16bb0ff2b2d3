using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;
using System.ComponentModel.DataAnnotations;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
   /// <summary>
   /// Information about the main attribute fields
   /// </summary>
   public class ColumnInfo
   {

      /// <summary>
      /// Display name of a column
      /// </summary>
      public string DisplayName { get; set; }


      /// <summary>
      /// The key is a technical field for the interface key, which must be sent to the back end
      /// </summary>
      [Required]
      public string Key { get; set; }


      /// <summary>
      /// The name of the property used for output
      /// </summary>
      [Required]
      public string FieldName { get; set; }


      /// <summary>
      /// Name of the property to use for sorting if different from FiledName.
      /// </summary>
      public string SortingFieldName { get; set; }

      /// <summary>
      /// Minimum width in pixels
      /// </summary>
      public int? MinWidth { get; set; }


      /// <summary>
      /// Maximum width in pixels
      /// </summary>
      public int? MaxWidth { get; set; }


      /// <summary>
      /// Icon to be displayed for the column header
      /// </summary>
      public string IconName { get; set; }

      /// <summary>
      ///  Specifies whether or not the column's header should only render the icon
      /// </summary>
      public bool? IconOnly { get; set; }


      /// <summary>
      /// Icon Props
      /// </summary>
      public IconInfo Icon { get; set; }


      /// <summary>
      /// Use this property to specify whether the column can be resized via UI. 
      /// <para>By default: true</para>
      /// </summary>
      public bool? Resizable { get; set; }


      /// <summary>
      /// Use this property to specify how far list items  are sorted by this column.
      /// </summary>
      public bool? IsSorted { get; set; }

      /// <summary>
      /// Use this property to specify the order of sorting by this column
      /// </summary>
      public bool? IsSortedDescending { get; set; }


      /// <summary>
      /// As well as for many other UI Fabric controls, using the column header dropdown you can toggle columns
      /// visibility or decide to enter into the column-customization mode. The toggle menu items order is exactly the same as
      /// in the coldef array. You can enable or not both toggle and customization modes for a column using this flag:
      /// </summary>
      public ColumnActionsMode ColumnActionsMode { get; set; }


      /// <summary>
      /// Options render data
      /// </summary>
      public ColumnRenderOptionsInfo RenderOptions { get; set; }

      /// <summary>
      /// Position
      /// </summary>
      public int? Position { get; set; }

      /// <summary>
      /// Display title for grouping
      /// </summary>
      public string GroupByTitle { get; init; }

   }
}
