/*
 * Reads resources embedded in an assembly, addressed by a slash-separated path resolved against
 * the assembly's simple name.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace Cyverex.Agent.ForestRecovery.Utils
{
    public static class ResourceUtils
    {
        public static Stream GetResourceStream(this Assembly assembly, string resourceFilePath)
        {
            var assemblyName = assembly.FullName.Split(',');
            // For assembly Foo and path Scripts/run.ps1, the name looked up is
            // Foo.Scripts.run.ps1. No match returns null, which makes GetResourceAsString throw
            // from the StreamReader constructor.
            string path = assemblyName[0] + "." + resourceFilePath.Replace("/", ".");

            var resNames = assembly.GetManifestResourceNames();

            if (resNames.Contains(path))
                return assembly.GetManifestResourceStream(path);
            else
                return null;
        }

        public static string GetResourceAsString(this Assembly assembly, string filePath)
        {
            using (var streamReader = new StreamReader(GetResourceStream(assembly, filePath)))
            {
                return streamReader.ReadToEnd();
            }            
        }
    }
}
