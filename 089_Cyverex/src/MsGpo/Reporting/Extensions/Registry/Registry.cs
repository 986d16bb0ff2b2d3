using System;
using System.Collections;
using System.Globalization;
using System.Xml.Serialization;
using MsGpo.Reporting.Utilities;
using System.IO;

namespace MsGpo.Reporting.Extensions.Registry
{
    [XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Registry")]
    public class RegistrySetting : PolicySetting
    {
        public string KeyPath { get; set; }
        /// <summary>
        /// Always false from the internal constructors; only SetAdmSetting sets it to true.
        /// </summary>
        public bool AdmSetting { get; set; }
        /// <summary>
        /// Item holds either a command string or a RegistryValue, and its runtime type chooses the
        /// XML element name; Equals and the lookups in RegUtility rely on these being the only two
        /// kinds.
        /// </summary>
        [XmlElement("Command", typeof(string))]
        [XmlElement("Value", typeof(RegistryValue))]
        public object Item { get; set; }

        public RegistrySetting()
        {
        }

        /// <summary>
        /// Initialize an instance of Registry setting
        /// </summary>
        /// <param name="strKeyName">Name of the Registry Subkey</param>
        /// <param name="strValueName">Value name</param>
        /// <param name="itemChoice">Value type</param>
        /// <param name="objValue">Value data</param>
        internal RegistrySetting(string strKeyName, string strValueName, int itemChoice, object objValue)
        {
            AdmSetting = false;
            KeyPath = strKeyName;
            this.Item = new RegistryValue(strValueName, itemChoice, objValue);
        }

        /// <summary>
        /// Initialize an instance of Registry setting
        /// </summary>
        /// <param name="strKeyName">Name of hte Registry Subkey</param>
        /// <param name="strValueName">Value name</param>
        /// <param name="itemChoice">Value type</param>
        internal RegistrySetting(string strKeyName, string strValueName, int itemChoice)
        {
            AdmSetting = false;
            KeyPath = strKeyName;
            Item = new RegistryValue(strValueName, itemChoice, null);
        }

        /// <summary>
        /// Initialize an instance of Registry setting
        /// </summary>
        /// <param name="strKeyName">Name of the Registry Subkey</param>
        /// <param name="strCommand">Command</param>
        internal RegistrySetting(string strKeyName, string strCommand)
        {
            AdmSetting = false;
            KeyPath = strKeyName;
            Item = strCommand;
        }

        /// <summary>
        /// Initialize an instance of Registry setting
        /// </summary>
        /// <param name="strKeyName">Name of the Registry Subkey</param>
        internal RegistrySetting(string strKeyName)
        {
            AdmSetting = false;
            KeyPath = strKeyName;
            Item = null;
        }

        internal void SetAdmSetting()
        {
            this.AdmSetting = true;
        }
        /// <summary>
        ///     Return the hashcode for this instance.
        /// </summary>
        /// <returns>
        ///     The GetHashCode method returns the computed hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // KeyPath is lowercased before hashing because Equals compares key paths ignoring
            // case; a setting with a null KeyPath makes this throw.
            int regValueHash = Item == null ? 0 : Item.GetHashCode();

            return KeyPath.ToLower(CultureInfo.InvariantCulture).GetHashCode() ^ regValueHash;
        }

        /// <summary>
        ///  Does a comparison of two Registry Settings objects.
        /// </summary>
        /// <param name="objValue">The other object to compare with</param>
        /// <returns>
        ///  A value indicating whether the two objects are the same.
        /// </returns>
        public override bool Equals(object objValue)
        {
            // comparing with null
            if ((objValue == null) || (!(objValue is RegistrySetting)))
            {
                return false;
            }

            // compare the Registry Settings
            RegistrySetting otherKey = (RegistrySetting)objValue;
            if (otherKey == null || ((KeyPath == null && otherKey.KeyPath != null) || (KeyPath != null && otherKey.KeyPath == null)))
            {
                return false;
            }
            // Two settings that both have a null KeyPath are equal, whatever their Items are.
            if (KeyPath == null)
            {
                return true;
            }

            // Check Key Path name
            if (String.Compare(KeyPath, otherKey.KeyPath, true, CultureInfo.InvariantCulture) != 0)
            {
                return false;
            }

            // Check item is null
            if (Item == null && otherKey.Item == null)
            {
                return true;
            }

            // Check whether types are different or Item is null
            if (Item == null || otherKey.Item == null || Item.GetType() != otherKey.Item.GetType())
            {
                return false;
            }

            // Check item contents
            if (otherKey.Item.GetType() == typeof(string))
            {
                return (string)Item == (string)otherKey.Item;
            }
            else
            {
                RegistryValue regValue = (RegistryValue)(this.Item);
                RegistryValue otherValue = (RegistryValue)(otherKey.Item);
                // Check null
                if ((regValue == null && otherValue != null) || (regValue != null && otherValue == null))
                {
                    return false;
                }
                return (regValue == null) ? true : regValue.Equals(otherValue);
            }
        }
    }

