namespace Cyverex.PolicyManager.Model
{
    /// <summary>
    /// Represents a licence assigned to a user: the licence's ID and the IDs of its service plans that were disabled.
    /// </summary>
    public sealed class AssignedLicense
    {
        public string Id { get; set; }

        public string[] DisabledPlans { get; set; }
    }
}
