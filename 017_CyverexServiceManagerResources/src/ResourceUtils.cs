/*
 * Reads resources embedded in an assembly, found by a slash-separated path, either as a stream or
 * as whole text; when no resource matches, both return null instead of throwing.
 */
using System.Reflection;
using System;
using System.IO;
using System.Linq;
namespace Cyverex.ServiceManager.Resources
{
    public static class ResourceUtils
    {
        public static Stream GetResourceStream(this Assembly assembly, string resourceFilePath)
        {
            // Prefixes the assembly's simple name; e.g. assembly "Foo.Bar, Version=..." and path
            // "data/x.json" give "Foo.Bar.data.x.json".
            var assemblyResourceName = assembly.FullName.Split(',')[0] + "." + resourceFilePath.Replace("/", ".");
            if (assembly.GetManifestResourceNames().Contains(assemblyResourceName))
            {
                return assembly.GetManifestResourceStream(assemblyResourceName);
            }
            else
            {
                return null;
            }
        }

        public static string GetResourceAsString(this Assembly assembly, string filePath)
        {
            // A null stream is allowed here, since using skips disposal for null.
            using (var stream = assembly.GetResourceStream(filePath))
            {
                if (stream == null)
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
