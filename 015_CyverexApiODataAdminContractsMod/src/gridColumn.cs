namespace Cyverex.Api.OData.Admin.Contracts.Model
{
    /// <summary>
    /// A column of a web query's result grid: the result field it shows, its caption, width and visibility.
    /// </summary>
    public class gridColumn
    {
        public string Name { get; set; }
        public string Field { get; set; }
        public string DisplayName { get; set; }
        public string Width { get; set; }
        public bool Visible { get; set; }
    }
}
