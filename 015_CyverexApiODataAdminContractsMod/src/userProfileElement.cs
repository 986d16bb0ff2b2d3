using System;

namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// An element kept in a user's profile under its class and name.
    /// </summary>
    public class userProfileElement
    {
        public string ElementClass { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public DateTimeOffset UpdatedAt { get; set; }
    }
}
