/*
 * Converts directory failures into the service's own exception types so callers can react to
 * specific conditions. Translate maps thrown exceptions by LDAP result code and, for some codes,
 * by the server error-text prefix that CheckErrorCode tests. It attaches an ErrorDetails holding
 * the code and the merged messages. ToException and CheckError map a response that came back
 * without throwing. Unrecognised codes become a general AdException, and other exception kinds
 * pass through unchanged.
 */
using System.DirectoryServices.Protocols;
using Cyverex.ServiceManager.ActiveDirectory.Contracts.Exceptions;
using Cyverex.ServiceManager.ActiveDirectory.Models;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.ActiveDirectory.Extensions;

public static class ExceptionExtension
{
    /// <summary>
    /// These are compared against the start of the server error message, with a colon appended, by
    /// CheckErrorCode.
    /// </summary>
    private const string ERROR_INVALID_MEMBER = "0000056C";
    private const string ERROR_MEMBER_NOT_IN_ALIAS = "00000561";
    private const string ERROR_DS_INVALID_GROUP_TYPE = "00002141";
    private const string ERROR_DS_NO_PARENT_OBJECT = "00002089";
    private const string ERROR_INVALID_OWNER = "0000051B";

    public static Exception Translate(this Exception ex)
    {
        if (ex is DirectoryOperationException operationException)
        {
            // Without a response there is no result code to map, so the original is wrapped
            // without error details.
            if (operationException.Response == null)
                return new AdException(ex);
            var code = operationException.Response.ResultCode;
            var error = new ErrorDetails
            {
                Code = code.ToString(),
                Message = JoinMessages(operationException.Message, operationException.Response.ErrorMessage)
            };

            // Codes that are not listed, and cases that break out, reach the generic AdException
            // below, which still carries the error details.
            switch (code)
            {
                case ResultCode.NoSuchObject:
                    return new DirectoryObjectNotFoundException(ex, error);
                case ResultCode.EntryAlreadyExists:
                    return new DirectoryObjectExistsException(ex, error);
                case ResultCode.Other:
                    // Other, UnwillingToPerform and ConstraintViolation give a specific type only
                    // when the server message starts with a known prefix.
                    if (CheckErrorCode(operationException.Response, ERROR_INVALID_MEMBER))
                        return new WrongAccountTypeException(ex, error);
                    if (CheckErrorCode(operationException.Response, ERROR_DS_NO_PARENT_OBJECT))
                        return new NoParentException();
                    break;
                case ResultCode.UnwillingToPerform:
                {
                    if (CheckErrorCode(operationException.Response, ERROR_MEMBER_NOT_IN_ALIAS))
                        return new MemberNotFoundException(ex, error);
                    if (CheckErrorCode(operationException.Response, ERROR_DS_INVALID_GROUP_TYPE))
                        return new InvalidGroupTypeException(ex, error);
                    break;
                }
                case ResultCode.ConstraintViolation:
                    if (CheckErrorCode(operationException.Response, ERROR_INVALID_OWNER))
                        return new InvalidOwnerException();
                    break;
                case ResultCode.Unavailable:
                    return new LdapServerUnavailableException(ex, error);
                case ResultCode.UnavailableCriticalExtension:
                    {
                        // A scoped-query failure needs every returned AsqResponseControl to report
                        // InvalidAttributeSyntax; the same all-must-match rule applies to
                        // SortResponseControl below.
                        var asqControls = operationException.Response?.Controls.OfType<AsqResponseControl>();
                        if (asqControls is not null && asqControls.Any())
                        {
                            if (asqControls.All(a => a.Result == ResultCode.InvalidAttributeSyntax))
                                return new ScopedQueryException(ex, error, asqControls.Select(a => a.Type).ToArray());
                        }

                        var sortControls = operationException.Response?.Controls.OfType<SortResponseControl>();
                        if (sortControls is not null && sortControls.Any())
                        {
                            if (sortControls.All(a => a.Result == ResultCode.UnwillingToPerform))
                                return new SortFailedException(ex, error);
                        }

                        // When neither control check matches, the types of all controls in the
                        // response are listed.
                        return new LdapControlException(
                            ex,
                            error,
                            operationException.Response?.Controls?.Select(a => a.Type).ToArray());
                    }
                case ResultCode.ObjectClassViolation:
                    return new ClassViolationException(ex, error);
            }

            return new AdException(ex, error);
        }

        // LdapException has an integer error code, so it is compared with LdapError values cast to
        // int.
        if (ex is LdapException ldapException)
        {
            var error = new ErrorDetails
            {
                Code = ldapException.ErrorCode.ToString(),
                Message = JoinMessages(ldapException.Message, ldapException.ServerErrorMessage)
            };

            switch (ldapException.ErrorCode)
            {
                case (int)LdapError.ServerDown:
                    return new LdapServerUnavailableException(ex, error);
                case (int)LdapError.TimeOut:
                    return new LdapTimeoutException(ex, error);
                default:
                    return new AdException(ex, error);
            }
        }

        return ex;
    }

    public static void CheckError(this DirectoryResponse? response)
    {
        var ex = response != null ? ToException(response) : null;
        if (ex != null)
            throw ex;
    }

    public static Exception? ToException(this DirectoryResponse? response)
    {
        // A null response or a zero result code means success and yields null, so CheckError
        // throws only on failure.
        if (response == null || response.ResultCode == 0)
            return null;

        var error = new ErrorDetails
        {
            Code = response.ResultCode.ToString(),
            Message = response.ErrorMessage
        };
        if (response.ResultCode == ResultCode.NoSuchObject)
            return new DirectoryObjectNotFoundException(error);
        if (response.ResultCode == ResultCode.EntryAlreadyExists)
            return new DirectoryObjectExistsException(error);
        // Referral always maps to ReferralException, but ReferralV2 does so only when at least one
        // referral is listed; otherwise it becomes an AdException.
        if (response.ResultCode == ResultCode.Referral
            || (response.ResultCode == ResultCode.ReferralV2 && response.Referral?.Any() == true))
            return new ReferralException(error, response.Referral);

        return new AdException(error);
    }

    private static bool CheckErrorCode(DirectoryResponse? response, string code)
    {
        // Example: for "0000056C" the message must begin with "0000056C:"; the same digits later
        // in the text do not match.
        return response != null
               && response.ErrorMessage != null
               && response.ErrorMessage.StartsWith(code + ":");
    }

    private static string JoinMessages(string main, string? additional)
    {
        // Example: main "Operation failed" with additional "Busy" gives "Operation
        // failed\r\nBusy"; an empty additional, or one already inside main, returns main alone.
        if (string.IsNullOrEmpty(additional) || main.Contains(additional))
            return main;
        return string.Join("\r\n", main, additional);
    }
}
