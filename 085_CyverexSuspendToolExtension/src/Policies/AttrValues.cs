/*
 * Converts a directory attribute value, single or multi-valued, into a type tag plus an array of
 * XML-serializable items, and converts it back. The constructor classifies the input and swaps
 * DateTime and ADSI COM values for wrapper objects. GetValue reverses this, unwrapping each item
 * into a fresh COM object or DateTime. GetImage renders the stored items as comma-separated text.
 * NetAttrType and ArrObjects must agree, because GetValue casts every item to the wrapper type
 * that the tag names.
 */
using Cyverex.SuspendTool.Extension.Core;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Cyverex.SuspendTool.Extension.Policies
{
    [Serializable]
    public class AttrValues
    {
        /// <summary>
        /// Starts with the Unknwown tag and a null ArrObjects, a state for which GetImage returns
        /// an empty string and GetValue returns null.
        /// </summary>
        public AttrValues()
        {
            NetAttrType = NetAttrTypes.Unknwown;
        }

        public AttrValues(string strAttrLdapName, object initObject)
        {
            NetAttrType = NetAttrTypes.Unknwown;
            LdapAttrname = strAttrLdapName;

            if (initObject is Array)
            {
                // A byte array is one binary value, not a list of values, so it is stored whole as
                // a single item rather than byte by byte.
                if (initObject is byte[])
                {
                    NetAttrType = NetAttrTypes.ByteArray;
                    ArrObjects = new object[] { initObject };
                    return;
                }

                System.Collections.Generic.IList<object> objLst = new System.Collections.Generic.List<object>();
                // Each element is classified by its own type and the tag is overwritten for each
                // one, so with mixed element types the last recognized element decides
                // NetAttrType. Elements of unrecognized types are kept unwrapped.
                foreach (var item in (Array)initObject)
                {
                    object tmpItem = item;
                    if (item is byte[])
                    {
                        NetAttrType = NetAttrTypes.ByteArray;
                    }

                    if (item is bool)
                    {
                        NetAttrType = NetAttrTypes.Boolean;
                    }

                    if (item is string)
                    { 
                        NetAttrType = NetAttrTypes.String;
                    }

                    if (item is int)
                    { 
                        NetAttrType = NetAttrTypes.Int32;
                    }

                    if (item is DateTime)
                    {
                        NetAttrType = NetAttrTypes.DateTime;
                        // Wrapping makes each item match one of the types in the XmlArrayItem list
                        // on ArrObjects, which names the wrapper types rather than DateTime or the
                        // COM interfaces.
                        tmpItem = new DataTimeWraper((DateTime)item);
                    }

                    if (item is ActiveDs.IADsLargeInteger)
                    { 
                        NetAttrType = NetAttrTypes.ADsLargeInteger;
                        tmpItem = new ADsLargeIntegerWrapper(item);
                    }

                    if (item is ActiveDs.IADsDNWithBinary)
                    {
                        NetAttrType = NetAttrTypes.ADsDNWithBinary;
                        tmpItem = new ADsDNWithBinaryWrapper(item);
                    }

                    if (item is ActiveDs.IADsDNWithString)
                    { 
                        NetAttrType = NetAttrTypes.ADsDNWithString;
                        tmpItem = new ADsDNWithStringWrapper(item);
                    }

                    if (item is ActiveDs.IADsSecurityDescriptor)
                    {
                        NetAttrType = NetAttrTypes.ADsSecurityDescriptor;
                        // The descriptor wrapper is built without the item, so nothing of the
                        // descriptor is kept, and GetValue returns null for this tag.
                        tmpItem = new ADsSecurityDescriptorWrapper();
                    }

                    objLst.Add(tmpItem);
                }

                ArrObjects = objLst.ToArray();
                return;
            }

            // On the scalar path the checks run in sequence on the current initObject. Once it is
            // replaced by a wrapper, the later interface tests see the wrapper and not the COM
            // object.
            if (initObject is bool)
            {
                NetAttrType = NetAttrTypes.Boolean;
            }

            if (initObject is string)
            {
                NetAttrType = NetAttrTypes.String;
            }

            if (initObject is int)
            {
                NetAttrType = NetAttrTypes.Int32;
            }

            if (initObject is DateTime)
            {
                NetAttrType = NetAttrTypes.DateTime;
                initObject = new DataTimeWraper((DateTime)initObject);
            }

            if (initObject is ActiveDs.IADsLargeInteger)
            {
                NetAttrType = NetAttrTypes.ADsLargeInteger;
                initObject = new ADsLargeIntegerWrapper(initObject);
            }

            if (initObject is ActiveDs.IADsDNWithBinary)
            {
                NetAttrType = NetAttrTypes.ADsDNWithBinary;
                initObject = new ADsDNWithBinaryWrapper(initObject);
            }

            if (initObject is ActiveDs.IADsDNWithString)
            {
                NetAttrType = NetAttrTypes.ADsDNWithString;
                initObject = new ADsDNWithStringWrapper(initObject);
            }

            if (initObject is ActiveDs.IADsSecurityDescriptor)
            {
                NetAttrType = NetAttrTypes.ADsSecurityDescriptor;
                initObject = new ADsSecurityDescriptorWrapper();
            }

            // ArrObjects has not been set on this path, so the value becomes a one-element array.
            // For example, null input matches no check and gives {null} with the Unknwown tag.
            if (ArrObjects == null)
            {
                ArrObjects = new object[] { initObject };
            }
        }

        /// <summary>
        /// Attribute type
        /// </summary>
        [XmlAttribute("AttrType")]
        public NetAttrTypes NetAttrType { get; set; }

        /// <summary>
        /// Attribute LDAP name
        /// </summary>
        [XmlAttribute("LdapAttrName")]
        public string LdapAttrname { get; set; }

        /// <summary>
        /// Values
        /// </summary>
        [XmlArray("Values")]
        [XmlArrayItem("bool", typeof(bool))]
        [XmlArrayItem("String", typeof(string))]
        [XmlArrayItem("Int32", typeof(int))]
        [XmlArrayItem("ByteArray", typeof(byte[]))]
        [XmlArrayItem("DateTime", typeof(DataTimeWraper))]
        [XmlArrayItem("LargeInteger", typeof(ADsLargeIntegerWrapper))]
        [XmlArrayItem("DNWithBinary", typeof(ADsDNWithBinaryWrapper))]
        [XmlArrayItem("DNWithString", typeof(ADsDNWithStringWrapper))]
        [XmlArrayItem("SecDescr", typeof(ADsSecurityDescriptorWrapper))]
        public object[] ArrObjects { get; set; }

        /// <summary>
        /// One stored item is returned bare and several as an object[], with wrapper items turned
        /// back into new COM objects or DateTime values. The Unknwown and ADsSecurityDescriptor
        /// tags fall to default and give null.
        /// </summary>
        public object GetValue()
        {
            switch (NetAttrType)
            {
                case NetAttrTypes.String:
                case NetAttrTypes.ByteArray:
                case NetAttrTypes.Int32:
                case NetAttrTypes.Boolean:
                    // Plain types are returned as stored, and an empty array returns the empty
                    // array itself.
                    if (ArrObjects.Length == 1)
                    {
                        return ArrObjects[0];
                    }
                    else
                    { 
                        return ArrObjects; 
                    }
                case NetAttrTypes.DateTime:
                    if (ArrObjects.Length == 1)
                    {
                        return ((DataTimeWraper)ArrObjects[0]).Value;
                    }
                    else
                    {
                        // For example, two stored DataTimeWraper items give an object[] holding
                        // two DateTime values.
                        return ArrObjects.Select(i => ((DataTimeWraper)i).Value).Cast<object>().ToArray();
                    }
                case NetAttrTypes.ADsLargeInteger:
                    if (ArrObjects.Length == 1)
                    {
                        return ((ADsLargeIntegerWrapper)ArrObjects[0]).Value;
                    }
                    else
                    {
                        return ArrObjects.Select(i => ((ADsLargeIntegerWrapper)i).Value).Cast<object>().ToArray();
                    }
                case NetAttrTypes.ADsDNWithString:
                    if (ArrObjects.Length == 1)
                    {
                        return ((ADsDNWithStringWrapper)ArrObjects[0]).Value;
                    }
                    else
                    {
                        return ArrObjects.Select(i => ((ADsDNWithStringWrapper)i).Value).Cast<object>().ToArray();
                    }
                case NetAttrTypes.ADsDNWithBinary:
                    if (ArrObjects.Length == 1)
                    {
                        return ((ADsDNWithBinaryWrapper)ArrObjects[0]).Value;
                    }
                    else
                    {
                        return ArrObjects.Select(i => ((ADsDNWithBinaryWrapper)i).Value).Cast<object>().ToArray();
                    }
                default:
                        return null;
            }
        }

        /// <summary>
        /// Returns an empty string for a null or empty ArrObjects. A single non-null item gives its
        /// own ToString text. Otherwise the strings of the non-null items are joined with commas,
        /// so {"a", null, "b"} gives "a,b" and {null} gives an empty string.
        /// </summary>
        public string GetImage()
        {
            if (ArrObjects == null)
            {
                return string.Empty;
            }

            var nCnt = ArrObjects.Count();
            if (nCnt == 0)
            {
                return string.Empty;
            }

            if (nCnt == 1 && ArrObjects[0] != null)
            {
                return ArrObjects[0].ToString();
            }

            System.Collections.Generic.List<string> lValues = new System.Collections.Generic.List<string>();
            foreach (var item in ArrObjects)
            {
                if (item != null)
                {
                    lValues.Add(item.ToString());
                }
            }

            return string.Join(",", lValues.ToArray());
        }
    }
}
