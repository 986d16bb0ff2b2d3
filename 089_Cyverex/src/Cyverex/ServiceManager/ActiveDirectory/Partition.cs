/*
 * Describes one directory partition: its naming context id, class, SID and name, its DNS and
 * NetBIOS names, forest name, type, and managed, disabled and root flags.
 */
namespace Cyverex.ServiceManager.ActiveDirectory
{
    internal sealed class Partition
    {
        public string ContextId { get; set; }

        public string ContextClassName { get; set; }

        public string ContextSid { get; set; }

        public string Name { get; set; }

        public string ContextName { get; set; }

        public string DnsRoot { get; set; }

        public string ForestName { get; set; }

        public string NetbiosName { get; set; }

        public PartitionType Type { get; set; }

        public bool Managed { get; set; }

        public bool Disabled { get; set; }

        /// <summary>
        /// Counts as accessible only when both the context id and the context name are set; a null
        /// in either makes it false.
        /// </summary>
        public bool Accessible => ContextId != null && ContextName != null;

        public bool IsRoot { get; set; }

        public override string ToString()
        {
            return $"{ContextName} ID: {ContextId} DNS: {DnsRoot} Managed: {Managed} Type: {Type} Root: {IsRoot}";
        }
    }
}
