/*
 * Holds a statement string together with an array of column names.
 */
namespace Cyverex.ServiceManager.Storage
{
  internal class Command
  {
    internal string Statement { get; set; }

    internal string[] Columns { get; set; }
  }
}
