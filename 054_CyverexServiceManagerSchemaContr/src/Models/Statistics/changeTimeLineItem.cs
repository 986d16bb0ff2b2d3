using Cyverex.ServiceManager.Schema.Contracts.Extensions;
using System;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Statistics
{
    /// <summary>
    /// Represents time line stats item
    /// </summary>
    public class changeTimeLineItem : timeLineStatsItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="changeTimeLineItem"/> class.
        /// </summary>
        public changeTimeLineItem()
        {
            // All counts are ints and read back as zero when unset.
            this.SetObjectType("cyverex.graph.changeTimeLineItem");
        }

        /// <summary>
        /// Gets or sets the created.
        /// </summary>
        /// <value>
        /// The created.
        /// </value>
        public int created
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the modified.
        /// </summary>
        /// <value>
        /// The modified.
        /// </value>
        public int modified
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the deleted.
        /// </summary>
        /// <value>
        /// The deleted.
        /// </value>
        public int deleted
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the undeleted.
        /// </summary>
        /// <value>
        /// The undeleted.
        /// </value>
        public int undeleted
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Gets or sets the alerts.
        /// </summary>
        /// <value>
        /// The alerts.
        /// </value>
        public int alerts
        {
            get { return GetMember<int>(); }
            set { SetMember((object)value); }
        }

        /// <summary>
        /// Returns a String that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The output shows every count but not the other members of the property bag.
            return $"{periodTime} Created: {created} Modifed: {modified} Deleted: {deleted} Undeleted: {undeleted} Alerts: {alerts}";
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="s1">The s1.</param>
        /// <param name="s2">The s2.</param>
        /// <returns>
        /// Return True if both objects are equal
        /// </returns>
        public static bool operator ==(changeTimeLineItem s1, changeTimeLineItem s2)
        {
            // Casting to object forces a reference comparison, so this operator does not call
            // itself; the same reference, including two nulls, counts as equal.
            if ((object)s1 == (object)s2)
            {
                return true;
            }

            // Exactly one null makes the two items unequal.
            if ((object)s1 == null || (object)s2 == null)
            {
                return false;
            }

            // Every count and the period time are compared.
            return s1.created == s2.created && s1.deleted == s2.deleted && s1.modified == s2.modified &&
                   s1.undeleted == s2.undeleted && s1.periodTime == s2.periodTime && s1.alerts == s2.alerts;
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="s1">The s1.</param>
        /// <param name="s2">The s2.</param>
        /// <returns>
        /// Return true if the values are different<
        /// </returns>
        public static bool operator !=(changeTimeLineItem s1, changeTimeLineItem s2)
        {
            // Defined as the negation of equality, so both operators always agree.
            return !(s1 == s2);
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/>, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // A null or a non-change item becomes null through the cast and compares as unequal.
            return this == obj as changeTimeLineItem;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            // Ticks are reduced modulo Int32.MaxValue so the cast to int cannot overflow, and the
            // count sum is unchecked. Alerts is left out, so items differing only in alerts share
            // a hash code.
            return (int)(periodTime.Ticks % Int32.MaxValue) + created + modified + deleted + undeleted;
        }
    }
}
