namespace Cyverex.SuspendTool.Extension.Policies
{
    /// <summary>
    /// Folds the outcome of a policy's second and later steps into the status it has so far.
    /// </summary>
    public static class StatusHelper
    {
        /// <summary>
        /// Success stays Success only while every step succeeds, Failed stays Failed only while every
        /// step fails; any mix is Partialy.
        /// </summary>
        public static ExecutionResult CalcSecondAndLaterStatus(ExecutionResult current, bool success)
        {
            switch (current)
            {
                case ExecutionResult.Success:
                    return success ? ExecutionResult.Success : ExecutionResult.Partialy;
                case ExecutionResult.Failed:
                    return success ? ExecutionResult.Partialy : ExecutionResult.Failed;
                default:
                    return ExecutionResult.Partialy;
            }
        }
    }

    /// <summary>
    /// The text of a directory error for the report.
    /// </summary>
    public static class ExceptionHelper
    {
        /// <summary>
        /// The server's extended message when the directory gave one, else the exception's message.
        /// </summary>
        public static string GetLDAPErrorOrDefault(System.Exception exception)
        {
            if (exception is System.DirectoryServices.DirectoryServicesCOMException directoryError && !string.IsNullOrWhiteSpace(directoryError.ExtendedErrorMessage))
            {
                return directoryError.ExtendedErrorMessage;
            }

            return exception?.Message;
        }
    }
}
