/*
 * Numeric partition style values, mapping 1 to MBR and 2 to GPT.
 */
namespace Cyverex.Agent.Backup.WMIEnum;

public enum DiskStyle: uint
{
    MBR=1,
    GPT=2
}
