using System;
using System.Collections.Generic;

namespace Cyverex.PolicyManager.Model
{
    #region Public.

    // Represents a common core for all stored, replicable objects.
    public class SaObjectInfo
    {
        public Guid ObjectGuid { get; set; }

        /// <summary>
        /// Blobs are keyed by section name such as "UserInfo" or "Model", ignoring case.
        /// </summary>
        public Dictionary<string, JsonBlobStore> Data { get; set; } = new Dictionary<string, JsonBlobStore>(StringComparer.OrdinalIgnoreCase);
    }
    #endregion  // Public.
}
