/*
 * Declares the service contracts for managing rules, reading and deleting run history, and reading
 * or saving settings, along with the enums those services exchange. Every contract and enum here
 * uses the namespace constant from PmContract. Each enum goes over the wire under the shorter Name
 * given in its attribute, so ExecutionTypeEnum travels as ExecutionType.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;

namespace Cyverex.PolicyManager
{
	#region RuleContracts

	/// <summary>
	/// Every operation here that takes an id addresses a rule by Guid.
	/// </summary>
	[ServiceContract(Namespace = PmContract.XmlNamespace)]
	public interface IRulesManager
	{

		[OperationContract]
		List<PolicyRule> ListRules();

		[OperationContract]
		bool AddRule(PolicyRule rule);

		[OperationContract]
		bool DeleteRule(Guid ruleId);

		[OperationContract]
		PolicyRule GetRule(Guid ruleId);

		[OperationContract]
		bool UpdateRule(PolicyRule rule);

		[OperationContract]
		bool RunRuleNow(Guid ruleId);

	}

	[DataContract(Namespace = PmContract.XmlNamespace, Name = "ExecutionType")]
	public enum ExecutionTypeEnum
	{
		[EnumMember()]
		Manual,
		[EnumMember()]
		OnSchedule
	}

	#endregion

	#region RunHistory

	[ServiceContract(Namespace = PmContract.XmlNamespace)]
	public interface IRunHistoryManager
	{
		[OperationContract]
		List<RunHistoryRecord> GetRecords();

		/// <summary>
		/// History records use Int64 ids, not Guids, and can be deleted one at a time or as a list.
		/// </summary>
		[OperationContract]
		bool DeleteRecord(Int64 id);

		[OperationContract]
		bool DeleteRecords(List<Int64> id);

		[OperationContract]
		bool DeleteAll();

		[OperationContract]
		string GetReportXSLT();
	}

	[DataContract(Namespace = PmContract.XmlNamespace, Name = "RunHistoryResult")]
	public enum RunHistoryResultEnum
	{
		[EnumMember()]
		Success,
		[EnumMember()]
		Error
	}


	#endregion


	#region SettingsManager

	[ServiceContract(Namespace = PmContract.XmlNamespace)]
	public interface ISettingsManager
	{
		[OperationContract]
		PolicyManagerSettings GetSettings();

		[OperationContract]
		bool SaveSettings(PolicyManagerSettings settings);
	}

	/// <summary>
	/// Unknown comes first, so a field of this type that was never assigned reads as Unknown.
	/// </summary>
	[DataContract(Namespace = PmContract.XmlNamespace, Name = "MailSendResult")]
	public enum MailSendResultEnum
	{
		[EnumMember()]
		Unknown,
		[EnumMember()]
		Completed,
		[EnumMember()]
		Failed,
		[EnumMember()]
		NotConfigured
	}

	#endregion

}//ns
