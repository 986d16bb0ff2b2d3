using System.IO;

namespace Cyverex.Api.Core.Contracts.Model
{
    /// <summary>
    /// A generated report as served: its content, file name, type and whether the content is zipped.
    /// </summary>
    public class GeneratedReportInfo
    {
        public Stream Stream { get; set; }
        public string FileName { get; set; }
        public string Type { get; set; }
        public bool IsZipped { get; set; }
    }
}
