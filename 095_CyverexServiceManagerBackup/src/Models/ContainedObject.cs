/*
 * Plain settable data holder for a contained object's id, parent path, link property, type and two
 * flags, with no logic.
 */
namespace Cyverex.ServiceManager.Backup.Models
{
    public class ContainedObject
    {
        public string Id { get; set; }
        public string ParentPath { get; set; }
        public bool IsEntityParent { get; set; }
        public string LinkProperty { get; set; }
        public bool IsMultiTarget { get; set; }
        public string ObjectType { get; set; }
    }
}
