namespace Cyverex.Agent.Backup.WMIEnum;

/// <summary>
/// WMI MSFT_Partition TransitionState values.
/// </summary>
public enum TransitionState: ushort
{
    Reserved = 0,
    Stable = 1,
    Extended = 2,
    Shrunk = 3,
    Automagic = 4,
    Restriped = 5
}
