using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Cyverex.PolicyManager.Common;
using DataProtector = Cyverex.PolicyManager.Common.Misc.DataProtector;

namespace Cyverex.PolicyManager
{
    /// <summary>
    /// The configuration database's XML form of the service settings (configDb row 1) and the replication settings
    /// (row 3). The passwords in them are stored AES-encrypted with the database key (DbManager.GetEk): with pass
    /// false they are encrypted on the way in and decrypted on the way out; with pass true they pass as they are
    /// (the password migration reads and writes the stored form itself).
    /// </summary>
    internal static class PolicyManagerSettingsSerializer
    {
        public static string ToXml(PolicyManagerSettings settings, bool pass = false)
        {
            var copy = SettingsXml.Copy(settings);
            if (!pass)
            {
                copy.AccountPassword = DataProtector.EncryptStringAes(copy.AccountPassword, DbManager.GetEk());
                copy.SmtpPassword = DataProtector.EncryptStringAes(copy.SmtpPassword, DbManager.GetEk());
            }

            return SettingsXml.ToXml(copy);
        }

        public static PolicyManagerSettings FromXml(string xml, bool pass = false)
        {
            var settings = SettingsXml.FromXml<PolicyManagerSettings>(xml);
            if (settings != null && !pass)
            {
                settings.AccountPassword = DataProtector.DecryptStringAes(settings.AccountPassword, DbManager.GetEk());
                settings.SmtpPassword = DataProtector.DecryptStringAes(settings.SmtpPassword, DbManager.GetEk());
            }

            return settings;
        }
    }

    internal static class ReplicationSettingsSerializer
    {
        public static string ToXml(ReplicationSettings settings, bool pass = false)
        {
            var copy = SettingsXml.Copy(settings);
            if (!pass)
                copy.ConnectPassword = DataProtector.EncryptStringAes(copy.ConnectPassword, DbManager.GetEk());

            return SettingsXml.ToXml(copy);
        }

        public static ReplicationSettings FromXml(string xml, bool pass = false)
        {
            var settings = SettingsXml.FromXml<ReplicationSettings>(xml);
            if (settings != null && !pass)
                settings.ConnectPassword = DataProtector.DecryptStringAes(settings.ConnectPassword, DbManager.GetEk());

            return settings;
        }
    }

    internal static class SettingsXml
    {
        public static T Copy<T>(T value)
        {
            return FromXml<T>(ToXml(value));
        }

        public static string ToXml<T>(T value)
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true }))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
            }

            return sb.ToString();
        }

        public static T FromXml<T>(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return default(T);

            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
