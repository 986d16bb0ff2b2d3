using System;
using System.IO;

using Cyverex.Api.Core.Contracts;
using Cyverex.Api.Core.Contracts.Model;
using Cyverex.Api.Core.Contracts.Security;
using Cyverex.Api.Core.Contracts.Misc;
using Cyverex.Api.Core.Contracts.Providers;
using Cyverex.PolicyManager.Common.Misc;

namespace Cyverex.Api.Core.Providers
{
    internal sealed class ReportsProvider : IReportsProvider
    {
        #region Consts
        private const string GeneratedReportErrorStub = "<html><body><h2>{0}</h2></body></html>"; 
        private const string HtmlReportType = "HTML";
        private const string CsvReportType = "CSV";
        #endregion

        #region Privates
        private readonly ICommunicationManager communicationManager;
        #endregion

        #region Constructors
        public ReportsProvider(ICommunicationManager communicationManager)
        {
            this.communicationManager = communicationManager;
        }
        #endregion

        #region IReportProvider Members
        /// <summary>
        /// Retrieves the changes history of a policy/object by the given Id
        /// </summary>
        /// <param name="authInfo">The authentication context</param>
        /// <param name="id">The object id</param>
        /// <param name="requestOptions">The query options</param>
        /// <returns>An HTML string description of the changes history</returns>
        public string GetChangeHistory(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            // The only difference from GetUserActivity is the last argument, false here and true
            // there. requestOptions is not passed on.
            return communicationManager.GetObjectHistoryHTML(authInfo, id, false);
        }

        /// <summary>
        /// Retrieves the user activity of an policy/object by the given Id
        /// </summary>
        /// <param name="authInfo">The authentication context</param>
        /// <param name="id">The object id</param>
        /// <param name="requestOptions">The query options</param>
        /// <returns>An HTML string description of the user activity</returns>
        public string GetUserActivity(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            return communicationManager.GetObjectHistoryHTML(authInfo, id, true);
        }

        /// <summary>
        /// Retrieves the activity run history of an activity by id
        /// </summary>
        /// <param name="authInfo">The authentication context</param>
        /// <param name="id">The object id</param>
        /// <param name="requestOptions">The query options</param>
        /// <returns>An HTML string description of the run history</returns>
        public string GetRunHistory(AuthenticationInfo authInfo, string id, IAdditionalRequestQueryOptions requestOptions)
        {
            var query = new DownloadReportQuery { Id = id, IsRHReport = true, IsOpen = true };
            var result = communicationManager.DownloadReport(authInfo, query);
            // Throws when the answer has a non-blank Error. A null answer passes this check, and
            // the line below would then throw a NullReferenceException.
            EnsureDownloadReportNoError(result);

            // Only an HTML run history is returned as text. Any other type, such as CSV, gives
            // null, not the data.
            return result.Type == HtmlReportType ? result.Data : null;
        }

        /// <summary>
        /// Retrieves the generated report info by given id
        /// </summary>
        /// <param name="authInfo">The authentication context</param>
        /// <param name="id">The object id</param>
        /// <param name="isDownload">Download the report?</param>
        /// <param name="requestOptions">The query options</param>
        /// <returns>The generated report info object</returns>
        public GeneratedReportInfo GetGeneratedReport(AuthenticationInfo authInfo, string id, bool isDownload, IAdditionalRequestQueryOptions requestOptions)
        {
            // IsOpen is the inverse of isDownload, so viewing and downloading send the same query
            // apart from this flag.
            var query = new DownloadReportQuery { Id = id, IsRHReport = false, IsOpen = !isDownload };
            DownloadReportAnswer result = null;
            try
            {
                result = communicationManager.DownloadReport(authInfo, query);
            }
            catch (Exception)
            {
            }

            // A null result from the caught failure goes through the same path as an empty answer,
            // so callers always get a GeneratedReportInfo and never an exception from
            // DownloadReport.
            return ProcessDownloadReportAnswer(result);
        }
        #endregion

        #region Auxiliary
        /// <summary>
        /// Auxiliary method for handling errored generated report
        /// Throws an exception if the result is not valid
        /// </summary>
        /// <param name="answer">The answer</param>
        private static void EnsureDownloadReportNoError(DownloadReportAnswer answer)
        {
            if (answer != null && !string.IsNullOrWhiteSpace(answer.Error))
                throw new Exception(answer.Error);
        }

        /// <summary>
        /// Auxiliary method for processing DownloadReportAnswer instance into GeneratedReportInfo object
        /// </summary>
        /// <param name="answer">The download report result</param>
        /// <returns>A GeneratedReportInfo instance</returns>
        private static GeneratedReportInfo ProcessDownloadReportAnswer(DownloadReportAnswer answer)
        {
            // Falls back to the HTML error page when there is no answer, when the answer carries
            // an error, when a plain report has blank Data, or when a zipped report has a null Zip
            // or one of at most one byte. IsZipped picks which payload is checked, so a zipped
            // report with empty Data still passes.
            if (answer == null || (!string.IsNullOrWhiteSpace(answer.Error) || 
                (string.IsNullOrWhiteSpace(answer.Data) && !answer.IsZipped) ||
                ((answer.Zip == null || answer.Zip.Length <= 1) && answer.IsZipped)))
            {
                //error, generate a default HTML with the reason/error as of why the report is not available
                var error = string.IsNullOrWhiteSpace(answer?.Error) ? Strings.ReportNoDataError : answer.Error;

                // The error text goes into the HTML stub as is. It is not HTML-encoded before
                // formatting.
                return GeneratedReportwithError(string.Format(GeneratedReportErrorStub, error));
            }

            return new GeneratedReportInfo
            {
                Stream = GetStream(answer), 
                IsZipped = answer.IsZipped,
                Type = answer.Type,
                FileName = GetFilename(answer)
            };
        }

        /// <summary>
        /// Auxiliary metohd for generating an HTML stream with the given error
        /// </summary>
        /// <param name="error">The error</param>
        /// <returns>The Generated Report Info</returns>
        private static GeneratedReportInfo GeneratedReportwithError(string error)
        {
            // The error page is always named report.html, with type HTML and not zipped, whatever
            // report type was requested.
            return new GeneratedReportInfo
            {
                FileName = "report.html",
                Type = HtmlReportType,
                IsZipped = false,
                Stream = error.StringToStream()
            };
        }

        /// <summary>
        /// Auxiliary method for generating the stream for the given download report
        /// </summary>
        /// <param name="answer">The report result</param>
        /// <returns>The stream</returns>
        private static Stream GetStream(DownloadReportAnswer answer)
        {
            // A zipped report is served from the raw Zip bytes, and Data is ignored. A plain
            // report is served from Data as a string stream.
            if (answer.IsZipped)
                return new MemoryStream(answer.Zip);

            return answer.Data.StringToStream();
        }

        /// <summary>
        /// Auxiliary method for retrieving the filename of the given report result
        /// </summary>
        /// <param name="answer">The report result</param>
        /// <returns>The filename</returns>
        private static string GetFilename(DownloadReportAnswer answer)
        {
            // Only null triggers the default name. An empty FileName is returned unchanged. Any
            // type other than HTML gets the "csv" extension.
            if (answer.FileName == null)
                return "report." + (answer.Type == HtmlReportType ? "html" : "csv");

            return answer.FileName;
        }
        #endregion
    }
}
