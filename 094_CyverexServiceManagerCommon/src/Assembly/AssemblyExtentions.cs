using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace Cyverex.ServiceManager.Common.Assembly
{
    /// <summary>
    /// Represents common assembly access methods.
    /// </summary>
    public static class AssemblyExtentions
    {
        /// <summary>
        /// Gets binary data for an embedded assembly resource.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="namespacePrefix">The namespace for where the embedded item resides.</param>
        /// <param name="name">The simple name of the item.</param>
        /// <returns>The binary data of the embedded resource.</returns>
        public static byte[] GetBytes(this System.Reflection.Assembly assembly, string namespacePrefix, string name)
        {
            // A missing resource gives null, returned as-is.
            using var stream = assembly.GetStream(namespacePrefix, name);

            if (stream == null) return null;
            // Reads all bytes at once; the length is cast to int, so resources over 2 GB are not
            // supported.
            var data = new BinaryReader(stream).ReadBytes((int)stream.Length);
            return data;
        }

        /// <summary>
        /// Gets a stream for an embedded assembly resource.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="namespacePrefix">The namespace for where the embedded item resides.</param>
        /// <param name="name">The simple name of the item.</param>
        /// <returns>The stream of the embedded resource.</returns>
        public static Stream GetStream(this System.Reflection.Assembly assembly, string namespacePrefix, string name)
        {
            // Manifest names are namespace plus file name joined by a dot, e.g. prefix "App.Data"
            // and "a.xml" give "App.Data.a.xml".
            string resourceName = namespacePrefix + @"." + name;
            // Case-insensitive match, so "APP.DATA.A.XML" also finds the resource; the first match
            // wins.
            string? complete = assembly.GetManifestResourceNames().FirstOrDefault(f => string.Compare(f, resourceName, System.StringComparison.OrdinalIgnoreCase) == 0);

            if (complete == null) return null;

            var stream = assembly.GetManifestResourceStream(complete);
            return stream;
        }

        /// <summary>
        /// Gets a stream for an embedded assembly resource.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="namespacePrefix">The namespace for where the embedded item resides.</param>
        /// <param name="name">The simple name of the item.</param>
        /// <returns>The stream of the embedded resource.</returns>
        public static string GetString(this System.Reflection.Assembly assembly, string namespacePrefix, string name)
        {
            using var stream = assembly.GetStream(namespacePrefix, name);

            if (stream == null) return null;
            // Read as UTF-8; a byte order mark in the stream still takes precedence.
            var text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            return text;
        }

        /// <summary>
        /// Gets an XDocument for an embedded assembly resource.
        /// </summary>
        /// <param name="assembly">The assembly.</param>
        /// <param name="namespacePrefix">The namespace for where the embedded item resides.</param>
        /// <param name="name">The simple name of the item.</param>
        /// <returns>The xml of the embedded resource.</returns>
        public static XDocument GetXml(this System.Reflection.Assembly assembly, string namespacePrefix, string name)
        {
            using var stream = assembly.GetStream(namespacePrefix, name);

            if (stream == null) return null;
            // Whitespace is kept so that text nodes read back as stored.
            var xml = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            return xml;
        }

        /// <summary>
        /// Gets the copyright for the executing assembly.
        /// </summary>
        public static string Copyright
        {
            get
            {
                // This reads the assembly holding this class, not the caller's assembly.
                object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(
                    typeof(AssemblyCopyrightAttribute), false);

                if (attributes.Length == 0)
                {
                    return "";
                }

                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }
    }
}
