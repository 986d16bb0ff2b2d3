/*
 * Abstract entity base carrying a name, description, disabled flag and recycle bin path, all
 * marked Computed and kept in the member store.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Collections;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public abstract class managedLiveSystem : entity
  {
    [Computed]
    [DefaultSet]
    public string name
    {
      get => GetMember<string>();
      set => SetMember(value);
    }
    
    [Computed]
    [DefaultSet]
    public string description
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    [Computed]
    [DefaultSet]
    [DisplayName("Disabled")]
    public bool disabled
    {
      get => GetMember<bool>();
      set => SetMember(value);
    }

    /// <summary>
    /// Hidden as a column and, unlike the other three, not in the default set.
    /// </summary>
    [Computed]
    [HideColumn]
    public string recycleBinPath
    {
      get => GetMember<string>();
      set => SetMember(value);
    }
  }
}
