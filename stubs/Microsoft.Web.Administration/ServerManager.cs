// Stand-in for Microsoft.Web.Administration (IIS's configuration API; not served here). IIS and its configuration
// store (applicationHost.config, read through IIS's native configuration system) exist only on Windows with IIS:
// opening a ServerManager throws PlatformNotSupportedException, as the real library fails where IIS is missing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated = 0,
        Classic = 1
    }

    public sealed class ServerManager : IDisposable
    {
        public ServerManager()
        {
            throw new PlatformNotSupportedException("IIS is not installed on this machine (Microsoft.Web.Administration stand-in).");
        }

        public SiteCollection Sites { get; } = new SiteCollection();

        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public Configuration GetApplicationHostConfiguration() => new Configuration();

        public Configuration GetWebConfiguration(string siteName) => new Configuration();

        public Configuration GetWebConfiguration(string siteName, string virtualPath) => new Configuration();

        public void CommitChanges()
        {
        }

        public void Dispose()
        {
        }
    }

    public class ConfigurationElement
    {
        private readonly Dictionary<string, object> _attributes = new Dictionary<string, object>(StringComparer.Ordinal);

        public object this[string attributeName]
        {
            get => GetAttributeValue(attributeName);
            set => SetAttributeValue(attributeName, value);
        }

        public object GetAttributeValue(string attributeName) =>
            _attributes.TryGetValue(attributeName, out var value) ? value : null;

        public void SetAttributeValue(string attributeName, object value) => _attributes[attributeName] = value;

        // The stand-in knows no schema: every attribute name is one of the element's.
        public ConfigurationAttributeCollection Attributes => new ConfigurationAttributeCollection(this);

        private readonly Dictionary<string, ConfigurationElementCollection> _collections = new Dictionary<string, ConfigurationElementCollection>(StringComparer.Ordinal);

        public ConfigurationElementCollection GetCollection(string collectionName)
        {
            if (!_collections.TryGetValue(collectionName, out var collection))
                _collections[collectionName] = collection = new ConfigurationElementCollection();
            return collection;
        }
    }

    public sealed class ConfigurationAttribute
    {
        private readonly ConfigurationElement _element;

        internal ConfigurationAttribute(ConfigurationElement element, string name)
        {
            _element = element;
            Name = name;
        }

        public string Name { get; }

        public object Value
        {
            get => _element.GetAttributeValue(Name);
            set => _element.SetAttributeValue(Name, value);
        }
    }

    public sealed class ConfigurationAttributeCollection
    {
        private readonly ConfigurationElement _element;

        internal ConfigurationAttributeCollection(ConfigurationElement element) => _element = element;

        public ConfigurationAttribute this[string name] => new ConfigurationAttribute(_element, name);
    }

    public class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
    {
        protected readonly List<T> Items = new List<T>();

        public int Count => Items.Count;

        public T this[int index] => Items[index];

        public T Add(T element)
        {
            Items.Add(element);
            return element;
        }

        public void Remove(T element) => Items.Remove(element);

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        public ConfigurationElement CreateElement(string elementTagName) => new ConfigurationElement();
    }

    public class ConfigurationSection : ConfigurationElement
    {
        private readonly ConfigurationElementCollection _collection = new ConfigurationElementCollection();

        public ConfigurationElementCollection GetCollection() => _collection;
    }

    public sealed class Configuration
    {
        public ConfigurationSection GetSection(string sectionPath) => new ConfigurationSection();

        public ConfigurationSection GetSection(string sectionPath, string locationPath) => new ConfigurationSection();
    }

    public sealed class Binding : ConfigurationElement
    {
        public string Protocol { get; set; }

        public string BindingInformation { get; set; }

        public string Host { get; set; }
    }

    public sealed class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
    }

    public sealed class Application : ConfigurationElement
    {
        public string Path { get; set; }

        public string ApplicationPoolName { get; set; }

        public VirtualDirectoryCollection VirtualDirectories { get; } = new VirtualDirectoryCollection();
    }

    public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        public Application Add(string path, string physicalPath)
        {
            var application = Add(new Application { Path = path });
            application.VirtualDirectories.Add(new VirtualDirectory { Path = "/", PhysicalPath = physicalPath });
            return application;
        }
    }

    public sealed class VirtualDirectory : ConfigurationElement
    {
        public string Path { get; set; }

        public string PhysicalPath { get; set; }
    }

    public sealed class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        public VirtualDirectory this[string path] => Items.FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class Site : ConfigurationElement
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public ApplicationCollection Applications { get; } = new ApplicationCollection();

        public BindingCollection Bindings { get; } = new BindingCollection();
    }

    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        public Site this[string name] => Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class ApplicationPoolProcessModel : ConfigurationElement
    {
        public TimeSpan IdleTimeout { get; set; }
    }

    public sealed class ApplicationPool : ConfigurationElement
    {
        public string Name { get; set; }

        public string ManagedRuntimeVersion { get; set; }

        public ManagedPipelineMode ManagedPipelineMode { get; set; }

        public ApplicationPoolProcessModel ProcessModel { get; } = new ApplicationPoolProcessModel();
    }

    public sealed class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        public ApplicationPool Add(string name) => Add(new ApplicationPool { Name = name });
    }
}
