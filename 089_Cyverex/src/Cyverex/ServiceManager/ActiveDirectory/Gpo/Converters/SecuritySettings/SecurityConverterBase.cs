/*
 * Converts security data from dynamic GPO setting objects into raw Windows security descriptors
 * and into the schema's securityDescriptor and securityPrincipal models. ConvertToSD gets a
 * RawSecurityDescriptor from ConvertToRawSD. That method parses the SDDL first with the domain SID
 * patched in, then unpatched. It builds the descriptor from owner, auditing and permission entries
 * when the SDDL is not a string or both parses fail. The raw result goes to the injected
 * descriptor converter, whose async calls are run synchronously. Trustees become principals singly
 * or from any enumerable, and derived converters share the log, descriptor converter and
 * serializer given to the constructor.
 */
using Cyverex.ServiceManager.ActiveDirectory.Contracts;
using Cyverex.ServiceManager.ActiveDirectory.Gpo.Utils;
using Cyverex.ServiceManager.Common.Contracts.Extensions;
using Cyverex.ServiceManager.Provider.Contracts.Serialization;
using Cyverex.ServiceManager.Schema.Contracts.Models.ActiveDirectory;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo.Converters.SecuritySettings;

internal abstract class SecurityConverterBase : GpoSettingConverterBase
{
    protected readonly ILog _log;
    protected readonly ISecurityDescriptorConverter _sdConverter;
    protected readonly IJsonSerializer _jsonSerializer;

    public SecurityConverterBase(ILog log, ISecurityDescriptorConverter sdConverter, IJsonSerializer jsonSerializer)
    {
        _log = log;
        _sdConverter = sdConverter;
        _jsonSerializer = jsonSerializer;
    }

    /// <summary>
    /// Returns null when the SDDL is null or empty, so from here the structured owner and ACL path
    /// is never used and callers must accept a null descriptor.
    /// </summary>
    protected securityDescriptor ConvertToSD(dynamic sd, IGpoSettingContext context)
    {
        securityDescriptor securityDescriptor = null;
        if (!string.IsNullOrEmpty(sd.SDDL as string))
        {
            var rawSD = ConvertToRawSD(sd, context.DomainSid);
            securityDescriptor = AsyncHelper.Run<securityDescriptor>(() => _sdConverter.ConvertSecurityDescriptorAsync(context.DomainId, rawSD));
        }
        return securityDescriptor;
    }

    protected RawSecurityDescriptor ConvertToRawSD(dynamic sd, SecurityIdentifier domainSid)
    {
        if (sd.SDDL is string sddl)
        {
            // The patched text is tried first and the original only if that fails; every failed
            // parse is logged with the original SDDL.
            var rawSD = TryConvertSD(SddlPatcher.ReplaceSid(sddl, domainSid)) ?? 
                        TryConvertSD(sddl);
            // When both parses fail, control falls through to building the descriptor from the
            // structured fields.
            if (rawSD is not null)
                return rawSD;

            RawSecurityDescriptor TryConvertSD(string sddl)
            {
                try
                {
                    return new RawSecurityDescriptor(sddl);
                }
                catch(Exception e)
                {
                    _log.Warn($"Cannot convert Security descriptor from SDDL: {sd.SDDL}", e);
                    return null;
                }
            }
        } 
        return ConvertToRawSecurityDescriptor(sd);
    }

