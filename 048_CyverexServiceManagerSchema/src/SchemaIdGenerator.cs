using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using Cyverex.ServiceManager.Schema.Extensions;

using EnsureThat;

using Microsoft.OData.Edm;

namespace Cyverex.ServiceManager.Schema
{
    /// <summary>
    /// uuidv5 => nmamespaced UUID, used this as id for our product namespace.
    /// </summary>
    internal class SchemaIdGenerator : ISchemaIdGenerator
    {
        /// <summary>
        /// Well-known namespaces get fixed ids; any other namespace is derived and cached on first
        /// use, and access is thread-safe through ConcurrentDictionary.
        /// </summary>
        readonly ConcurrentDictionary<string, Guid> namespaces = new ConcurrentDictionary<string, Guid>();

        public SchemaIdGenerator()
        {
            this.namespaces["cyverex.graph"] = new Guid("2ECE202B-17B5-46DA-99DA-38C630F08A1B");
            this.namespaces["microsoft.graph"] = new Guid("05A89A62-68D4-4B0C-95E8-A159A9B71573");

            this.namespaces["microsoft.ad"] = new Guid("45A4ACBB-D5AA-49D8-9827-C1882D94F718");
            this.namespaces["microsoft.exo"] = new Guid("B2519518-37A8-41EB-8C3B-487838BCAAFF");
            this.namespaces["cyverex.azureRM"] = new Guid("93A2049B-B996-4304-BAAE-9F25BC4B4B88");
        }

        /// <summary>
        /// Creates the identifier for a named element in a namespace.
        /// </summary>
        /// <param name="namespace">Namespace of the edm type.</param>
        /// <param name="name">Name of the edm type.</param>
        /// <returns>Returns a matching string.</returns>
        public string Create(string @namespace, string name)
        {
            // The result is formatted as 32 hex digits without hyphens, for example
            // "2ece202b17b546da99da38c630f08a1b".
            return ByteArrayToGuid(GetNamespaceId(@namespace), name).ToString("N");
        }

        /// <summary>
        /// Creates the operation identifier.
        /// </summary>
        /// <param name="operation">Name of the operation</param>
        /// <returns>The string match.</returns>
        public string CreateOperationId(IEdmOperation operation)
        {
            string signature = operation.GetAnnotationTarget();
            // The namespace comes from the operation while the name is the full signature, so both
            // overloads of this method yield the same id for the same signature.
            return Create(operation.Namespace, signature);
        }

        /// <summary>
        /// Creates the operation identifier.
        /// This method assumes that the signuare contains the fully-qualified namspace.
        /// </summary>
        /// <param name="signature">The target signature.</param>
        /// <returns>The string match.</returns>
        public string CreateOperationId(string signature)
        {
            (string @namespace, _) = TargetExtension.SplitTarget(AnnotationKind.Operation, signature);

            return Create(@namespace, signature);
        }

        /// <summary>
        /// Creates the structured type identifier.
        /// </summary>
        /// <param name="fullTypeName">The full type name.</param>
        /// <returns>Returns the matching string match.</returns>
        public string CreateStructTypeId(string fullTypeName)
        {
            (string @namespace, string name) = TargetExtension.SplitTarget(AnnotationKind.Type, fullTypeName);
            
            return Create(@namespace, name);
        }

        /// <summary>
        /// Creates the structured type identifier.
        /// </summary>
        /// <param name="source">The type.</param>
        /// <returns>Returns the matching string match.</returns>
        public string CreateStructTypeId(IEdmStructuredType source)
        {
            IEdmSchemaElement type = source as IEdmSchemaElement;

            return Create(type.Namespace, type.Name);
        }

        /// <summary>
        /// Creates the enum type identifier.
        /// </summary>
        /// <param name="type">The edm type.</param>
        /// <returns>The matching identifier.</returns>
        public string CreateEnumTypeId(IEdmEnumType type)
        {
            return Create(type.Namespace, type.Name);
        }

        /// <summary>
        /// Creates the property identifier.
        /// </summary>
        /// <param name="property">The property.</param>
        /// <param name="implementingType">Type of the implementing.</param>
        /// <returns>Returns the matching string match.</returns>
        public string CreatePropertyId(IEdmProperty property, IEdmStructuredType implementingType)
        {
            return CreatePropertyId(property.Name, CreateStructTypeId(implementingType));
        }

