using System.Text;
using log4net;
using MsGpo.Reporting;
using MsGpo.Reporting.Extensions.Auditing;
using MsGpo.Reporting.Extensions.Registry;
using Xunit;

namespace Cyverex.ServiceManager.Tests.ActiveDirectory;

/// <summary>
/// The GPO files the report service reads from a GPO's sysvol copy: registry.pol and audit.csv.
/// </summary>
public class GpoFileReadingTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("gpo").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private static byte[] Utf16(string text) => Encoding.Unicode.GetBytes(text + "\0");

    // One registry.pol record: [key;value;type;size;data]
    private static void Record(Stream stream, string key, string valueName, int type, byte[] data)
    {
        void Write(byte[] bytes) => stream.Write(bytes, 0, bytes.Length);
        Write(Encoding.Unicode.GetBytes("["));
        Write(Utf16(key));
        Write(Encoding.Unicode.GetBytes(";"));
        Write(Utf16(valueName));
        Write(Encoding.Unicode.GetBytes(";"));
        Write(BitConverter.GetBytes(type));
        Write(Encoding.Unicode.GetBytes(";"));
        Write(BitConverter.GetBytes(data.Length));
        Write(Encoding.Unicode.GetBytes(";"));
        Write(data);
        Write(Encoding.Unicode.GetBytes("]"));
    }

    [Fact]
    public void RegistryPol_ReadsNumbersLongStringsAndDeleteCommands()
    {
        var path = Path.Combine(folder, "Registry.pol");
        var longText = new string('x', 200); // 402 bytes: the size field spans two bytes
        using (var file = File.Create(path))
        {
            file.Write(new byte[] { 0x50, 0x52, 0x65, 0x67, 1, 0, 0, 0 });
            Record(file, @"Software\Policies\Test", "Enabled", 4, BitConverter.GetBytes(300u));
            Record(file, @"Software\Policies\Test", "Banner", 1, Utf16(longText));
            Record(file, @"Software\Policies\Test", "**del.Old", 1, Array.Empty<byte>());
        }

        var settings = new RegistryValues(path).GetValue().Cast<RegistrySetting>().ToArray();

        Assert.Equal(3, settings.Length);
        var number = Assert.IsType<RegistryValue>(settings[0].Item);
        Assert.Equal(("Enabled", RegType.Number, (object)300u), (number.Name, number.Type, number.Item));
        var text = Assert.IsType<RegistryValue>(settings[1].Item);
        Assert.Equal(longText, text.Item);
        Assert.Equal(@"Software\Policies\Test", settings[2].KeyPath);
        Assert.Equal("**del.Old", settings[2].Item);
    }

    [Fact]
    public void RegistryPol_WithoutSignatureIsRejected()
    {
        var path = Path.Combine(folder, "Registry.pol");
        File.WriteAllBytes(path, new byte[] { 0x50, 0x52, 0x45, 0x47, 1, 0, 0, 0 });

        var error = Assert.Throws<ReportingDataException>(() => new RegistryValues(path));
        Assert.Equal("Errors.Extensions.InvalidFileFormat", error.ErrorId);
        Assert.Empty(new RegistryValues(Path.Combine(folder, "missing.pol")).GetValue());
    }

    /// <summary>The reporting library's GPO context as the extensions call it.</summary>
    public class GpoContext
    {
        private readonly string sysvol;

        public GpoContext(string sysvol) => this.sysvol = sysvol;

        public string GetSysvolPath() => sysvol;

        public ServerContext GetDSContext() => new();
    }

    public class ServerContext
    {
        public string ServerName => "dc1.corp.example";
    }

    [Fact]
    public void AuditCsv_ReportsConfiguredSubcategoriesOnly()
    {
        var sysvol = Path.Combine(folder, "Machine");
        // The extension appends the Windows sub path to the GPO side's folder.
        File.WriteAllLines(sysvol + @"\Microsoft\Windows NT\Audit\audit.csv", new[]
        {
            "Machine Name,Policy Target,Subcategory,Subcategory GUID,Inclusion Setting,Exclusion Setting,Setting Value",
            ",System,Audit Logon,{0cce9215-69ae-11d9-bed3-505054503030},Success and Failure,,3",
            ",System,Audit Logoff,{0cce9216-69ae-11d9-bed3-505054503030},Not Configured,,",
            ",System,Audit Account Lockout,{0cce9217-69ae-11d9-bed3-505054503030},Failure,,2",
        });

        var settings = new AuditSettings();
        settings.Initialize(new GpoContext(sysvol), LogManager.GetLogger(typeof(GpoFileReadingTests)));

        Assert.Equal(new[] { ("Audit Logon", "{0cce9215-69ae-11d9-bed3-505054503030}", 3u), ("Audit Account Lockout", "{0cce9217-69ae-11d9-bed3-505054503030}", 2u) },
            settings.AuditSetting.Select(a => (a.SubcategoryName, a.SubcategoryGuid, a.SettingValue)));
        Assert.All(settings.AuditSetting, a => Assert.Equal("System", a.PolicyTarget));
        Assert.Empty(settings.GlobalSaclSetting);
    }

    [Fact]
    public void AuditCsv_CorruptFileIsReportedWithItsPath()
    {
        var sysvol = Path.Combine(folder, "User");
        var auditFile = sysvol + @"\Microsoft\Windows NT\Audit\audit.csv";
        File.WriteAllLines(auditFile, new[] { "header", ",System,Audit Logon,not-a-guid,,,3" });

        var error = Assert.Throws<ReportingDataException>(() =>
            new AuditSettings().Initialize(new GpoContext(sysvol), LogManager.GetLogger(typeof(GpoFileReadingTests))));
        Assert.Equal(("Errors.Extensions.Auditing.CorruptAuditFile", auditFile), (error.ErrorId, error.Target));
    }
}
