/*
 * Describes an activity initiator by id, name and type, and formats them as one labelled line, for
 * example Name: a Id: b Type: c.
 */
namespace Cyverex.ServiceManager.Audit.Contracts
{
    public class Initiator
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }

        public override string ToString()
        {
            return $"Name: {Name} Id: {Id} Type: {Type}";
        }
    }
}
