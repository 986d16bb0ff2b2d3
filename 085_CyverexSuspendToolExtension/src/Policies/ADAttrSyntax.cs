/*
 * Maps a schema attribute's AttributeSyntax string and OMSyntax number to an ADSI syntax tag and a
 * .NET-side type tag, using a fixed static table. GetNetAttrTypes scans the table in order and
 * returns the first record where both keys match. When no record matches, it returns a new record
 * whose only set field is NetSyntax = Unknwown.
 */
using System;

namespace Cyverex.SuspendTool.Extension.Policies
{
    #region ADAttrSyntaxRecord
    /// <summary>
    /// One table row: the AttributeSyntax and OMSyntax pair is the lookup key, and Syntax and
    /// NetSyntax are the types that key resolves to.
    /// </summary>
    public class ADAttrSyntaxRecord
    {
        public ADAttributeSyntax Syntax { get; set; }
        public string AttributeSyntax { get; set; }
        public int OMSyntax { get; set; }
        public NetAttrTypes NetSyntax { get; set; }
    }
    #endregion

    #region ADAttrSyntaxes
    internal class ADAttrSyntaxes
    {
        private static ADAttrSyntaxRecord[] Syntaxes =
        {
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_DN_STRING,
                AttributeSyntax = "2.5.5.1",
                OMSyntax = 127,
                NetSyntax = NetAttrTypes.String
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_CASE_IGNORE_STRING,
                AttributeSyntax = "2.5.5.2",
                OMSyntax = 6,
                NetSyntax = NetAttrTypes.String
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_CASE_IGNORE_STRING,
                AttributeSyntax = "2.5.5.4",
                OMSyntax = 20,
                NetSyntax = NetAttrTypes.String
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_PRINTABLE_STRING,
                AttributeSyntax = "2.5.5.5",
                OMSyntax = 19,
                NetSyntax = NetAttrTypes.String
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_PRINTABLE_STRING,
                AttributeSyntax = "2.5.5.5",
                OMSyntax = 22,
                NetSyntax = NetAttrTypes.String
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_NUMERIC_STRING,
                AttributeSyntax = "2.5.5.6",
                OMSyntax = 18,
                NetSyntax = NetAttrTypes.String
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_DN_WITH_BINARY,
                AttributeSyntax = "2.5.5.7",
                OMSyntax = 127,
                NetSyntax = NetAttrTypes.ADsDNWithBinary
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_BOOLEAN,
                AttributeSyntax = "2.5.5.8",
                OMSyntax = 1,
                NetSyntax = NetAttrTypes.Boolean
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_INTEGER,
                AttributeSyntax = "2.5.5.9",
                OMSyntax = 2,
                NetSyntax = NetAttrTypes.Int32
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_INTEGER,
                AttributeSyntax = "2.5.5.9",
                OMSyntax = 10,
                NetSyntax = NetAttrTypes.Int32
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_OCTET_STRING,
                AttributeSyntax = "2.5.5.10",
                OMSyntax = 4,
                NetSyntax = NetAttrTypes.ByteArray
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_OCTET_STRING,
                AttributeSyntax = "2.5.5.10",
                OMSyntax = 127,
                NetSyntax = NetAttrTypes.ByteArray
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_UTC_TIME,
                AttributeSyntax = "2.5.5.11",
                OMSyntax = 23,
                NetSyntax = NetAttrTypes.DateTime
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_UTC_TIME,
                AttributeSyntax = "2.5.5.11",
                OMSyntax = 24,
                NetSyntax = NetAttrTypes.DateTime
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_CASE_IGNORE_STRING,
                AttributeSyntax = "2.5.5.12",
                OMSyntax = 64,
                NetSyntax = NetAttrTypes.String
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_CASE_IGNORE_STRING,
                AttributeSyntax = "2.5.5.13",
                OMSyntax = 127,
                NetSyntax = NetAttrTypes.String
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_DN_WITH_STRING,
                AttributeSyntax = "2.5.5.14",
                OMSyntax = 127,
                NetSyntax = NetAttrTypes.ADsDNWithString
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_NT_SECURITY_DESCRIPTOR,
                AttributeSyntax = "2.5.5.15",
                OMSyntax = 66,
                NetSyntax = NetAttrTypes.ADsSecurityDescriptor
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_LARGE_INTEGER,
                AttributeSyntax = "2.5.5.16",
                OMSyntax = 65,
                NetSyntax = NetAttrTypes.ADsLargeInteger
            },
            new ADAttrSyntaxRecord
            {
                Syntax = ADAttributeSyntax.ADSTYPE_OCTET_STRING,
                AttributeSyntax = "2.5.5.17",
                OMSyntax = 4,
                NetSyntax = NetAttrTypes.ByteArray
            }
        };


        public static ADAttrSyntaxRecord GetNetAttrTypes(string attributeSyntax, int oMSyntax)
        {
            foreach (var item in Syntaxes)
            {
                // The syntax string is compared ordinally and ignoring case, while OMSyntax must
                // be equal exactly; a null attributeSyntax compares unequal to every row and so
                // also reaches the fallback.
                if (String.Compare(attributeSyntax, item.AttributeSyntax, StringComparison.OrdinalIgnoreCase) == 0 && oMSyntax == item.OMSyntax)
                {
                    return item;
                }
            }
            // A miss never yields null: the returned record has a null AttributeSyntax, OMSyntax 0
            // and the default Syntax, so failure must be detected through NetSyntax, not through
            // the reference.
            return new ADAttrSyntaxRecord
            {
                NetSyntax = NetAttrTypes.Unknwown
            };
        }
    }
    #endregion
}
