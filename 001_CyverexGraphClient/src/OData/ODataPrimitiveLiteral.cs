/*
 * Turns a boxed primitive into the literal text an OData URL expects. Strings are quoted and
 * escaped, binary and duration values get a type prefix, and numbers use invariant formatting. Any
 * type not listed yields null. The text is recomputed each time Path or ToString is read, so a
 * later change to Value changes the output.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Cyverex.Graph.Client.OData
{
    public sealed class ODataPrimitiveLiteral
    {
        internal ODataPrimitiveLiteral ()
        { }

        public ODataPrimitiveLiteral (object value)
        {
            Value = value;
        }

        public object Value { get; internal set; }

        public string Path
        {
            get
            {
                var value = Value;

                if (value == null)
                    return "null";

                var type = value.GetType();

                // Quotes are doubled first. Then '%' is replaced before the other characters, so
                // the '%' those later replacements introduce is not escaped again. For example,
                // O'Neil/x becomes 'O''Neil%252Fx'.
                if (typeof(string) == type)
                    return "'" + value.ToString().Replace("'", "''").Replace("%", "%25").Replace("#", "%23").Replace("?", "%3F").Replace("/", "%252F").Replace("(", "%2528").Replace(")", "%2529").Replace("\\", "%255C") + "'";
                else if (typeof(decimal) == type)
                    return ((decimal)value).ToString(CultureInfo.InvariantCulture);
                else if (typeof(short) == type)
                    return value.ToString();
                else if (typeof(float) == type)
                    return ((float)value).ToString(CultureInfo.InvariantCulture);
                else if (typeof(bool) == type)
                    return value.ToString().ToLower();
                else if (typeof(double) == type)
                {
                    var a = (double)value;

                    // NaN prints as NaN under the invariant culture. Other finite values are
                    // lowercased, so an exponent such as 1E+20 becomes 1e+20.
                    if (double.IsNaN(a))
                        return a.ToString(CultureInfo.InvariantCulture);
                    else if (a == double.PositiveInfinity)
                        return "INF";
                    else if (a == double.NegativeInfinity)
                        return "-INF";
                    else
                        return a.ToString(CultureInfo.InvariantCulture).ToLower();
                }
                else if (typeof(Guid) == type)
                    return value.ToString();
                else if (typeof(byte[]) == type)
                    return "binary'" + Convert.ToBase64String((byte[])value) + "'";
                else if (typeof(byte) == type)
                    return value.ToString();
                else if (typeof(long) == type)
                    return value.ToString();
                else if (typeof(sbyte) == type)
                    return value.ToString();
                else if (typeof(int) == type)
                    return value.ToString();
                else if (typeof(DateTime) == type)
                    return ((DateTime)value).ToString("o");
                else if (typeof(DateTimeOffset) == type)
                    return ((DateTimeOffset)value).ToString("o");
                else if (typeof(TimeSpan) == type)
                    return "duration'" + XmlConvert.ToString((TimeSpan)value) + "'";
                else if (typeof(Microsoft.OData.Edm.Date) == type)
                    return value.ToString();
                else if (typeof(Microsoft.OData.Edm.TimeOfDay) == type)
                    return value.ToString();

                // Any other type, including enums, gives null rather than an exception.
                return null;
            }
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
