using System.Runtime.CompilerServices;

// The AD module's conversions are internal; its tests reach them directly.
[assembly: InternalsVisibleTo("Cyverex.ServiceManager.Tests")]
