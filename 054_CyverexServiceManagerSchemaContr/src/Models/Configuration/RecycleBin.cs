/*
 * An entity carrying only a Computed, DefaultSet name held in the member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class recycleBin : entity
  {
    [Computed]
    [DefaultSet]
    public string name
    {
      get => GetMember<string>();
      set => SetMember(value);
    }
  }
}
