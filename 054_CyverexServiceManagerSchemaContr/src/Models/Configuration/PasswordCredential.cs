/*
 * A connectionCredential holding a password marked Confidential and Encrypted; the constructor
 * stamps objectType so the instance identifies itself as a passwordCredential.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class passwordCredential : connectionCredential
  {
    public passwordCredential()
    {
      objectType = "cyverex.graph.passwordCredential";
    }

    [Confidential]
    [Encrypted]
    public string password
    {
      get => GetMember<string>();
      set => SetMember(value);
    }
  }
}
