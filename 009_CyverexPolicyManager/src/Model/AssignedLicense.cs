namespace Cyverex.PolicyManager.Model
{
    /// <summary>
    /// Represents a licence assigned to a user: the licence's ID and the IDs of its service plans that were disabled.
    /// </summary>
    public sealed class AssignedLicense
    {
        public string Id { get; set; }

        public string[] DisabledPlans { get; set; }

        /// <summary>
        /// "id" or, with disabled plans, "id;plan1,plan2" (the form the service adoption data stores and
        /// <see cref="FromString"/> reads).
        /// </summary>
        public string ToSerializedValue()
        {
            return DisabledPlans == null || DisabledPlans.Length == 0 ? Id : Id + ";" + string.Join(",", DisabledPlans);
        }

        /// <summary>
        /// Reads a value <see cref="ToSerializedValue"/> wrote; the first ';' splits the id from the plans.
        /// </summary>
        public static AssignedLicense FromString(string str)
        {
            if (str == null)
                throw new System.ArgumentNullException(nameof(str));

            int i = str.IndexOf(';');
            if (i < 0)
                return new AssignedLicense { Id = str };

            return new AssignedLicense
            {
                Id = str.Substring(0, i),
                DisabledPlans = str.Substring(i + 1).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
            };
        }
    }
}
