namespace Cyverex.ServiceManager.JsonScheme.Annotations.Navigation
{
   /// <summary>
   /// Information about navigation processing
   /// </summary>
   /// <param name="NavigationOrder">Determines the order of the following segments in the URL after service name</param>
   /// <param name="ExpandOrder">Determines the order of appearance of associations in the expand option of the query</param>
   /// <param name="Path">Path expression for search according to annotations</param>
   public record  NavigationInfo(long NavigationOrder, long ExpandOrder, string Path);
}
