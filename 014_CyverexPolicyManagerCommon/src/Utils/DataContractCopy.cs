using System.IO;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager.Common.Utils
{
    /// <summary>
    /// A deep copy through the data contract: the copy's lists and members can be changed on their own.
    /// </summary>
    internal static class DataContractCopy
    {
        internal static T Of<T>(T source)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, source);
                ms.Position = 0;
                return (T)serializer.ReadObject(ms);
            }
        }
    }
}
