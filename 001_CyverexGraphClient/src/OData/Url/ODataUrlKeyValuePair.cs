/*
 * One key of a segment. A named key renders as Key=literal and an unnamed (main) key as the bare
 * literal. A null Value leaves the literal part empty.
 */
namespace Cyverex.Graph.Client.OData.Url
{
    public sealed class ODataUrlKeyValuePair
    {
        public string Key { get; set; }
        public ODataPrimitiveLiteral Value { get; set; }

        public bool IsMain
        {
            get
            {
                return string.IsNullOrWhiteSpace(Key);
            }
        }

        public string Path
        {
            get
            {
                if(!string.IsNullOrWhiteSpace(Key))
                {
                    return Key + "=" + Value?.Path;
                }
                else
                {
                    return Value?.Path;
                }
            }
        }
    }
}
