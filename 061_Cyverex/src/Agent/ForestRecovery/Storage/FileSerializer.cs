using Cyverex.Agent.ForestRecovery.Storage.Contracts;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.IO;

namespace Cyverex.Agent.ForestRecovery.Storage
{
    public class FileSerializer : IFileSerializer
    {
        private ILog _log;

        public FileSerializer(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Reads the JSON file into target; a missing or empty file leaves target as it is. With handleTypes
        /// the $type names written by Save pick the concrete types of the members.
        /// </summary>
        public void Load<T>(string fileName, ref T target, bool handleTypes = false)
        {
            var path = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            if (!File.Exists(path))
                return;
            _log.Info($"Loading {fileName}");
            // an empty file (a save cut short when the process ended) leaves target as it is
            var loaded = JsonConvert.DeserializeObject<T>(File.ReadAllText(path), GetSettings(handleTypes));
            if (loaded != null)
                target = loaded;
        }

        public void Save<T>(T obj, string fileName, bool handleTypes = false)
        {
            _log.Info($"Saving {fileName}");
            var path = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            File.WriteAllText(path, JsonConvert.SerializeObject(obj, Formatting.Indented, GetSettings(handleTypes)));
        }

        private static JsonSerializerSettings GetSettings(bool handleTypes)
        {
            return new JsonSerializerSettings
            {
                TypeNameHandling = handleTypes ? TypeNameHandling.Auto : TypeNameHandling.None,
                Converters = { new StringEnumConverter() }
            };
        }

        /// <summary>
        /// Resolves the name against the current directory; an absolute name replaces that base in
        /// Path.Combine. A missing file is ignored.
        /// </summary>
        public void Remove(string fileName)
        {
            _log.Info($"Removing {fileName}");
            var path = Path.Combine(Directory.GetCurrentDirectory(), fileName);
            if (File.Exists(path))
                File.Delete(path);
        }
    }
}
