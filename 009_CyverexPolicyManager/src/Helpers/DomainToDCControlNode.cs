/*
 * Models an XML list of per-domain controller settings. Each Node element carries attributes such
 * as Id, Path, Dc, AlternativeDc, Credential, Exclude and Tag. DcControlDisabled is kept out of
 * the XML. The root class round-trips the list through one shared XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Cyverex.PolicyManager.Helpers {
	public class DomainToDCControlNode {
		[XmlIgnore]
		private string _dc;
		private bool _exclude;

		[XmlAttribute("Id")]
		public string? Id { get; set; }

		[XmlAttribute("Path")]
		public string? Path { get; set; }

		[XmlIgnore]
		public bool DcControlDisabled { get; set; }

		[XmlAttribute("CredChanged")]
		public bool CredChanged { get; set; }

		[XmlAttribute("Dc")]
		public string? Dc {
			get => _dc;
			set => _dc = value;
		}

		[XmlAttribute("AlternativeDc")]
		public string? AlternativeDc { get; set; }

		[XmlAttribute("Credential")]
		public string? Credential { get; set; }

		[XmlAttribute("Exclude")]
		public bool Exclude {
			get => _exclude;
			set => _exclude = value;
		}

		[XmlAttribute("Tag")]
		public string? Tag { get; set; }
	}

	[Serializable]
	[XmlRoot(ElementName = "RootNode")]
	public class DomainToDCControlRootNode {
		[XmlIgnore]
		private static XmlSerializer _serializer = new(typeof(DomainToDCControlRootNode));

		[XmlElement("Node")]
		public List<DomainToDCControlNode>? Children { get; set; }

		public static DomainToDCControlRootNode? FromXml(string strXml) {
			// A null XmlResolver stops the reader from resolving external resources that the
			// document references.
			using var reader = new XmlTextReader(new StringReader(strXml)) { XmlResolver = null };
			return _serializer.Deserialize(reader) as DomainToDCControlRootNode;
		}

		public string ToXml() {
			StringBuilder xmlString = new();
			// The declaration is written by hand and the writer omits its own, so exactly one
			// declaration appears, naming UTF-16 to match the StringBuilder text.
			xmlString.AppendLine("<?xml version=\"1.0\" encoding=\"utf-16\"?>");
			XmlWriterSettings settings = new() {
				Indent = true,
				Encoding = Encoding.Unicode,
				OmitXmlDeclaration = true
			};
			// Disposing the writer flushes it, so ToString must follow the using block or the
			// output may be cut short.
			using (XmlWriter stringWriter = XmlWriter.Create(xmlString, settings)) {
				_serializer.Serialize(stringWriter, this);
			}
			return xmlString.ToString();
		}
	}
}
