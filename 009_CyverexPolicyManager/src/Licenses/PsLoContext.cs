/*
 * Holds state for one model: the objects keyed by GUID, collection info keyed case-insensitively
 * by name, and a table of admin units. The dictionaries are created once and exposed directly, so
 * callers change them in place.
 */
namespace Cyverex.PolicyManager.Licenses
{
    #region Namespaces

    using System;
    using System.Collections.Generic;

    #endregion

    public sealed class PsLoContext
    {
        private readonly Dictionary<Guid, Cyverex.PolicyManager.Model.LoObjectInfo> objects;
        private readonly Dictionary<string, Cyverex.PolicyManager.Common.CollectionInfo> collectionInfo;

        /// <summary>
        /// A null, empty or whitespace model id is rejected.
        /// </summary>
        public PsLoContext(string modelId)
        {
            if (string.IsNullOrWhiteSpace(modelId))
            {
                throw new ArgumentException(nameof(modelId));
            }

            this.ModelId = modelId;

            this.objects = new Dictionary<Guid, Cyverex.PolicyManager.Model.LoObjectInfo>();
            this.collectionInfo = new Dictionary<string, Cyverex.PolicyManager.Common.CollectionInfo>(StringComparer.OrdinalIgnoreCase);
        }

        public string ModelId { get; private set; }

        public Dictionary<Guid, Cyverex.PolicyManager.Model.LoObjectInfo> Objects
        {
            get
            {
                return this.objects;
            }
        }

        public Dictionary<string, Cyverex.PolicyManager.Common.CollectionInfo> CollectionInfo
        {
            get
            {
                return this.collectionInfo;
            }
        }

        /// <summary>
        /// Only code in the same assembly can set this; it stays null until then.
        /// </summary>
        public System.Collections.Hashtable AdminUnits
        {
            get;
            internal set;
        }

        /// <summary>
        /// Replaces the contents of the existing dictionary, so references taken from Objects see
        /// the new set. A null argument just empties it, and for duplicate GUIDs the last object
        /// wins.
        /// </summary>
        public void SetObjects(IEnumerable<Cyverex.PolicyManager.Model.LoObjectInfo> objects)
        {
            this.objects.Clear();

            if (null != objects)
            {
                foreach (Cyverex.PolicyManager.Model.LoObjectInfo obj in objects)
                {
                    this.objects[obj.ObjectGuid] = obj;
                }
            }
        }
    }
}
