/*
 * Writes a term's integer values for a type to a file, with step defaulting to 100.
 */
namespace Cyverex.ServiceManager.Schema.Contracts
{
    public interface IAnnotationWriter
    {
        void WriteIntValues(string file, string type, string term, int step = 100);
    }
}
