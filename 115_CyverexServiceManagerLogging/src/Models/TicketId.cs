/*
 * Checks and reformats ids made of three hyphen-separated parts that contain only letters or
 * digits, once surrounding parentheses and spaces are trimmed.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Resources;
using System.Linq;

namespace Cyverex.ServiceManager.Logging.Models
{
    internal class TicketId
    {
        /// <summary>
        /// Null or empty input is returned as is; any other input comes back trimmed or throws
        /// BadRequestException, e.g. "(AB-12-C3)" returns "AB-12-C3".
        /// </summary>
        internal static string Check(string ticketId)
        {
            if (!string.IsNullOrEmpty(ticketId))
            {
                ticketId = Trim(ticketId);
                var separated = ticketId.Split('-');
                if (separated.Length != 3)
                    throw new BadRequestException(Errors.Logging_IncorrectTicketId);

                if (!separated.All(p => p.All(c => char.IsLetterOrDigit(c))))
                    throw new BadRequestException(Errors.Logging_IncorrectTicketId);
            }
            return ticketId;
        }

        internal static string GetEncodedId(string ticketId)
        {
            if (string.IsNullOrEmpty(ticketId))
                return null;

            ticketId = Trim(ticketId);
            var separated = ticketId.Split('-');
            if (separated.Length != 3)
                return null;

            // Drops the first part, so "AB-12-C3" yields "[12-C3]"; a wrong part count gives null
            // rather than an error.
            return $"[{separated[1]}-{separated[2]}]";
        }

        internal static string Trim(string ticketId)
        {
            return ticketId.Trim('(', ')', ' ');
        }
    }
}
