/*
 * A name/value pair used in a category definition's Properties.
 */
namespace Cyverex.ServiceManager.Audit.Models
{
    public class CategoryProperty
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
