using Cyverex.ServiceManager.JsonScheme.Annotations.Forms;
using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;
using System.Collections.Immutable;
using System.Dynamic;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
   /// <summary>
   /// Additional options for column rendering
   /// </summary>
   public class ColumnRenderOptionsInfo
    {
        /// <summary>
        /// Specifies whether the underlying string is multiline string and line feeds should be preserved.
        /// </summary>
        public bool? MultilineString { get; set; }


        /// <summary>
        /// Using conditional render together with the onRenderItemColumn allows you to change the way of rendering
        /// </summary>
        public string SwitchProperty { get; set; }


        /// <summary>
        /// Basic ProperityName to Formatter mapping. use Type.GetMember(from).  Subject for translation from __id to Text for foreign keys.
        /// </summary>
        public string Formatter { get; set; }

      /// <summary>
      /// Decorator replacement for the (not specified) for null or empty values.
      /// </summary>
      public string NullValueDecorator { get; set; }
   }
}
