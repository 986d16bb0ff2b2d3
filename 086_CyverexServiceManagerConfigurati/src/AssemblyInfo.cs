using System.Runtime.CompilerServices;

// The service's tests reach the internal routing handlers and policies as the program builds them.
[assembly: InternalsVisibleTo("Cyverex.ServiceManager.Tests")]
