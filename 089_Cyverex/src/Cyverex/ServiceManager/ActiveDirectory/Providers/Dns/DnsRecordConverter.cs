/*
 * Sequential-layout structs describe a DNS name as a count of length-prefixed labels. The name is
 * rendered as the labels' UTF-8 text joined with dots. SizeIsAttribute marks an array member with
 * the name of the field that holds its length, or with a fixed size.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace Cyverex.ServiceManager.ActiveDirectory.Providers.Dns
{
    public class SizeIsAttribute : Attribute
    {
        public string Name { get; set; }
        public int Size { get; set; }

        /// <summary>
        /// Each constructor sets only one property and leaves the other at its default.
        /// </summary>
        public SizeIsAttribute(string name)
        {
            Name = name;
        }

        public SizeIsAttribute(int size)
        {
            Size = size;
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DNS_COMPLEX_NAME
    {
        public byte DataLength;
        public byte Count;

        [SizeIs(nameof(Count))]
        public DNS_NAME[] Parts;

        public byte Eos;

        public string Name => ToString();

        public override string ToString()
        {
            return string.Join(".", Parts.Select(a => a.Name));
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DNS_NAME
    {
        public byte NameLength;

        [SizeIs(nameof(NameLength))]
        public byte[] EncodedName;

        /// <summary>
        /// Decodes the label bytes as UTF-8, the same way ToString does.
        /// </summary>
        public string Name => System.Text.Encoding.UTF8.GetString(EncodedName);

        public override string ToString()
        {
            return System.Text.Encoding.UTF8.GetString(EncodedName);
        }
    }
}
