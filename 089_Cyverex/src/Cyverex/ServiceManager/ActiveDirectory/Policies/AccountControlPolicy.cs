/*
 * Translates between the packed userAccountControl integer and one boolean attribute per
 * accountControlFlag member, plus accountEnabled, on Active Directory entities. On reads,
 * PreGetAsync and PreSearchAsync add userAccountControl to explicit selections that ask for any
 * derived attribute, and PostGetAsync expands the integer into the booleans. On updates to the
 * user type or its subtypes, PreModifyAsync folds the booleans back into one userAccountControl
 * value and removes them from the item. When the update does not carry that value, it reads the
 * stored one first. The user type hierarchy is resolved from the schema on first use and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Extensions;
using static Cyverex.ServiceManager.ActiveDirectory.Contracts.Constants.AdAttributeNames;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Provider.Contracts.Query;
using Cyverex.ServiceManager.Provider.Contracts.Requests;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using log4net;
using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.ActiveDirectory.Policies
{
    internal sealed class AccountControlPolicy : Policy.Contracts.Policy
    {
        /// <summary>
        /// Holds the user type and its subtypes; stays null while the schema has no
        /// microsoft.ad.user, so the lookup is retried on every call.
        /// </summary>
        private HashSet<IEdmEntityType> accountTypes;
        private readonly IRequestService requestService;
        private readonly ISchema schema;
        private readonly string[] uacAttrNames;

        public AccountControlPolicy(ILog logger, ISchema schema, IRequestService requestService) 
            : base(logger, Policy.Contracts.PolicyType.Behavior, Policy.Contracts.BuiltinPolicyId.AccountControl)
        {
            this.schema = schema;
            this.requestService = requestService;
            // Every enum member name plus accountEnabled; any of these on a request makes the
            // policy act.
            uacAttrNames = Enum.GetNames<accountControlFlag>().Append("accountEnabled").ToArray();
        }

        async public override Task PreModifyAsync(ModifyRequest request)
        {
            if (request is UpdateEntityRequest ur && IsHandledType(request.EntityType) && ur.Item.IsAnySet(uacAttrNames))
            {
                var entity = ur.Item;
                
                int uac = 0;
                if (entity.IsValueSet(nameof(userAccountControl)))
                    uac = entity.Get<int>(nameof(userAccountControl), 0);
                else //fetch object
                {
                    // Reads the stored value so that bits the request does not mention are kept; 0
                    // if the object has none.
                    uac = (await requestService.GetAsync(request.Path.ToString(true), new[] { nameof(userAccountControl) })).Get(nameof(userAccountControl), 0);
                }

                int newUac = uac;

                if (entity.IsValueSet("accountEnabled"))
                {
                    bool enabled = entity.Get<bool>("accountEnabled", false);
                    // accountEnabled is the inverse of the disable bit: true clears it, false sets
                    // it.
                    newUac = UpdateFlag(uac, (int)AccountControlFlag.ADS_UF_ACCOUNTDISABLE, !enabled);
                    // Removed so it is not passed on as a directory attribute; only the rebuilt
                    // integer remains.
                    entity.Remove("accountEnabled");
                }

                // Runs after accountEnabled, so a flag attribute covering the same bit is applied
                // later and decides it.
                foreach (var uacFlag in Enum.GetValues<accountControlFlag>().Where(a => entity.IsValueSet(a.ToString()))) //accountControlFlag
                {
                    bool set = entity.Get(uacFlag.ToString(), false);
                    logger.Info($"Updating UAC {uacFlag} = {set}");
                    newUac = UpdateFlag(newUac, (int)uacFlag, set);
                    entity.Remove(uacFlag.ToString());
                }

                // Written back only on change, so a request whose booleans match the current bits
                // ends with no userAccountControl at all.
                if (newUac != uac)
                {
                    entity.Set(nameof(userAccountControl), newUac);
                    logger.Info($"Updating UAC from {uac:X} to {newUac:X} Path: {request.Path}");
                }

                // When nothing is left to write, the request is tagged with this policy's Id.
                if(entity.IsEmpty())
                    request.SetHandlerId(Id);
            }

        }

        public override Task PreGetAsync(GetObjectRequest request)
        {
            PrepareRequest(request);
            return Task.CompletedTask;
        }

        public override Task PreSearchAsync(SearchRequest request)
        {
            PrepareRequest(request);
            return Task.CompletedTask;
        }

        public override Task PostGetAsync(GetObjectRequest request)
        {
            if (request.Path.IsActiveDirectory() && request.Attributes.IsDefaultOrSelectedAnyOf(uacAttrNames))
            {
                var entity = request.GetResponse().Item;
                object uac = entity.Get(nameof(userAccountControl));
                // A missing or non-int value leaves the item without the derived booleans.
                if (uac != null && uac is int int_uac)
                {
                    entity.Set("accountEnabled", (int_uac & (int)AccountControlFlag.ADS_UF_ACCOUNTDISABLE) == 0, false);

                    foreach (var uacFlag in Enum.GetValues<accountControlFlag>())
                    {
                        entity.Set(uacFlag.ToString(), (int_uac & (int)uacFlag) != 0, false);
                    }
                }
            }
            return Task.CompletedTask;
        }

        private void PrepareRequest(ReadRequest request)
        {
            if (request.Path.IsActiveDirectory() && request.Attributes.IsDefaultOrSelectedAnyOf(uacAttrNames))
            {
                // With a default selection nothing is added; an explicit one needs the raw integer
                // because the booleans are computed from it.
                if (request.Attributes.IsAnySelected) //Some specific selected
                    request.Attributes.AddSelected(nameof(userAccountControl));
            }
        }

        /// <summary>
        /// A bit is changed only when needed: control 0x10 with flag 0x3 set gives 0x13. For a
        /// multi-bit flag, unset clears only when all its bits are on, so control 0x11 with flag
        /// 0x3 stays 0x11.
        /// </summary>
        private int UpdateFlag(int control, int flag, bool set)
        {
            if(set && (control & flag) != flag) //set
                control |= flag;
            else if (!set && (control & flag) == flag) //unset
                control &= ~flag;
            return control;
        }


        private bool IsHandledType(IEdmEntityType entityType)
        {
            if (accountTypes == null)
            {
                var userType = schema.GetEntityType("microsoft.ad.user");
                if (userType != null)
                {
                    accountTypes = schema.GetTypeHierarchy(userType, true)
                        .OfType<IEdmEntityType>()
                        .ToHashSet();
                    accountTypes.Add(userType);
                }
            }

            // Returns false for every type when the schema lacks the user type.
            return accountTypes != null && accountTypes.Contains(entityType);
        }


    }

}
