using System;

namespace Cyverex.Agent.VSS
{
    /// <summary>
    /// The writer class ids of the VSS writers a domain controller backup takes: the registry, the
    /// directory database (NTDS) and SYSVOL, replicated by DFSR or, on older domains, by FRS.
    /// </summary>
    public static class WriterClasses
    {
        public static readonly Guid REGISTRY = new Guid("AFBAB4A2-367D-4D15-A586-71DBB18F8485");
        public static readonly Guid NTDS = new Guid("B2014C9E-8711-4C5C-A5A9-3CF384484757");
        public static readonly Guid DFSR = new Guid("2707761B-2324-473D-88EB-EB007A359533");
        public static readonly Guid FRS = new Guid("D76F5A28-3092-4589-BA48-2E8BE7CF4FD3");
    }
}
