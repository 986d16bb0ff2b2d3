using System;
using System.Globalization;
using System.IO;
using CsvHelper;
using CsvHelper.Configuration;

namespace Cyverex.PolicyManagerUI
{
    /// <summary>
    /// Reads a delimited text file record by record (CsvHelper's parser does the reading): the header row, then
    /// each record's fields by position.
    /// </summary>
    public sealed class CsvReader : IDisposable
    {
        private readonly CsvParser _parser;
        private readonly string[] _headers;
        private string[] _record;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                Delimiter = delimiter.ToString(),
                HasHeaderRecord = hasHeaders
            };
            _parser = new CsvParser(reader, configuration);
            if (hasHeaders)
            {
                _headers = _parser.Read() ?? new string[0];
            }
        }

        /// <summary>The number of fields of a record (the header row's).</summary>
        public int FieldCount
        {
            get { return _headers?.Length ?? _record?.Length ?? 0; }
        }

        public string[] GetFieldHeaders()
        {
            return _headers;
        }

        /// <summary>Moves to the next record; false at the end of the file.</summary>
        public bool ReadNextRecord()
        {
            _record = _parser.Read();
            return _record != null;
        }

        /// <summary>A field of the current record (empty when the record is shorter).</summary>
        public string this[int field]
        {
            get { return _record != null && field < _record.Length ? _record[field] : string.Empty; }
        }

        public void Dispose()
        {
            _parser.Dispose();
        }
    }
}
