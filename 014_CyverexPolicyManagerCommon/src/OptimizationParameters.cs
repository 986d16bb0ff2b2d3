/*
 * Maps an XML document rooted at LicenseOptimizationModelParameters onto a settings object. The
 * object holds lists of source license names, severity-to-multiplier pairs,
 * severity-to-service-option pairs, license prices and license bundles. It also holds integer
 * values for last service access, AD logon, M365 logon and a service plan assignment threshold,
 * plus two double recommendation thresholds. FromXml parses a string into this object with one
 * shared XmlSerializer.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Common
{
    [XmlRoot("LicenseOptimizationModelParameters")]
    public sealed class OptimizationParameters
    {
        /// <summary>
        /// Created once and reused, because building an XmlSerializer is costly.
        /// XmlSerializer.Deserialize may be called from several threads on one instance.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(OptimizationParameters));

        [XmlArray("SourceLicenses")]
        [XmlArrayItem("SourceLicense")]
        public List<string> SourceLicenses { get; } = new List<string>();

        [XmlArray("ScoreMultipliers")]
        [XmlArrayItem("ScoreMultiplier")]
        public List<ScoreSeverety> Multipliers { get; } = new List<ScoreSeverety>();

        [XmlArray("ServiceOptions")]
        [XmlArrayItem("ServiceOption")]
        public List<SvcOptSeverety> ServiceOptions { get; } = new List<SvcOptSeverety>();

        [XmlArray("Prices")]
        [XmlArrayItem("Price")]
        public List<LicensePrice> Prices { get; } = new List<LicensePrice>();

        [XmlArray("Bundles")]
        [XmlArrayItem("Bundle")]
        public List<Bundle> Bundles { get; } = new List<Bundle>();

        [XmlElement("LastServiceAccess")]
        public int LastServiceAccess { get; set; }

        [XmlElement("LastAdLogon")]
        public int LastAdLogon { get; set; }

        [XmlElement("LastM365Logon")]
        public int LastM365Logon { get; set; }

        [XmlElement("SvcPlanAssignmentThreshold")]
        public int SvcPlanAssignmentThreshold { get; set; }

        [XmlElement("OkThreshold")]
        public double OkRecommendationThreshold { get; set; }

        [XmlElement("WarnThreshold")]
        public double WarnRecommendationThreshold { get; set; }

        public static OptimizationParameters FromXml(string xml)
        {
            using (var sr = new StringReader(xml))
            {
                using (var reader = XmlReader.Create(sr))
                {
                    // The as cast yields null rather than throwing if the root does not produce
                    // this type. Malformed XML makes Deserialize throw InvalidOperationException.
                    return Serializer.Deserialize(reader) as OptimizationParameters;
                }
            }
        }
    }

    public class ScoreSeverety
    {
        [XmlAttribute("severity")]
        public string Severity { get; set; }

        [XmlAttribute("scoreMultiplier")]
        public double ScoreMultiplier { get; set; }
    }

    public class SvcOptSeverety
    {
        [XmlAttribute("severity")]
        public string Severity { get; set; }

        [XmlAttribute("serviceOption")]
        public string ServiceOption { get; set; }
    }

    public class LicensePrice
    {
        [XmlAttribute("license")]
        public string License { get; set; }

        [XmlAttribute("price")]
        public double Price { get; set; }
    }

    public class Bundle
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// Because XmlElement is placed on a list, each License child sits directly inside the
        /// Bundle element, with no wrapping array element.
        /// </summary>
        [XmlElement("License")]
        public List<string> Licenses { get; } = new List<string>();
    }
}