    /// <summary>
    /// The group is always null and the owner is optional; each ACL exists only when its Present
    /// flag is set, and ACEs are appended at the end so enumeration order is kept.
    /// </summary>
    public static RawSecurityDescriptor ConvertToRawSecurityDescriptor(dynamic sd)
    {
        SecurityIdentifier owner = null;
        if(sd.Owner is not null)
        {
            owner = new SecurityIdentifier(sd.Owner.SID);
        }
        //SACL    
        RawAcl sacl = null;
        if (sd.AuditingPresent)
        {
            var auditing = sd.Auditing.TrusteeAuditing as IEnumerable<object>;
            // The sequence is enumerated twice, once here for the initial capacity and once to
            // fill the list.
            var saclCount = Enumerable.Count(auditing);
            sacl = new RawAcl(0, saclCount);
            foreach (dynamic flags in auditing)
            {
                var aceFlags = GetAceFlags(flags.Applicability, flags.Inherited);
                // Every audit entry is SystemAudit; "Success" sets the successful access flag,
                // "All" sets both audit flags and any other audit type sets the failed access flag.
                aceFlags |= flags.Type.Item == "Success" ? AceFlags.SuccessfulAccess
                    : flags.Type.Item == "All" ? AceFlags.AuditFlags : AceFlags.FailedAccess;
                int accessMask = (int)flags.AccessMask;
                var aceSid = new SecurityIdentifier(flags.Trustee.SID as string);
                var commonAce = new CommonAce(aceFlags, AceQualifier.SystemAudit, accessMask, aceSid, false, null);
                sacl.InsertAce(sacl.Count, commonAce);
            }
        }

        //DACL
        RawAcl dacl = null;
        if (sd.PermissionsPresent)
        {
            var permissions = sd.Permissions.TrusteePermissions as IEnumerable<object>;
            var daclCount = Enumerable.Count(permissions);
            dacl = new RawAcl(0, daclCount);
            foreach (dynamic flags in permissions)
            {
                var aceFlags = GetAceFlags(flags.Applicability, flags.Inherited);
                // The result is cast to AceQualifier, so "Allow" becomes AccessAllowed (0) and any
                // other type, such as "Deny", becomes AccessDenied (1).
                int aceType = flags.Type.Item == "Allow" ? 0 : 1;
                int accessMask = (int)flags.AccessMask;
                var aceSid = new SecurityIdentifier(flags.Trustee.SID);
                var commonAce = new CommonAce(aceFlags, (AceQualifier)aceType, accessMask, aceSid, false, null);
                dacl.InsertAce(dacl.Count, commonAce);
            }
        }


        // With both lists present the flags are SystemAclPresent, DiscretionaryAclPresent and
        // SelfRelative; with neither, only SelfRelative.
        return new RawSecurityDescriptor((sacl is not null? ControlFlags.SystemAclPresent : 0)   |
                                        (dacl is not null ? ControlFlags.DiscretionaryAclPresent : 0) |
                                        ControlFlags.SelfRelative,
                                        owner,
                                        null,
                                        sacl,
                                        dacl);
    }

    public securityPrincipal ConvertToSecurityPrincipal(string sid,string domainId)
    {
        return AsyncHelper.Run(() => _sdConverter.ConvertToSecurityPrincipalAsync(sid, domainId));
    }

    /// <summary>
    /// A trustee with a SID is resolved through the descriptor converter; otherwise a placeholder
    /// keeps the trustee's name and its null or empty SID, with path "undefined".
    /// </summary>
    public securityPrincipal ConvertFromTrustee(dynamic trustee, IGpoSettingContext context)
    {
        if (!string.IsNullOrEmpty(trustee.SID))
        {
            return ConvertToSecurityPrincipal(trustee.SID, context.DomainId);
        }
        else
        {
            return new()
            {
                sid = trustee.SID,
                objectName = trustee.Name,
                objectPath = "undefined",
                linkType = "microsoft.ad.directoryObject"
            };
        }
    }

    /// <summary>
    /// Returns null for input that is not enumerable; each element is converted only when ToArray
    /// runs.
    /// </summary>
    public securityPrincipal[] ConvertFromArray(dynamic trusteeArray, IGpoSettingContext context)
    {
        if (trusteeArray is not System.Collections.IEnumerable enumerable)
            return null;


        var items = enumerable.Cast<dynamic>();
        if (items is null) return null;

        var result = items.Select<dynamic, securityPrincipal>(a => ConvertFromTrustee(a, context));
        if (result is null) return null;
        return result.ToArray();
    }

    /// <summary>
    /// Example: ToSelf false, ToDescendantContainers true, other flags false and not inherited
    /// gives InheritOnly | ContainerInherit, meaning the ACE applies only to child containers.
    /// </summary>
    internal static AceFlags GetAceFlags(dynamic flags, bool inherited)
    {
        return (!flags.ToSelf ? AceFlags.InheritOnly : AceFlags.None)                 |
               (flags.ToDescendantObjects ? AceFlags.ObjectInherit : AceFlags.None)         |
               (flags.ToDescendantContainers ? AceFlags.ContainerInherit : AceFlags.None)   |
               (flags.ToDirectDescendantsOnly ? AceFlags.NoPropagateInherit : AceFlags.None) |
               (inherited ? AceFlags.Inherited : AceFlags.None);
    }
}
