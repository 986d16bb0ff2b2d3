/*
 * Holds one period's change counts as a value object whose equality is defined once in operator==,
 * which Equals and operator!= delegate to. Equality compares PeriodTime, Created, Modified,
 * Deleted and Alerts, and GetHashCode uses only a subset of these, so equal objects hash alike.
 */
using System;

namespace Cyverex.ServiceManager.Statistics.Contracts
{
	public class ChangeStats
	{
		public DateTime PeriodTime { get; set; }
		public int Created { get; set; }
		public int Modified { get; set; }
		public int Deleted { get; set; }
		public int Undeleted { get; set; }
		public int Alerts { get; set; }

		public override string ToString()
		{
			return String.Format("{0} Created: {1} Modifed: {2} Deleted: {3} Undeleted: {4} Alerts: {5}", PeriodTime, Created, Modified, Deleted, Undeleted, Alerts);
		}

		public static bool operator==(ChangeStats s1, ChangeStats s2)
		{
			if (Object.ReferenceEquals(s1, s2))
			{
				return true;
			}

			// Casting to Object makes these checks compare references instead of recursing into
			// this operator.
			if (((Object)s1) == null || ((Object)s2) == null)
			{
				return false;
			}

			return s1.Created == s2.Created && s1.Deleted == s2.Deleted && s1.Modified == s2.Modified && s1.PeriodTime == s2.PeriodTime && s1.Alerts == s2.Alerts;
		}


		public static bool operator !=(ChangeStats s1, ChangeStats s2)
		{
			return !(s1 == s2);
		}

		public override bool Equals(Object obj)
		{
			return this == (obj as ChangeStats);
		}

		public override int GetHashCode()
		{
			return (int)((this.PeriodTime.Ticks % Int32.MaxValue)) + this.Created + this.Modified + this.Deleted;
		}
	}
}
