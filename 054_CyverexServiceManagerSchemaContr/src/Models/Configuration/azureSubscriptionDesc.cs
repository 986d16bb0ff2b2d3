/*
 * Pairs a subscription's Guid id with its display name on a GraphObject, both stored through
 * GetMember and SetMember.
 */
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration
{
    public class azureSubscriptionDesc : GraphObject
    {
        public Guid id
        {
            get => GetMember<Guid>();
            set => SetMember(value);
        }

        public string displayName
        {
            get => GetMember<string>();
            set => SetMember(value);
        }
    }
}
