/*
 * A connectionCredential carrying a Confidential, Encrypted refresh token and its last acquisition
 * time; the constructor stamps objectType.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;
using Cyverex.ServiceManager.Schema.Contracts.Constants;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class tokenCredential : connectionCredential
  {
    public tokenCredential()
    {
      objectType = "cyverex.graph.tokenCredential";
    }
    
    [Confidential]
    [Encrypted]
    public string refreshToken
    {
      get => GetMember<string>();
      set => SetMember(value);
    }

    public DateTime? lastAcquiredDateTime 
    { 
      get => GetMember<DateTime?>(); 
      set => SetMember(value); 
    }

    /// <summary>
    /// An auto-property, so cloudSubscriptions is not stored through GetMember and SetMember like
    /// the other members.
    /// </summary>
    public cloudSubscription[] cloudSubscriptions { get; set; }
  }
}