        /// <summary>
        /// Creates the property identifier.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="typeId">The type identifier.</param>
        /// <returns>Returns the matching string match.</returns>
        public string CreatePropertyId(string name, string typeId)
        {
            // A property id uses the owning type's id as its namespace; GetNamespaceId parses that
            // id back into a Guid instead of hashing it.
            return Create(typeId, name);
        }

        /// <summary>
        /// Creates the property identifier.
        /// </summary>
        /// <param name="fullName">The full name, name of the type and name of the property joint together by '/', e.g. 'cyverex.graph.user/name'</param>
        /// <returns>The matching string.</returns>
        public string CreatePropertyId(string fullName)
        {
            (string typeName, string propertyName) = TargetExtension.SplitPropertyTarget(fullName);

            string typeId = CreateStructTypeId(typeName);
            return CreatePropertyId(propertyName, typeId);
        }

        /// <summary>
        /// Bytes the array to unique identifier.
        /// The nameBytes must be string name of the item
        /// </summary>
        /// <param name="namespaceId">The namespaceId</param>
        /// <param name="name">Item name.</param>
        /// <returns>The generated guid.</returns>
        static Guid ByteArrayToGuid(Guid namespaceId, string name)
        {
            return ByteArrayToGuid(namespaceId, Encoding.UTF8.GetBytes(name), false);
        }

        /// <summary>
        /// Bytes the array to unique identifier.
        /// </summary>
        /// <param name="namespaceId">The namespace id.</param>
        /// <param name="nameBytes">The name bytes.</param>
        /// <param name="md5">if set to <c>true</c> a version 3 id is created, otherwise a version 5 id.</param>
        /// <returns>The generated guid.</returns>
        static Guid ByteArrayToGuid(Guid namespaceId, byte[] nameBytes, bool md5)
        {
            var nsBytes = namespaceId.ToByteArray();
            // Guid.ToByteArray stores the first three fields little-endian; swapping them gives
            // the network byte order the name-based UUID hash works on.
            SwapByteOrder(nsBytes);

            byte[] newArray = nsBytes.Concat(nameBytes).ToArray();
            byte[] hash;

            using (var cryptoService = md5 ? (HashAlgorithm)MD5.Create() : SHA1.Create())
            {
                hash = cryptoService.ComputeHash(newArray);
            }

            var newGuid = new byte[16];
            // Only the first 16 bytes of the hash are used; SHA1 produces 20 and MD5 produces 16.
            Array.Copy(hash, 0, newGuid, 0, 16);

            // Sets the version nibble to 3 or 5 and the variant bits to 10, as name-based UUIDs
            // require.
            newGuid[6] = (byte)((newGuid[6] & 0x0F) | ((md5 ? 3 : 5) << 4));
            newGuid[8] = (byte)((newGuid[8] & 0x3F) | 0x80);

            // Swaps back so the Guid constructor, which expects little-endian fields, produces the
            // intended value.
            SwapByteOrder(newGuid);

            return new Guid(newGuid);
        }

        /// <summary>
        /// Gets the namespace ID.
        /// </summary>
        /// <param name="namespace">The namespace.</param>
        /// <returns>The UUIDv5 for the namespace.</returns>
        Guid GetNamespaceId(string @namespace)
        {
            // A namespace that is already a Guid string, such as a type id from Create, is used as
            // is.
            if (Guid.TryParse(@namespace, out Guid guid))
            {
                return guid;
            }

            // The value is computed before GetOrAdd runs even when the key already exists; since
            // the id is deterministic, the cached and newly computed values are the same.
            return namespaces.GetOrAdd(@namespace, ByteArrayToGuid(Guid.Empty, @namespace));
        }

        /// <summary>
        /// Swaps the byte order.
        /// </summary>
        /// <param name="guid">After processing the byte order is swapped.</param>
        static void SwapByteOrder(byte[] guid)
        {
            SwapBytes(guid, 0, 3);
            SwapBytes(guid, 1, 2);
            SwapBytes(guid, 4, 5);
            SwapBytes(guid, 6, 7);
        }

        /// <summary>
        /// Swaps the bytes.
        /// </summary>
        /// <param name="guid">The guid, is also used for resulting byte array.</param>
        /// <param name="left">The left position of swapping value.</param>
        /// <param name="right">The right position of swapping value.</param>
        static void SwapBytes(byte[] guid, int left, int right)
        {
            byte temp = guid[left];
            guid[left] = guid[right];
            guid[right] = temp;
        }
    }
}
