/*
 * Describes a time zone as a graph object whose six properties all read and write the inherited
 * member store through GetMember and SetMember. Each uses a literal string key equal to the
 * property name. No value is kept in a field of this class, so the key strings, not the C# names,
 * decide what is stored.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Contracts
{
    public class timeZoneInfo : GraphObject
    {
        public string displayName
        {
            get { return GetMember<string>("displayName"); }
            set
            {
                SetMember(value, "displayName");
            }
        }

        public string id
        {
            get { return GetMember<string>("id"); }
            set
            {
                SetMember(value, "id");
            }
        }

        public string standardName
        {
            get { return GetMember<string>("standardName"); }
            set
            {
                SetMember(value, "standardName");
            }
        }

        public bool supportsDaylightSaving
        {
            get { return GetMember<bool>("supportsDaylightSaving"); }
            set
            {
                SetMember(value, "supportsDaylightSaving");
            }
        }

        public string daylightName
        {
            get { return GetMember<string>("daylightName"); }
            set
            {
                SetMember(value, "daylightName");
            }
        }

        /// <summary>
        /// The offset is kept as text, not as a TimeSpan, so callers must parse it themselves.
        /// </summary>
        public string utcOffset
        {
            get { return GetMember<string>("utcOffset"); }
            set
            {
                SetMember(value, "utcOffset");
            }
        }
    }
}
