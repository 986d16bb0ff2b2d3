using System;

namespace MsGpo.Reporting
{
    /// <summary>
    /// A GPO's data could not be read or makes no sense. The message is the id of the error
    /// text (such as "Errors.Extensions.InvalidFileFormat"); Target names what was being read.
    /// </summary>
    public class ReportingDataException : Exception
    {
        public ReportingDataException(string errorId)
            : base(errorId)
        {
            ErrorId = errorId;
        }

        public ReportingDataException(string errorId, Exception innerException)
            : base(errorId, innerException)
        {
            ErrorId = errorId;
        }

        public ReportingDataException(string errorId, string target, string details, Exception innerException)
            : base(target == null ? errorId : $"{errorId}: {target}", innerException)
        {
            ErrorId = errorId;
            Target = target;
            Details = details;
        }

        public string ErrorId { get; }

        public string Target { get; }

        public string Details { get; }
    }
}
