using System.Collections;
using System.Globalization;
using System.Text;

namespace Cyverex.ServiceManager.ActiveDirectory.Gpo
{
    public class IniParser
    {
        #region Member Variables

        private TextReader _FileReader;
        private SortedList _Sections;

        #endregion

        #region Private Methods

        /// <summary>
        /// Opens the INI file for reading.
        /// Makes sure the file is not larger than 2GB and detects whether its content is Unicode text.
        /// </summary>
        /// <param name="fileName">Name of the file</param>
        /// <exception cref="IOException">If the file is larger than 2GB</exception>
        /// <returns>StreamReader used to read the content of the INI file</returns>
        private StreamReader GetFileReader(string fileName)
        {
            using (FileStream reader = new FileStream(fileName, System.IO.FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                // The whole file is read into one byte array, and array lengths are int, so
                // anything above int.MaxValue bytes is rejected.
                if (reader.Length > 0x7fffffff)
                    throw new IOException("File is too large.");

                byte[] buffer = new byte[(int) reader.Length];
                // A single Read call is not guaranteed to fill the buffer, so detection may run on
                // a shorter prefix than the file length.
                reader.Read(buffer, 0, buffer.GetLength(0));

                // The byte buffer is used only to pick the encoding; the file is then reopened as
                // text with detectEncodingFromByteOrderMarks set, so a BOM still takes precedence.
                Encoding enc = PlatformCalls.IsBufferUnicodeText(buffer) ? Encoding.Unicode : Encoding.Default;

                return new StreamReader(fileName, enc, true);
            }
        }

        #endregion

        /// <summary>
        /// Constructor. Takes the name of the INI file as parameter
        /// </summary>
        /// <param name="filename">Name of the INI file</param>
        public IniParser(string filename)
        {
            // Section lookups ignore case, so [General] and [GENERAL] resolve to the same entry.
            _Sections = new SortedList(new CaseInsensitiveComparer(CultureInfo.InvariantCulture));
            // The reader is also kept in a field, but the finally block disposes it, so it cannot
            // be reused after construction.
            TextReader txtFileReader = _FileReader = GetFileReader(filename);

            try
            {
                IniSection section = null;
                string sectionName = null;

                // Each pass produces at most one key/value pair; the loop exits only through the
                // return when ReadLine yields null.
                for (;;)
                {
                    string strKey = null;
                    string strValue = null;

                    do
                    {
                        string strLine;
                        do
                        {
                            strLine = _FileReader.ReadLine();

                            // End of parsing, clean up and return
                            if (strLine == null)
                            {
                                // The last section read is added here.
                                // Section can be null if there are no sections in the file
                                if (section != null)
                                    _Sections.Add(sectionName, section);

                                // A section is added only when the next section header or end of
                                // file is reached, so a repeated section name makes SortedList.Add
                                // throw ArgumentException.
                                return;
                            }

                            strLine = strLine.Trim();
                            // Empty line are skipped
                        } while (strLine.Length == 0
                                 // comment lines are skipped
                                 || strLine.StartsWith(";"));

                        // New section
                        if (strLine.StartsWith("["))
                        {
                            // The previous section is complete, so it is added before the new one starts
                            if (section != null)
                                _Sections.Add(sectionName, section);

                            int iSecBegin = strLine.IndexOf('[');
                            int iSecEnd = strLine.LastIndexOf(']');
                            // The name runs from the first '[' to the last ']', so "[a]b]" gives
                            // "a]b". A line with no ']' makes the length negative and Substring
                            // throws.
                            sectionName = strLine.Substring(iSecBegin + 1, iSecEnd - iSecBegin - 1);

                            section = new IniSection(sectionName);
                        }
                        else
                        {
                            int iEqualsSign = strLine.IndexOf('=');
                            if (iEqualsSign == -1)
                            {
                                // Lines before the first section header are dropped, whether or
                                // not they contain '='.
                                if (section != null)
                                    section.AddInNonKeyList(strLine.Trim());
                            }
                            else
                            {
                                // Only the first '=' splits the line, so "a=b=c" gives key "a" and
                                // value "b=c".
                                strKey = strLine.Substring(0, iEqualsSign).Trim();

                                // Value starts after the equals sign
                                if (iEqualsSign + 1 < strLine.Length)
                                {
                                    strValue = strLine.Substring(iEqualsSign + 1).Trim();

                                    // An empty or whitespace-only value is stored as null rather
                                    // than as an empty string.
                                    if (strValue.Length == 0)
                                        strValue = null;
                                }
                                else
                                    strValue = null;
                            }
                        }
                    } while (section == null);

                    // strKey is null after a header or a non-key line, and then nothing is added.
                    if (strKey != null)
                        section.AddInKeyValueList(strKey, strValue);
                }
            }
            finally
            {
                txtFileReader?.Dispose();
            }
        }

        /// <summary>
        /// Given a section name it finds it in the list of previously parsed INI file sections
        /// </summary>
        /// <param name="key">Name of the section like [SectionName]</param>
        /// <returns>null if the section cannot be found, otherwise a IniSection</returns>
        public IniSection FindSection(string key)
        {
            // Returns null for an unknown section, because SortedList's indexer does not throw on
            // a missing key.
            return (IniSection) _Sections[key];
        }

        public SortedList Sections
        {
            get { return _Sections; }
        }

        public void Dump()
        {
            for (int ii = 0; ii < _Sections.Count; ++ii)
            {
                IniSection section = (IniSection) _Sections.GetByIndex(ii);

                Console.WriteLine($"***** Section: {section.Name}");

                Console.WriteLine("KEY-VALUE-LIST ::");
                SortedList keyValueList = section.GetKeyValueList();
                for (int jj = 0; jj < keyValueList.Count; ++jj)
                {
                    // Values may be null when the INI line had nothing after '=', so both sides
                    // are printed as empty in that case.
                    var key = ((string) keyValueList.GetKey(jj)) ?? String.Empty;
                    var value = ((string)keyValueList.GetByIndex(jj)) ?? String.Empty;
                    Console.WriteLine($"\t{key}={value}");
                }

                Console.WriteLine("NON_KEY-LIST ::");
                ArrayList alNonKeys = section.GetNonKeyList();
                foreach (string nonkeyItem in alNonKeys)
                {
                    Console.WriteLine($"\t{nonkeyItem}");
                }
            }
        }
    }
}
