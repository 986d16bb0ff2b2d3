using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.IO;

namespace Cyverex.PolicyManager.Common
{
	#region [    RH Record Object, API Client Side    ]
	/// <summary>
	/// One rule run as sent over WCF and stored as XML. It is read both by DataContract and by
	/// XmlSerializer, so it needs public settable properties and a parameterless constructor. The
	/// list properties stay null until the run fills them.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "http://Cyverex.PolicyManager")]
	public class RunHistoryRecord
	{
		// Unique Database Id
		[DataMember]
		public Int64 Id { get; set; }

		// Unique RH Record Id
		[DataMember]
		public Guid RecordId { get; set; }

		// Rule Id, Unique Rule Id, From Rule Configuration
		[DataMember]
		public Guid RuleId { get; set; }

		// RunBook Rule Id
		[DataMember]
		public Guid RunBookRuleId { get; set; }

		// GroupRun Id
		[DataMember]
		public Guid RunGroupId { get; set; }

		// Rule Name, From Rule Configuration
		[DataMember]
		public string RuleName { get; set; }

		// Rule Start DateTime, normal, UTC format
		[DataMember]
		public DateTime StartDateUtc { get; set; }

		// Rule End DateTime, UTC format
		[DataMember]
		public DateTime EndDateUtc { get; set; }

		// Collection of Objects Details, Read/Created/Moved/etc/etc
		[DataMember]
		public List<OpDetails> DetailsRecords { get; set; }

		// Email Sending Status
		[DataMember]
		public MailSendResultEnum MailSendResult { get; set; }

		// Email Recipients
		[DataMember]
		public string MailRecipients { get; set; }

		// Rule Run Initiator, Schedule, Manually, Event Driven etc 
		[DataMember]
		public string Initiator { get; set; }

		// normally number only, 0 if nothing processed
		[DataMember]
		public int ObjectsFound { get; set; }

		// number of not processed objects, suppose email failed, if no objects processed = 0
		[DataMember]
		public int ObjectsErrors { get; set; }

		//Initiation Type
		[DataMember]
		public ExecutionTypeEnum ExecutionType { get; set; }

		//Task Run Result
		[DataMember]
		public RunHistoryResultEnum Result { get; set; }

		//if error happend message from exception
		[DataMember]
		public string ErrorDetails { get; set; }

		//comments
		[DataMember]
		public string Comments { get; set; }

		//Time saving enty!
		[DataMember]
		public string TimeSavings { get; set; }

		//report file name created 
		[DataMember]
		public string CreatedReportFile { get; set; }

		//flag, shows if the record is group processing result
		[DataMember]
		public bool IsGPR { get; set; }

		//flag, shows if the record is found group processing result
		[DataMember]
		public bool IsFGRP { get; set; }

		//flag, shows if the record is restrict group result
		[DataMember]
		public bool IsResG { get; set; }

		//added members
		[DataMember]
		public Int64 MembersAdded { get; set; }

		//removed members
		[DataMember]
		public Int64 MembersRemoved { get; set; }

		//updated members
		[DataMember]
		public Int64 MembersUpdated { get; set; }

		//total members
		[DataMember]
		public Int64 TotalMembers { get; set; }

		//errors through remove
		[DataMember]
		public List<string> MembersRemovedErrors { get; set; }

		//erros through update
		[DataMember]
		public List<string> MembersUpdateErrors { get; set; }

		//errors through add
		[DataMember]
		public List<string> MembersAddedErrors { get; set; }

		//record added list
		[DataMember]
		public List<RhMemberRecord> MembersAddedList { get; set; }

		//record removed list
		[DataMember]
		public List<RhMemberRecord> MembersRemovedList { get; set; }

		//errors when building the group membership
		[DataMember]
		public List<string> BuildMembershipErrors { get; set; }

		//restrict groups details
		[DataMember]
		public List<RhRestrictGroupRecord> RestrictionRecords { get; set; }

		//tagged value string
		[DataMember]
		public string TimeSaveTag { get; set; }

		//configuration data
		[DataMember]
		public DgConfigurationInfo DgConfigurationInfo { get; set; }

		//initiator sign in method
		[DataMember]
		public string SignInMethod { get; set; }

		//added groups in DG
		[DataMember]
		public Int64 GroupsAdded { get; set; }
		//removed groups
		[DataMember]
		public Int64 GroupsRemoved { get; set; }
		//updated groups
		[DataMember]
		public Int64 GroupsUpdated { get; set; }


		//additional service properies

		//return true if execution result is success
		[IgnoreDataMember]
		public bool Success { get { return this.Result == RunHistoryResultEnum.Success; } }

		[DataMember]
		public Guid? InitWebQueryRule { get; set; }

		[DataMember]
		public string InitiatorJson { get; set; }

		[DataMember]
		public string InitiatorSearch { get; set; }

		[DataMember]
		public Int64 RuleReportId { get; set; }

		/// <summary>
		/// Built once per type and shared, because XmlSerializer generates code on each
		/// construction. XmlSerializer only reads public read-write properties, so the get-only
		/// Success value never appears in the XML either.
		/// </summary>
		static XmlSerializer _serializer = new XmlSerializer(typeof(RunHistoryRecord));

