/*
 * Pulls SQL Server errors out of an exception chain and formats them into a single readable
 * string.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Storage.Extensions
{
    public static class ExceptionExtension
    {
        public static string GetNativeErrors(this Exception exception)
        {
            var errors = exception.CollectErrors();

            // Each error becomes "number: message", joined with ", "; if no SqlException is found,
            // the result is an empty string.
            return string.Join(", ", errors.Select(e => e.Number.ToString() + ": " + e.Message));
        }

        public static IEnumerable<SqlError> CollectErrors(this Exception exception)
        {
            List<SqlError> errors = new List<SqlError>();

            // Walks the whole InnerException chain, so a SqlException wrapped in other exceptions
            // is still found, and errors from several of them are all gathered in order.
            for (Exception ex = exception; ex != null; ex = ex.InnerException)
            {
                if (ex is SqlException sqlException && sqlException.Errors != null)
                {
                    errors.AddRange(sqlException.Errors.OfType<SqlError>());
                }
            }

            return errors;
        }
    }
}
