namespace Cyverex.PolicyManager.Licenses
{
    /// <summary>
    /// A user's licence optimisation state as the model stores it ("state", a byte: CPSHost.LoSetData checks it with
    /// Enum.IsDefined on a byte). Excluded is 4 (an excluded user reports state 4); a state of 2 (optimised) or one with
    /// bit 128 (error) yields no recommendation (LoObjectInfo.ROpt).
    /// </summary>
    [System.Flags]
    public enum OptimizationState : byte
    {
        None = 0,
        NotOptimized = 1,
        Optimized = 2,
        Excluded = 4,
        Error = 128
    }
}
