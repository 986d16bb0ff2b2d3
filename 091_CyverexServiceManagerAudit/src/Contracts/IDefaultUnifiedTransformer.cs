namespace Cyverex.ServiceManager.Audit.Contracts
{
    /// <summary>
    /// The transformer that picks the transformer registered for a record type, and converts the
    /// record generically when none is.
    /// </summary>
    public interface IDefaultUnifiedTransformer : IUnifiedLogTransformer
    {
    }
}
