/*
 * A timestamped message with severity, text and an action string, every member marked System and
 * DefaultSet and kept in the GraphObject member store.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
  public class messageItem : GraphObject
  {
    /// <summary>
    /// Non-nullable DateTime, unlike the nullable timestamps on other types.
    /// </summary>
    [System]
    [DefaultSet]
    public DateTime dateTime
    {
      get => GetMember<DateTime>();
      set => SetMember(value);
    }


    [System]
    [DefaultSet]
    public severity severity
    {
      get => GetMember<severity>();
      set => SetMember(value);
    }

    
    [System]
    [DefaultSet]
    public string message
    {
      get => GetMember<string>();
      set => SetMember(value);
    }
    
    [System]
    [DefaultSet]
    public string action
    {
      get => GetMember<string>();
      set => SetMember(value);
    }
  }
}
