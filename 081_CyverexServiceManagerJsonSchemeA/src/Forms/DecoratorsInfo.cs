using Cyverex.ServiceManager.JsonScheme.Annotations.Contracts.Forms;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Forms
{
   /// <summary>
   /// Formatters and Decorators settings
   /// </summary>
   /// <param name="Formatter">Formatter for values</param>
   /// <param name="NullValueDecorator">Decorator for null values</param>
   public record DecoratorsInfo(
      FormattersInfo? Formatter = null,
      string NullValueDecorator = null);
}