    [XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Registry")]
    public class RegistryValue
    {
        public string Name { get; set; }
        [XmlElement("String", typeof(string))]
        [XmlElement("ExpString", typeof(string))]
        [XmlElement("MultiString", typeof(string[]))]
        [XmlElement("Number", typeof(uint))]
        [XmlElement("LongNumber", typeof(ulong))]
        [XmlElement("Unknown", typeof(UnknownType))]
        [XmlChoiceIdentifierAttribute("Type")]
        public object Item { get; set; }
        [XmlIgnore]
        public RegType Type { get; set; }

        /// <summary>
        /// Initialize an instance of RegistryValue
        /// </summary>
        public RegistryValue()
        {
            Name = null;
            Item = null;
            Type = RegType.String;
        }

        /// <summary>
        /// Initialize an instance of RegistryValue
        /// </summary>
        /// <param name="valueName">Name of Registry ValueName</param>
        /// <param name="regType">Type of Registry Value</param>
        /// <param name="objValue">Value of Value Name</param>
        public RegistryValue(string valueName, int regType, object objValue)
        {
            this.Name = valueName;
            // With no data, the value is recorded as Unknown with the original type code and null
            // data, whatever that code was; the typed getters for numbers or strings will not work
            // on it.
            if (objValue == null)
            {
                this.Type = RegType.Unknown;
                this.Item = new UnknownType((ulong)regType, null);
                return;
            }

            if (objValue.GetType() == typeof(string))
            {
                string strValue = (string)objValue;
                switch (regType)
                {
                    case (int)RegType.Number:
                        this.Type = (RegType)regType;
                        this.Item = Convert.ToUInt32(strValue, CultureInfo.InvariantCulture);
                        break;
                    case (int)RegType.LongNumber:
                        this.Type = (RegType)regType;
                        this.Item = Convert.ToUInt64(strValue, CultureInfo.InvariantCulture);
                        break;
                    case (int)RegType.String:
                    case (int)RegType.ExpString:
                        this.Type = (RegType)regType;
                        this.Item = strValue;
                        break;
                    case (int)RegType.MultiString:
                        this.Type = (RegType)regType;
                        // A single string becomes a one-element multi-string array; no splitting
                        // on separators is done.
                        this.Item = new string[] { strValue };
                        break;
                    // From a string, only the five known types can be built; an unknown type code
                    // here throws instead of falling back to UnknownType as the byte path does.
                    default:
                        throw new ReportingDataException("Errors.Extensions.Registry.UnexpectedType", $"RegistryValue: {Name}-{strValue}", null, null);
                }
            }
            else
            {
                // Any non-string, non-null data is cast to byte[]; passing another type throws
                // InvalidCastException here. Data read from the file always takes this path.
                byte[] valueData = (byte[])objValue;
                switch (regType)
                {
                    case (int)RegType.Number:
                        this.Type = (RegType)regType;
                        this.Item = ByteConverter.ConvertToUInt32(valueData);
                        break;
                    case (int)RegType.LongNumber:
                        this.Type = (RegType)regType;
                        this.Item = ByteConverter.ConvertToUInt64(valueData);
                        break;
                    case (int)RegType.String:
                    case (int)RegType.ExpString:
                        this.Type = (RegType)regType;
                        string str = ByteConverter.ConvertToString(valueData);
                        this.Item = str;
                        break;
                    case (int)RegType.MultiString:
                        this.Type = (RegType)regType;
                        this.Item = ByteConverter.ConvertToStrings(valueData);
                        break;
                    // Type codes outside the known set keep their raw bytes in an UnknownType, so
                    // nothing is lost when the value is serialized as "Unknown" hexBinary.
                    default:
                        this.Type = RegType.Unknown;
                        this.Item = new UnknownType((ulong)regType, valueData);
                        break;
                }
            }
        }

        /// <summary>
        /// Initialize an instance of RegistryValue that contains a number.
        /// </summary>
        /// <param name="valueName">Name of the Registry Value Name</param>
        /// <param name="itemValue">Value of the Registry Value Name</param>
        public RegistryValue(string valueName, uint itemValue)
        {
            this.Name = valueName;
            this.Type = RegType.Number;
            this.Item = itemValue;
        }

        /// <summary>
        /// Initialize an instance of RegistryValue that contains a long number.
        /// </summary>
        /// <param name="valueName">Name of the Registry Value Name</param>
        /// <param name="itemValue">Value of the Registry Value Name</param>
        public RegistryValue(string valueName, ulong itemValue)
        {
            this.Name = valueName;
            this.Type = RegType.LongNumber;
            this.Item = itemValue;
        }

        /// <summary>
        /// Initialize an instance of RegistryValue that contains a String.
        /// </summary>
        /// <param name="valueName">Name of the Registry Value Name</param>
        /// <param name="itemValue">Value of the Registry Value Name</param>
        public RegistryValue(string valueName, string itemValue)
        {
            this.Name = valueName;
            this.Type = RegType.String;
            this.Item = itemValue;
        }

        public uint GetNumber()
        {
            // Converting the Value to UInt32
            return (this.Type == RegType.Number ? Convert.ToUInt32(this.Item, CultureInfo.InvariantCulture) : Convert.ToUInt32((string)(this.Item), CultureInfo.InvariantCulture));
        }

        public ulong GetLongNumber()
        {
            // Converting the Value to UInt64
            return (this.Type == RegType.LongNumber ? Convert.ToUInt64(this.Item, CultureInfo.InvariantCulture) : Convert.ToUInt64((string)(this.Item), CultureInfo.InvariantCulture));
        }

        public string GetString()
        {
            // Converting the Value to String
            if ((int)this.Type != (int)RegType.String && (int)this.Type != (int)RegType.ExpString)
            {
                throw new ReportingDataException("Errors.Extensions.Registry.UnexpectedType", Name, null, null);
            }
            return (string)this.Item;
        }

        public string[] GetStrings()
        {
            // Converting the Value to Strings[]
            if ((int)this.Type != (int)RegType.MultiString)
            {
                throw new ReportingDataException("Errors.Extensions.Registry.UnexpectedType", Name, null, null);
            }
            return (string[])this.Item;
        }

        /// <summary>
        /// Get a String array assuming that Registry Value data is a MULTI_SZ
        /// </summary>
        /// <returns>A String array</returns>
        public string[] GetStringArray()
        {
            // No type check is made; Item must be an UnknownType, so calling this on a typed value
            // throws InvalidCastException.
            return ByteConverter.ConvertToStrings(((UnknownType)this.Item).Data);
        }

        public byte[] GetByteValue()
        {
            // Converting the Value to Binary
            if (this.Type != RegType.Unknown)
            {
                throw new ReportingDataException("Errors.Extensions.Registry.UnexpectedType", Name, null, null);
            }
            return ((UnknownType)this.Item).Data;
        }

        public long GetQWord()
        {
            // Converting the Value to QWORD
            if (this.Type != RegType.Unknown)
            {
                throw new ReportingDataException("Errors.Extensions.Registry.UnexpectedType", Name, null, null);
            }
            return ByteConverter.ConvertToQWord(((UnknownType)this.Item).Data);
        }

        /// <summary>
        ///     Return the hashcode for this instance.
        /// </summary>
        /// <returns>
        ///     The GetHashCode method returns the computed hash code.
        /// </returns>
        public override int GetHashCode()
        {
            int regItemHash = (this.Item != null ? this.Item.GetHashCode() : 0);

            // The name is lowercased with the invariant culture so names differing only in case
            // hash alike, matching the case-insensitive name check in Equals.
            return Name.ToLower(CultureInfo.InvariantCulture).GetHashCode() ^ regItemHash ^ (int)this.Type;
        }

        /// <summary>
        /// Does a comparison of two extended registry value objects.
        /// </summary>
        /// <param name="objValue">The other object to compare with</param>
        /// <returns>
        /// A value indicating whether the two objects are the same.
        /// </returns>
        public override bool Equals(object objValue)
        {
            // comparing with null
            if ((objValue == null) || (!(objValue is RegistryValue)))
            {
                return false;
            }

            // extract a object of RegRegistryValue
            RegistryValue regValue = (RegistryValue)objValue;
            // Two values whose Items are both null are not equal, since a null Item on the other
            // object always returns false here.
            if (regValue == null || regValue.Item == null)
            {
                return false;
            }

            // first compare the 'name of value' and 'type'
            if ((String.Compare(this.Name, regValue.Name, StringComparison.OrdinalIgnoreCase) != 0) || (this.Type != regValue.Type))
            {
                return false;
            }

            // then compare the values
            return this.Item.Equals(regValue.Item);
        }
    }

    [XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Registry")]
    public class RegistryValues
    {
        private ArrayList valueField;

        [XmlElement("Value", typeof(RegistrySetting))]
        public ArrayList Value
        {
            get
            {
                return this.valueField;
            }
            set
            {
                this.valueField = value;
            }
        }

        /// <summary>
        /// Initialize an empty registry values instance
        /// </summary>
        public RegistryValues()
        {
            this.valueField = null;
        }

        /// <summary>
        /// Initialize an instance of registry values object
        /// </summary>
        /// <param name="strRegistryPolFile">
        /// Registry Path of the Regustry.pol file
        /// </param>
        public RegistryValues(String strRegistryPolFile)
        {
            this.valueField = new ArrayList();
            byte[] value = new byte[4];
            // A missing file gives an empty but non-null list rather than an error.
            if (!File.Exists(strRegistryPolFile))
            {
                return;
            }
            // Registry file exists, read it
            FileStream regFile = new FileStream(strRegistryPolFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            using (regFile)
            {
                // check registry signature
                if (regFile.Read(value, 0, value.Length) != value.Length)
                {
                    throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                }
                // The first four bytes must match the signature exactly, and the next four the
                // version, before any record is read.
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] != RegistryConstants.REGFILE_SIGNATURE[i])
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                }
                // check registry version
                if (regFile.Read(value, 0, value.Length) != value.Length)
                {
                    throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                }
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] != RegistryConstants.REGISTRY_FILE_VERSION[i])
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                }