		//get xml string
		public string ToXml()
		{
			var sb = new StringBuilder();
			// The writer settings omit the declaration, so it is written by hand here. The body
			// goes into a UTF-16 StringBuilder, where the Encoding setting has no effect, yet this
			// line always says utf-8.
			sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");

			var settings = new System.Xml.XmlWriterSettings()
			{
				Indent = true,
				Encoding = System.Text.Encoding.UTF8,
				OmitXmlDeclaration = true
			};

			using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(sb, settings))
			{
				_serializer.Serialize(writer, this);
			}
			return sb.ToString();
		}

		//construct object from xml
		public static RunHistoryRecord FromXml(String xml)
		{
			RunHistoryRecord returnObject = null;

			// A null xml argument throws ArgumentNullException from StringReader, and a root
			// element that is not RunHistoryRecord throws InvalidOperationException from
			// Deserialize.
			using (StringReader reader = new StringReader(xml))
			using (System.Xml.XmlTextReader xmltextReader = new System.Xml.XmlTextReader(reader))
			{
				// A document carrying a DOCTYPE throws XmlException instead of being read, and
				// with no resolver no external entity or file is ever fetched.
				xmltextReader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
				xmltextReader.XmlResolver = null;
				returnObject = (RunHistoryRecord)_serializer.Deserialize(xmltextReader);
			}
			return returnObject;
		}
	}
	#endregion

	#region [  Helper object for time savings algorithm to reduce data amount ]

	/// <summary>
	/// A reduced copy of a run that carries only what the time-savings calculation uses, so fewer
	/// bytes cross the service boundary.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "http://Cyverex.PolicyManager")]
	public class RunHistoryRecordForTimeSavings
	{
		//rule guid
		[DataMember]
		public Guid RuleId { get; set; }

		//Rule Start DateTime, normal, UTC format
		[DataMember]
		public DateTime StartDateUtc { get; set; }

		// normally number only, 0 if nothing processed
		[DataMember]
		public int ObjectsFound { get; set; }

		// number of not processed objects, suppose email failed, if no objects processed = 0
		[DataMember]
		public int ObjectsErrors { get; set; }

		//Time saving enty!
		[DataMember]
		public string TimeSavings { get; set; }

		//added members
		[DataMember]
		public Int64 MembersAdded { get; set; }

		//removed members
		[DataMember]
		public Int64 MembersRemoved { get; set; }

		//tagged value string or empty
		[DataMember]
		public string TimeSaveTag { get; set; }
	}

	//helper entity for time savings data
	public class RunHistoryTimeSavingsData
	{
		/// <summary>
		/// The sum is held as a number, while each run carries TimeSavings as text.
		/// </summary>
		public double SumOfTimeSavings { get; set; }

		public int RulesRun { get; set; }

		public DateTime DateOfCollecting { get; set; }

		public string Tag { get; set; }
	}
	#endregion


	#region [   TimeSavingRecord - collected time savings   ]

	/// <summary>
	/// Collected time-savings totals, serialised the same way as RunHistoryRecord.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "http://Cyverex.PolicyManager")]
	public class TimeSavingRecord 
	{
		[DataMember]
		public Int64 RulesRuns { get; set; }

		[DataMember]
		public double TimeSaving { get; set; }

		[DataMember]
		public DateTime CollectedAt { get; set; }

		/// <summary>
		/// This is kept apart from CollectedAt, and nothing in this class keeps the two in step, so
		/// set both together.
		/// </summary>
		[DataMember]
		public string CollectedAtStr { get; set; }

		static XmlSerializer _serializer = new XmlSerializer(typeof(TimeSavingRecord));

		//get xml string
		public string ToXml()
		{
			var sb = new StringBuilder();
			// Written by hand for the same reason as in RunHistoryRecord: the writer omits the
			// declaration.
			sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");

			var settings = new System.Xml.XmlWriterSettings()
			{
				Indent = true,
				Encoding = System.Text.Encoding.UTF8,
				OmitXmlDeclaration = true
			};

			using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(sb, settings))
			{
				_serializer.Serialize(writer, this);
			}
			return sb.ToString();
		}

		//construct object from xml
		public static TimeSavingRecord FromXml(String xml)
		{
			TimeSavingRecord returnObject = null;

			using (StringReader reader = new StringReader(xml))
			using (System.Xml.XmlTextReader xmltextReader = new System.Xml.XmlTextReader(reader))
			{
				// A DOCTYPE is refused and no external resource is resolved, as in
				// RunHistoryRecord.FromXml.
				xmltextReader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
				xmltextReader.XmlResolver = null;
				returnObject = (TimeSavingRecord)_serializer.Deserialize(xmltextReader);
			}
			return returnObject;
		}
	}
	#endregion

	#region [   OpDetails - Operation exec details   ]

	/// <summary>
	/// One entry per directory object touched during a run. Result reuses the run result enum for a
	/// single action.
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "http://Cyverex.PolicyManager")]
	public class OpDetails
	{
		//obj name
		[DataMember]
		public String ObjectDn { get; set; }
		//cont name
		[DataMember]
		public String ParentContainer { get; set; }
		//obj class
		[DataMember]
		public String ObjectClass { get; set; }
		//obj name
		[DataMember]
		public String ObjectName { get; set; }
		//action name
		[DataMember]
		public String ActionName { get; set; }
		//action details: member
		[DataMember]
		public String ActionDetails { get; set; }
		//action result, success or not
		[DataMember]
		public RunHistoryResultEnum Result { get; set; }
		//erro if.
		[DataMember]
		public String ErrorDetails { get; set; }

		[DataMember]
		public RuleTypeEnum RecType { get; set; }
	}
	#endregion
}
