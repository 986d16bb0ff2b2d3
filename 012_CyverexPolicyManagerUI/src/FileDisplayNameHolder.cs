/*
 * Plain holder pairing a file value with a display name.
 */
namespace Cyverex.PolicyManagerUI
{
    public class FileDisplayNameHolder
    {
        public string File { get; set; }
        public string Name { get; set; }

        public FileDisplayNameHolder()
        {
        }
    }
}
