/*
 * Carries one object's hash-check outcome: system, type, id, byte and integer hashes, and a
 * Matched flag.
 */
namespace Cyverex.ServiceManager.Backup.Contracts
{
    public class HashCheckResult
    {
        public string SystemId { get; set; }
        public string ObjectType { get; set; }
        public string Id { get; set; }
        public byte[] ObjectHash { get; set; }
        public int IndexHash { get; set; }
        public bool Matched { get; set; }
    }
}
