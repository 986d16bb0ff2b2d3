/*
 * Exposes the same per-period counts as ChangeStats, stored as named GraphObject members and read
 * back by literal key through GetMember.
 */
using System;
using Cyverex.ServiceManager.Schema.Contracts.Models;


namespace Cyverex.ServiceManager.Statistics.Contracts
{
	public class statsReportItem : GraphObject
	{
		public DateTime periodTime
		{
			get
			{
				// Each getter's key string is written separately from the property name, so
				// renaming a property leaves the key it reads unchanged.
				return this.GetMember<DateTime>("periodTime");
			}
			set
			{
				this.SetMember(value);
			}
		}
		public int created
		{
			get
			{
				return this.GetMember<int>("created");
			}
			set
			{
				this.SetMember(value);
			}
		}
		public int modified
		{
			get
			{
				return this.GetMember<int>("modified");
			}
			set
			{
				this.SetMember(value);
			}
		}
		public int deleted
		{
			get
			{
				return this.GetMember<int>("deleted");
			}
			set
			{
				this.SetMember(value);
			}
		}
		public int undeleted
		{
			get
			{
				return this.GetMember<int>("undeleted");
			}
			set
			{
				this.SetMember(value);
			}
		}
		public int alerts
		{
			get
			{
				return this.GetMember<int>("alerts");
			}
			set
			{
				this.SetMember(value);
			}
		}
	}
}
