using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("test")]
