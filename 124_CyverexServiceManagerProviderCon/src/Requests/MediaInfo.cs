/*
 * Metadata for a media stream: name, location, content type, object type and size, with a one-line
 * text form.
 */
namespace Cyverex.ServiceManager.Provider.Contracts.Requests
{
    public class MediaInfo
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public string ContentType { get; set; }
        public string ObjectType { get; set; }
        public long Size { get; set; }
        public override string ToString()
        {
            return $"Name: {Name} Size: {Size} Location: {Location} ContentType: {ContentType} ObjectType: {ObjectType}";
        }
    }
    }
