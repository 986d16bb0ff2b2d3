namespace Cyverex.ServiceManager.Schema.Contracts.Models.Configuration;

/// <summary>
/// AWS recovery site.
/// </summary>
public class awsRecoverySite : cloudRecoverySite
{
    /// <summary>
    /// Initializes a new instance of the <see cref="awsRecoverySite"/> class.
    /// </summary>
    public awsRecoverySite()
    {
        // The type tag set here marks this site as an AWS recovery site.
        objectType = "cyverex.graph.awsRecoverySite";
    }
}