                // Parses records until end of file or until a character other than the key-open
                // marker is read; either one ends the loop with no error, so anything after that
                // point is ignored.
                while (true)
                {
                    if (regFile.Position == regFile.Length)
                    {
                        return;
                    }
                    char ch = FileUtil.ReadChar(regFile);
                    if (ch != RegistryConstants.KEY_OPEN)
                    {
                        return;
                    }

                    string keyName = FileUtil.ReadString(regFile);
                    if (keyName == null)
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                    ch = FileUtil.ReadChar(regFile);
                    if (ch != RegistryConstants.SEMICOLON)
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                    string valueName = FileUtil.ReadString(regFile);
                    ch = FileUtil.ReadChar(regFile);
                    if (ch != RegistryConstants.SEMICOLON)
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                    int valueType = FileUtil.ReadInt(regFile);
                    ch = FileUtil.ReadChar(regFile);
                    if (ch != RegistryConstants.SEMICOLON)
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                    int valueSize = FileUtil.ReadInt(regFile);
                    ch = FileUtil.ReadChar(regFile);

                    if (ch != RegistryConstants.SEMICOLON)
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                    // The length is checked against the bytes left in the file before allocating,
                    // so a negative or oversized length is rejected instead of causing a huge
                    // allocation or a short read.
                    if (valueSize < 0 || valueSize > regFile.Length - regFile.Position)
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                    byte[] byValue = new byte[valueSize];
                    if (regFile.Read(byValue, 0, valueSize) != valueSize)
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                    ch = FileUtil.ReadChar(regFile);
                    if (ch != RegistryConstants.KEY_CLOSE)
                    {
                        throw new ReportingDataException("Errors.Extensions.InvalidFileFormat", strRegistryPolFile, null, null);
                    }
                    // ADM files VALUENAME can be '*' and TYPE 2 but sometimes without VALUE,
                    // ADMX can be '**Del.valueName' and TYPE 0 but sometimes without VALUE
                    if ((valueName == null && (valueSize == 0) && (valueType == 0)) || ((valueName != null) && valueName.StartsWith("**")))
                    {
                        this.valueField.Add(new RegistrySetting(keyName, valueName));
                        continue;
                    }
                    // A missing value name becomes an empty string here so RegistryValue.Name is
                    // not null for data-bearing entries; GetHashCode on RegistryValue calls
                    // Name.ToLower and would throw on null.
                    if (valueName == null)
                        valueName = "";
                    this.Value.Add(new RegistrySetting(keyName, valueName, valueType, byValue));
                }
            }
        }

        /// <summary>
        /// Get the Arraylist of Registry values
        /// </summary>
        /// <returns>Arraylist of Registry values</returns>
        public ArrayList GetValue()
        {
            return this.Value;
        }

        /// <summary>
        /// This is a shallow copy: the list can be changed on its own, but the RegistrySetting
        /// objects inside are shared.
        /// </summary>
        public ArrayList GetValueCopy()
        {
            return (ArrayList)(this.Value.Clone());
        }

        /// <summary>
        /// Remove a Registry Setting from this collection of Settings
        /// </summary>
        /// <param name="regSetting">Registry Setting to remove</param>
        public void Remove(RegistrySetting regSetting)
        {
            // Removal goes through RegistrySetting.Equals, so the first setting equal to the one
            // given is removed, even if it is a different instance.
            this.Value.Remove(regSetting);
        }

        /// <summary>
        /// Determine whether this is empty?
        /// </summary>
        /// <returns>true if empty, false otherwise.</returns>
        public bool IsEmpty()
        {
            // After the parameterless constructor Value is null, so this throws until a list is
            // assigned.
            if (this.Value.Count == 0)
            {
                return true;
            }
            return false;
        }
    }

    public class RegUtility
    {
        ArrayList regSettingSortedList;

        /// <summary>
        /// To obtain list of subkeys under this key path
        /// </summary>
        /// <param name="regSettings">List of RegistrySetting</param>
        public RegUtility(ArrayList regSettings)
        {
            this.regSettingSortedList = regSettings;
        }

        /// <summary>
        /// Obtain the subkeys present under this keypath
        /// </summary>
        /// <param name="keyPath">the key path</param>
        /// <returns>Key paths of the subkeys, null if none</returns>
        public String[] SubKeys(String keyPath)
        {
            SortedList completeSubkeys = new SortedList();
            String[] ret = null;
            for (int i = 0; i < this.regSettingSortedList.Count; i++)
            {
                // A key counts as a subkey only if it starts with keyPath (ignoring case), is not
                // keyPath itself, has a backslash right after the prefix, and has at least one
                // character after that backslash. For "A\B" the key "A\B\C" matches, while "A\BC"
                // and "A\B\" do not.
                if ((String.Compare(keyPath, 0, ((RegistrySetting)regSettingSortedList[i]).KeyPath, 0,
                    keyPath.Length, true, CultureInfo.InvariantCulture) == 0)
                    && (String.Compare(keyPath, ((RegistrySetting)regSettingSortedList[i]).KeyPath,
                    true, CultureInfo.InvariantCulture) != 0)
                    && (((RegistrySetting)regSettingSortedList[i]).KeyPath[keyPath.Length] == '\\')
                    && (((RegistrySetting)regSettingSortedList[i]).KeyPath.Length != (keyPath.Length + 1)))
                    if (!completeSubkeys.ContainsKey(((RegistrySetting)regSettingSortedList[i]).KeyPath))
                        completeSubkeys.Add(((RegistrySetting)regSettingSortedList[i]).KeyPath, 0);
            }
            // Returns null rather than an empty array when there are no subkeys.
            if (completeSubkeys.Count != 0)
            {
                ret = new String[completeSubkeys.Count];
                completeSubkeys.Keys.CopyTo(ret, 0);
            }
            return ret;
        }

        /// <summary>
        /// Get a list of settings under the specified keypath
        /// </summary>
        /// <param name="keyPath">Actual keypath to obtain the values for</param>
        /// <returns>RegUtility Object, NULL on failure</returns>
        public RegUtility Values(String keyPath)
        {
            ArrayList regList = new ArrayList();
            for (int i = 0; i < this.regSettingSortedList.Count; i++)
            {
                if (String.Compare(keyPath, ((RegistrySetting)regSettingSortedList[i]).KeyPath,
                    true, CultureInfo.InvariantCulture) == 0)
                    regList.Add(regSettingSortedList[i]);
            }
            // Returns null rather than an empty RegUtility when no setting has this key path.
            return (regList.Count == 0 ? null : new RegUtility(regList));
        }

        /// <summary>
        /// Get the valuename of the given keypath
        /// </summary>
        /// <param name="keyPath">Path of the key to look for</param>
        /// <param name="valueName">Value name</param>
        /// <returns>RegistryValue object</returns>
        public RegistryValue Value(String keyPath, String valueName)
        {
            RegistrySetting keySetting = this.GetKey(keyPath, valueName);
            // GetKey returns only settings whose Item is a RegistryValue, so this cast cannot
            // fail.
            return (keySetting == null ? null : (RegistryValue)keySetting.Item);
        }

        public RegistrySetting GetKey(int i)
        {
            if (this.regSettingSortedList == null)
                return null;
            // Only too-large indexes return null; a negative index is passed on to ArrayList,
            // which throws.
            if (i >= this.regSettingSortedList.Count)
                return null;
            return ((RegistrySetting)this.regSettingSortedList[i]);
        }

        public RegistrySetting GetKey(String keyPath, String valueName)
        {
            for (int i = 0; i < this.regSettingSortedList.Count; i++)
            {
                if (String.Compare(keyPath, ((RegistrySetting)regSettingSortedList[i]).KeyPath,
                    true, CultureInfo.InvariantCulture) == 0)
                {
                    RegistrySetting settingValue = (RegistrySetting)regSettingSortedList[i];
                    // Settings that hold a command string or nothing are skipped, because they
                    // have no value name to match.
                    if ((settingValue.Item != null) && (settingValue.Item.GetType() != typeof(string)))
                    {
                        RegistryValue regValue = (RegistryValue)settingValue.Item;
                        if (String.Compare(valueName, regValue.Name, true, CultureInfo.InvariantCulture) == 0)
                        {
                            return settingValue;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes two key and checks if one is subkey to another
        /// </summary>
        /// <param name="strSourceKey">first key</param>
        /// <param name="strKeyToCheck">Second Key</param>
        /// <returns>Boolean flag to indicate if two is a subkey or not</returns>
        public static bool IsSubKey(String strSourceKey, String strKeyToCheck)
        {
            // First check if the two keys are equal
            if (String.Compare(strSourceKey, strKeyToCheck, true,
                CultureInfo.InvariantCulture) == 0)
            {
                return true;
            }
            // Checks the first strKeyToCheck.Length + 1 characters against the key followed by a
            // backslash, so "A\B" is a subkey of "A", but "AB" is not.
            if (String.Compare(strSourceKey, 0, strKeyToCheck + "\\", 0,
                strKeyToCheck.Length + 1, true, CultureInfo.InvariantCulture) == 0)
            {
                return true;
            }
            return false;
        }
    }

    [XmlTypeAttribute(Namespace = "http://www.microsoft.com/GroupPolicy/Settings/Registry")]
    public class UnknownType
    {

        private ulong typeField;

        private byte[] dataField;


        public ulong Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        [XmlElement(DataType = "hexBinary")]
        public byte[] Data
        {
            get
            {
                return this.dataField;
            }
            set
            {
                this.dataField = value;
            }
        }


        public UnknownType()
        {
            this.typeField = 0;
            this.dataField = null;
        }


        public UnknownType(ulong iType, byte[] iData)
        {
            this.typeField = iType;
            this.dataField = iData;
        }


        /// <summary>
        ///     Return the hashcode for this instance.
        /// </summary>
        /// <returns>
        ///     The GetHashCode method returns the computed hash code.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash starts from the low 32 bits of the type code and XORs in each byte, so it
            // only touches the lowest 8 bits. Type 3 with bytes {1, 2} gives 3 ^ 1 ^ 2 = 0.
            int byteHash = (int)(this.typeField);
            if (this.dataField != null)
            {
                foreach (byte elem in this.dataField)
                {
                    byteHash = byteHash ^ elem;
                }
            }
            return byteHash;
        }


        /// <summary>
        /// Does a comparison of two extended registry value objects.
        /// </summary>
        /// <param name="objValue">The other object to compare with</param>
        /// <returns>
        /// A value indicating whether the two objects are the same.
        /// </returns>
        public override bool Equals(object objValue)
        {
            // comparing with null
            if ((objValue == null) || (!(objValue is UnknownType)))
            {
                return false;
            }

            // extract a object of RegistryValueUnknownType
            UnknownType otherValue = (UnknownType)objValue;
            if (otherValue == null || (this.typeField != otherValue.Type))
            {
                return false;
            }

            if (this.dataField == null && otherValue.Data == null)
            {
                return true;
            }

            // Lengths must match before the byte loop, so it never indexes past the end of either
            // array.
            if ((this.dataField == null || otherValue.Data == null) || (this.dataField.Length != otherValue.Data.Length))
            {
                return false;
            }

            // then, compare the contents of the value
            for (int i = 0; i < otherValue.Data.Length; i++)
            {
                if (this.dataField[i] != otherValue.Data[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
