namespace Cyverex.Agent.ForestRecovery.Common.Contracts.Native
{
    /// <summary>
    /// Value of the NameType parameter in SetComputerNameEx.
    /// </summary>
    public enum COMPUTER_NAME_FORMAT
    {
        /// <summary>
        /// The members rely on implicit numbering from 0 up to 7. That numbering is the value
        /// passed as NameType, so do not reorder members or insert new ones.
        /// </summary>
        ComputerNameNetBIOS,
        ComputerNameDnsHostname,
        ComputerNameDnsDomain,
        ComputerNameDnsFullyQualified,
        ComputerNamePhysicalNetBIOS,
        ComputerNamePhysicalDnsHostname,
        ComputerNamePhysicalDnsDomain,
        ComputerNamePhysicalDnsFullyQualified
    }

    /// <summary>
    /// Provieds entry access to kernel32.dll.
    /// </summary>
    public interface IKernel32Api
    {
        /// <summary>
        /// Changes the NetBIOS name of the local computer.
        /// </summary>
        /// <param name="newComputerName">
        /// The new name to assign for the computer.
        /// </param>
        /// <returns>
        /// True if success, otherwise false.
        /// </returns>
        bool SetComputerName(string newComputerName);

        /// <summary>
        /// Specifies the format of a computer name.
        /// </summary>
        /// <param name="NameType">
        /// Specifies the format of the name that you specify in newComputerName.
        /// </param>
        /// <param name="newComputerName">
        /// New computer name.
        /// </param>
        /// <returns>
        /// True if success, otherwise false.
        /// </returns>
        bool SetComputerNameEx(COMPUTER_NAME_FORMAT NameType, string newComputerName);

        /// <summary>
        /// All three byte counts are outputs. freeBytesAvailableToCaller can be smaller than
        /// totalNumberOfFreeBytes when quotas apply. The outputs are only meaningful when the call
        /// returns true.
        /// </summary>
        bool GetDiskFreeSpaceEx(string path, out long freeBytesAvailableToCaller, out long totalNumberOfBytes, out long totalNumberOfFreeBytes);
    }
}
