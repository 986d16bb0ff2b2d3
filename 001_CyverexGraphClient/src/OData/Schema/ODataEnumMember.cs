/*
 * A single named enum value, held as a long.
 */
namespace Cyverex.Graph.Client.OData.Schema
{
  public sealed class ODataEnumMember
  {
    public string Name { get; set; }

    public long Value { get; set; }

    public override string ToString()
    {
      // Formats as, for example, "Red = 1".
      return string.Format("{0} = {1}", Name, Value);
    }
  }
}
