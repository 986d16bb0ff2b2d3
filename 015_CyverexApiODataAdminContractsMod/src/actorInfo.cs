namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// cyverexService is 0xff, apart from the low values used by other actor kinds.
    /// </summary>
    public enum actorType
    {
        undefined   = 0x00,
        windowsIdentity  = 0x01,
        cyverexService = 0xff
    }

    public class actorInfo
    {
        public actorType Type { get; set; }
        public string DisplayName { get; set; }
        public string Tag { get; set; }
    }
}
