using Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

namespace Cyverex.ServiceManager.JsonScheme.Annotations.Navigation
{

   /// <summary>
   /// Datatype for navigation requests annotation
   /// </summary>
   public class SingletonInfo
   {

      /// <summary>
      /// Display name
      /// </summary>
      public string Displayname { get; init; }

      /// <summary>
      /// OData name
      /// </summary>
      public serviceNamespace Namespace { get; init; }


      /// <summary>
      /// position
      /// </summary>
      public long Position { get; init; }

      /// <summary>
      /// Has custome resource implemenation which is not from generator
      /// </summary>
      public bool HasCustomBody { get; init; }


      /// <summary>
      /// Debug info
      /// </summary>
      /// <returns></returns>
      public override string ToString() => $"Name: {this.Namespace.name} Display: {this.Displayname} Position: {this.Position} Has body: {this.HasCustomBody}";

   }
}
