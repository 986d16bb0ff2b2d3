/*
 * Describes a link target by three strings: original id, system id and object type.
 * MetaCachedLinkItem adds which source object holds the link and when it changed, and extends
 * ToString with both.
 */
using System;

namespace Cyverex.ServiceManager.Backup.Cache
{
    /// <summary>
    /// Represents a link / reference held by a source object. Diagram:
    /// Source----Link---->[This Cached Object]
    /// </summary>
    public class CachedLinkItem
    {
        /// <summary>
        /// The parameter order (original, system, type) differs from the order ToString prints them
        /// in, so check call sites when editing either.
        /// </summary>
        public CachedLinkItem(string originalId, string systemId, string objectType)
        {
            OriginalId = originalId;
            ObjectType = objectType;
            SystemId = systemId;
        }

        public string OriginalId { get; }

        public string ObjectType { get; }

        public string SystemId { get; }

        public override string ToString()
        {
            return $"Original: {OriginalId} Type: {ObjectType} System: {SystemId}";
        }
    }

    public class MetaCachedLinkItem : CachedLinkItem
    {
        /// <summary>
        /// The base call reads inner's properties, so inner must not be null; its three values are
        /// copied into the new object.
        /// </summary>
        public MetaCachedLinkItem(string sourceId, DateTime changeTime, CachedLinkItem inner)
            : base (inner.OriginalId, inner.SystemId, inner.ObjectType)
        {
            SourceId = sourceId;
            ChangeTime = changeTime;
        }

        public string SourceId { get; }

        public DateTime ChangeTime { get; }

        public override string ToString()
        {
            return $"{base.ToString()} Source: {SourceId} Time: {ChangeTime}";
        }
    }
}
