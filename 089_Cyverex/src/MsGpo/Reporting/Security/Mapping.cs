/*
 * Value type pairing an access mask, and optionally an object GUID string, with the access enum
 * value it stands for. The access-specifier creators build static arrays of these and pass them to
 * AccessMapper.
 */
using System;

namespace MsGpo.Reporting.Security
{
    /// <summary>
    /// Maps an access mask (and optional object guid) to an access specifier.
    /// </summary>
    public struct Mapping
    {
        public uint Mask
        {
            get;
            set;
        }

        public string ObjectGuid
        {
            get;
            set;
        }

        public Object Access
        {
            get;
            set;
        }

        internal Mapping(uint mask, Object access)
        {
            Mask = mask;
            ObjectGuid = null;
            Access = access;
        }

        internal Mapping(uint mask, string objectGuid, Object access)
        {
            Mask = mask;
            ObjectGuid = objectGuid;
            Access = access;
        }
    }
}
