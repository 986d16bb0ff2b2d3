namespace Cyverex.ServiceManager.ActiveDirectory
{
    //
    // Summary:
    //     Lists the different partitions of Active Directory.
    enum PartitionType
    {
        //
        // Summary:
        //     The Active Directory domain partition.
        Domain = 0,
        //
        // Summary:
        //     The Active Directory schema partition.
        Schema = 1,
        //
        // Summary:
        //     The Active Directory configuration partition.
        Configuration = 2,
        //
        // Summary:
        //     An Active Directory Lightweight Directory Service (AD LDS) partition.
        Application = 3
    }
}
