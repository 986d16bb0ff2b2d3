using System.Collections;
using System.Collections.Specialized;
using System.Globalization;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    /// <summary>
    /// This class represents a section under which there is a list of key/values or it can
    /// represent a section that just contains a bunch of strings like [section1]
    /// afdsf
    /// dasfs
    /// dsfs 
    /// </summary>
    public class IniSection
    {
        #region Member Variables

        private ListDictionary _UnsortedKeyValueList;
        private ArrayList _NonKeyList;
        private string _Name;

        #endregion

        #region Properties

        public string Name
        {
            get { return _Name; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Initializes various members
        /// </summary>
        /// <param name="sectionName">Name of the section that is being read from the INI file</param>
        public IniSection(string sectionName)
        {
            _Name = sectionName;
            // A ListDictionary is a linked list, so lookups are linear; this suits the small key
            // counts found in INI sections.
            _UnsortedKeyValueList = new ListDictionary(new CaseInsensitiveComparer(CultureInfo.InvariantCulture));
            _NonKeyList = new ArrayList();
        }

        /// <summary>
        /// Finds the value associated to a key. Returns null if the section contains no such key
        /// </summary>
        /// <param name="key">Key</param>
        /// <returns>Value associated with the key</returns>
        public string FindValue(string key)
        {
            // Returns null both for a missing key and for a key stored with a null value. Use
            // TryGetValue to tell these apart.
            return (string) _UnsortedKeyValueList[key];
        }

        /// <summary>
        /// Finds the value associated to a key. If there is no such key, it will return null and the function will return false
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="value">If the key is found, 
        /// the value associated with the key will be here, otherwise value will be null</param>
        /// <returns>True or False depending on whether the key exists or not</returns>
        public bool TryGetValue(string key, out string value)
        {
            value = null;

            // Contains is needed because values can be null, so a null from the indexer does not
            // prove the key is absent.
            if (_UnsortedKeyValueList.Contains(key))
            {
                value = (string) _UnsortedKeyValueList[key];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes a key value pair from the list
        /// </summary>
        /// <param name="key">Key to remove from the list</param>
        public void RemoveItem(string key)
        {
            if (_UnsortedKeyValueList.Contains(key))
            {
                _UnsortedKeyValueList.Remove(key);
            }
        }

        /// <summary>
        /// Returns all the key/values in sorted fashion
        /// </summary>
        /// <returns>A sorted list of all keys and values in the section</returns>
        public SortedList GetKeyValueList()
        {
            // The SortedList uses the default comparer, so it is case-sensitive even though the
            // source dictionary is case-insensitive.
            SortedList sortedList = new SortedList();

            foreach (DictionaryEntry sectionEntry in _UnsortedKeyValueList)
            {
                sortedList.Add(sectionEntry.Key, sectionEntry.Value);
            }

            return sortedList;
        }

        /// <summary>
        /// Returns all the key/values in unsorted fashion
        /// </summary>
        /// <returns>An unsorted list of all keys and values in the section</returns>
        public IDictionary GetUnsortedKeyValueList()
        {
            // Returns the live internal dictionary, so changes made by the caller alter the
            // section.
            return _UnsortedKeyValueList;
        }

        /// <summary>
        /// If there only strings in the section (no keys), this method will return all those strings
        /// </summary>
        /// <returns>An list of strings in the section</returns>
        public ArrayList GetNonKeyList()
        {
            // Returns the live internal list, not a copy.
            return _NonKeyList;
        }

        /// <summary>
        /// Adds the key, value pair to an internal list
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="value">Value</param>
        public void AddInKeyValueList(string key, string value)
        {
            // Uses the indexer rather than Add, so a repeated key overwrites the earlier value
            // (last one wins) instead of throwing.
            _UnsortedKeyValueList[key] = value;
        }

        /// <summary>
        /// Adds a string value to the section
        /// </summary>
        /// <param name="nonKey">Value to add to the section</param>
        public void AddInNonKeyList(string nonKey)
        {
            _NonKeyList.Add(nonKey);
        }

        #endregion
    }
}
