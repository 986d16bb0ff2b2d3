// Stand-in for DSInternals.DataStore (not served by any registry here): the directory database (ntds.dit) API the
// forest-recovery agent calls. The real library reads the database through the Windows ESE engine (esent.dll) and
// the boot key from the SYSTEM registry hive; neither exists here, so opening a database or reading a boot key
// throws PlatformNotSupportedException, after the same argument and file checks the real library makes.
using System;
using System.IO;
using System.Security.Principal;
using DSInternals.Common.Data;

namespace DSInternals.DataStore
{
    public class DirectoryContext : IDisposable
    {
        public DirectoryContext(string dbFilePath, bool readOnly, string logDirectoryPath = null)
        {
            if (string.IsNullOrEmpty(dbFilePath))
            {
                throw new ArgumentNullException(nameof(dbFilePath));
            }
            if (!File.Exists(dbFilePath))
            {
                throw new FileNotFoundException("The directory database file was not found.", dbFilePath);
            }
            if (logDirectoryPath != null && !Directory.Exists(logDirectoryPath))
            {
                throw new DirectoryNotFoundException($"The log directory '{logDirectoryPath}' was not found.");
            }
            DSADatabaseFile = dbFilePath;
            DatabaseLogFilesPath = logDirectoryPath;
            ReadOnly = readOnly;
            throw new PlatformNotSupportedException("The directory database is read through the Windows ESE engine (esent.dll), which this stand-in of DSInternals does not have.");
        }

        public string DSADatabaseFile { get; }
        public string DatabaseLogFilesPath { get; }
        public bool ReadOnly { get; }

        public void Dispose()
        {
        }
    }

    public class DirectoryAgent : IDisposable
    {
        private readonly DirectoryContext context;

        public DirectoryAgent(DirectoryContext context, bool ownsContext = false)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            OwnsContext = ownsContext;
        }

        public bool OwnsContext { get; }

        public object FindObject(string samAccountName)
        {
            throw new PlatformNotSupportedException("This stand-in of DSInternals cannot search the directory database.");
        }

        public object FindObject(DistinguishedName dn)
        {
            throw new PlatformNotSupportedException("This stand-in of DSInternals cannot search the directory database.");
        }

        /// <summary>Re-encrypts the password encryption key (PEK) list from the old boot key to the new one.</summary>
        public void ChangeBootKey(byte[] oldBootKey, byte[] newBootKey)
        {
            throw new PlatformNotSupportedException("This stand-in of DSInternals cannot rewrite the directory database.");
        }

        public void Dispose()
        {
            if (OwnsContext)
            {
                context.Dispose();
            }
        }
    }

    public class DomainController : IDisposable
    {
        public DomainController(DirectoryContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            throw new PlatformNotSupportedException("This stand-in of DSInternals cannot read the domain controller's settings.");
        }

        public string Name { get; }
        public string DomainName { get; }
        public string ForestName { get; }
        public string NetBIOSDomainName { get; }
        public string SiteName { get; }
        public FunctionalLevel DomainMode { get; }
        public FunctionalLevel ForestMode { get; }
        public Guid? DomainGuid { get; }
        public SecurityIdentifier DomainSid { get; }
        public DistinguishedName DomainNamingContext { get; }

        public void Dispose()
        {
        }
    }

    public static class BootKeyRetriever
    {
        /// <summary>The boot key (SysKey) of the running machine, from HKLM\SYSTEM\CurrentControlSet\Control\Lsa.</summary>
        public static byte[] GetBootKey()
        {
            throw new PlatformNotSupportedException("The boot key is read from the Windows registry, which this stand-in of DSInternals does not have.");
        }

        /// <summary>The boot key stored in an offline SYSTEM hive file.</summary>
        public static byte[] GetBootKey(string systemHiveFilePath)
        {
            if (!File.Exists(systemHiveFilePath))
            {
                throw new FileNotFoundException("The SYSTEM hive file was not found.", systemHiveFilePath);
            }
            throw new PlatformNotSupportedException("Reading an offline registry hive is not part of this stand-in of DSInternals.");
        }
    }
}
