/*
 * Turns a value stored in an object's JSON data groups into the form written to a search column.
 * GetValue resolves the column's "group/key" path through a per-instance cache. It looks up the
 * group in the object's Data, then the key inside that group, and returns null when either is
 * missing. The value is then shaped by the column's syntax, compared case-insensitively.
 * Multi-valued columns join their items into one string. Single-valued datetime and BLOB columns
 * become a SQLite date value or GUID bytes. Other values pass through unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyverex.PolicyManager.Model;

namespace Cyverex.PolicyManager.DB.ServiceAdoption {
    internal sealed class SearchColumnBuilder {
        /// <summary>
        /// Caches parsed paths by their text, ignoring case, so each distinct path is split once
        /// per builder instance.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, string>> selectorCache = new Dictionary<string, Tuple<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Default joiner for multi-valued columns with no MvSeparator of their own: a
        /// one-character string built from code point 1.
        /// </summary>
        internal static readonly string Separator = char.ConvertFromUtf32(0x0001);

        private const string DateTimeFormat = "datetime";
        private const string BlobFormat = "BLOB";
        private const string TextFormat = "TEXT";
        private const string IntegerFormat = "INTEGER";

        internal object GetValue(SaObjectInfo obj, SearchColumn column) {
            var selectorResult = GetSelector(column.Path);

            JsonBlobStore result;
            if (!obj.Data.TryGetValue(selectorResult.Item1, out result)) {
                return null;
            }

            // A missing key leaves value null, which falls through every branch and is returned as
            // null.
            object value;
            result.Data.TryGetValue(selectorResult.Item2, out value);

            var newValue = value;
            if (value != null) {
                // Multi-valued columns accept either a single value or a sequence. An unsupported
                // syntax or element type throws NotSupportedException. For example, a TEXT column
                // holding ["a","b"] with MvSeparator "," yields "a,b".
                if (column.IsMultiValued) {
                    // Dates are converted to UTC before SQLite formatting, both alone and inside a
                    // sequence.
                    if (StringComparer.OrdinalIgnoreCase.Equals(column.Syntax, DateTimeFormat)) {
                        if (value is DateTime) {
                            newValue = SQLiteUtils.DateTimeSQLite(((DateTime)value).ToUniversalTime());
                        } else if (typeof(IEnumerable<DateTime>).IsAssignableFrom(value.GetType())) {
                            newValue = string.Join(column.MvSeparator ?? Separator, (value as IEnumerable<DateTime>).Select((a) => SQLiteUtils.DateTimeSQLite(a.ToUniversalTime())));
                        } else {
                            throw new NotSupportedException();
                        }
                    } else if (StringComparer.OrdinalIgnoreCase.Equals(column.Syntax, TextFormat)) {
                        if (value is string) {
                            newValue = value;
                        } else if (typeof(IEnumerable<string>).IsAssignableFrom(value.GetType())) {
                            newValue = string.Join(column.MvSeparator ?? Separator, (value as IEnumerable<string>));
                        } else if (typeof(IEnumerable).IsAssignableFrom(value.GetType())) {
                            newValue = string.Join(column.MvSeparator ?? Separator, (value as IEnumerable).OfType<object>().Select((a) => a.ToString()));
                        } else {
                            throw new NotSupportedException();
                        }
                    } else if (StringComparer.OrdinalIgnoreCase.Equals(column.Syntax, IntegerFormat)) {
                        // Only boxed Int64 and Int32 pass as single values, so another integral
                        // type such as Int16 throws.
                        if ((value is Int64) || (value is Int32)) {
                            newValue = value.ToString();
                        } else if (typeof(IEnumerable<Int64>).IsAssignableFrom(value.GetType())) {
                            newValue = string.Join(column.MvSeparator ?? Separator, (value as IEnumerable<Int64>).Select((a) => a.ToString()));
                        } else if (typeof(IEnumerable<Int32>).IsAssignableFrom(value.GetType())) {
                            newValue = string.Join(column.MvSeparator ?? Separator, (value as IEnumerable<Int32>).Select((a) => a.ToString()));
                        } else {
                            throw new NotSupportedException();
                        }
                    } else {
                        throw new NotSupportedException();
                    }
                } else {
                    // Single-valued columns convert only the datetime and BLOB syntaxes. TEXT,
                    // INTEGER, any other syntax, and values of an unexpected type are returned as
                    // stored.
                    if (StringComparer.OrdinalIgnoreCase.Equals(column.Syntax, DateTimeFormat)) {
                        if (value is DateTime) {
                            newValue = SQLiteUtils.DateTimeSQLite(((DateTime)value).ToUniversalTime());
                        } else if (value is DateTimeOffset) {
                            newValue = SQLiteUtils.DateTimeSQLite(((DateTimeOffset)value).UtcDateTime);
                        }
                    } else if (StringComparer.OrdinalIgnoreCase.Equals(column.Syntax, BlobFormat)) {
                        // A string is accepted only if it parses as a GUID. Otherwise
                        // NotSupportedException is thrown.
                        if (value is Guid) {
                            // ToByteArray stores the first three GUID fields little-endian, so the
                            // byte order differs from the textual form.
                            newValue = ((Guid)value).ToByteArray();
                        } else if (value is string) {
                            Guid guid;
                            if (Guid.TryParse(value.ToString(), out guid)) {
                                newValue = guid.ToByteArray();
                            } else {
                                throw new NotSupportedException();
                            }
                        }
                    }
                }
            }

            return newValue;
        }

        /// <summary>
        /// Throws InvalidOperationException for a path with no '/' or ending in '/'. Failed parses
        /// are not cached, so such a path throws again on every call.
        /// </summary>
        private Tuple<string, string> GetSelector(string selector) {
            Tuple<string, string> result;
            if (!selectorCache.TryGetValue(selector, out result)) {
                string group;
                string key;
                if (!TryParseSelector(selector, out group, out key)) {
                    throw new InvalidOperationException();
                }
                result = new Tuple<string, string>(group, key);
                this.selectorCache[selector] = result;
            }
            return result;
        }

        /// <summary>
        /// Splits at the first '/'. "settings/mode" gives group "settings" and key "mode", and
        /// "a/b/c" gives group "a" and key "b/c". A leading '/' yields an empty group.
        /// </summary>
        private static bool TryParseSelector(string selector, out string groupId, out string key) {
            groupId = key = null;

            int splitPos = selector.IndexOf('/');
            if (splitPos == -1 || splitPos + 1 >= selector.Length) {
                return false;
            }

            groupId = selector.Remove(splitPos);
            key = selector.Substring(splitPos + 1);
            return true;
        }
    }
}
