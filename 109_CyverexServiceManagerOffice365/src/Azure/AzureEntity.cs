/*
 * Holds the id, type and name shared by Azure role objects.
 */
namespace Cyverex.ServiceManager.Office365.Azure
{
    public class AzureEntity
    {
        public string id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
    }
}
