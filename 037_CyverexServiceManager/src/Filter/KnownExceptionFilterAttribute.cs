/*
 * Turns exceptions thrown by MVC actions into JSON error responses, then logs them as warnings.
 * OnException picks one of three paths. A StatusCodeException goes to HandleStatusCodeException,
 * which passes validation failures on to HandleBadRequest. An ArgumentException naming a parameter
 * on a POST, PATCH or PUT becomes a 400 model-state body, and anything else becomes a 500. The
 * model-state paths write straight to the response body, while the others set context.Result to a
 * JsonResult of ErrorDetails, with inner exceptions flattened by GetInnerErrors.
 */
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Reporting.Html;

using log4net;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net;
using System.Text;

// Filters, not Filter: built with the other parts, a Filter namespace would hide 124's Filter class from them.
namespace Cyverex.ServiceManager.Filters
{
    public class KnownExceptionFilterAttribute : ExceptionFilterAttribute
    {
        private readonly ILog logger;

        public KnownExceptionFilterAttribute(ILog logger)
        {
            this.logger = logger;
        }

        public override void OnException(ExceptionContext context)
        {
            // Either cast yields null for other exception types; the StatusCodeException test runs
            // first, so it wins over the ArgumentException test.
            var codeException = context.Exception as StatusCodeException;
            var argumentException = context.Exception as ArgumentException;

            if (codeException != null)
            {
                HandleStatusCodeException(context, codeException);
            }
            else if (argumentException != null && !string.IsNullOrEmpty(argumentException.ParamName))
            {
                // On any other method, such as GET, a named ArgumentException still ends as a
                // generic 500.
                if (context.HttpContext.Request.Method == HttpMethods.Post ||
                    context.HttpContext.Request.Method == HttpMethods.Patch ||
                    context.HttpContext.Request.Method == HttpMethods.Put)
                    HandleArgumentException(context, argumentException);
                else HandleGenericExceptions(context);
            }
            else HandleGenericExceptions(context);

            // This is set on every path, after the response or Result has been prepared.
            context.ExceptionHandled = true;

            if (context?.Exception != null)
                logger.Warn("API exception", context.Exception);
        }

        private static void HandleArgumentException(ExceptionContext context, ArgumentException exception)
        {
            // This repeats the ParamName guard from OnException, so the method keeps that rule on
            // its own.
            if (!string.IsNullOrEmpty(exception.ParamName))
                context.ModelState.TryAddModelError(exception.ParamName, Textify(exception.Message));

            // Clear drops any buffered headers and body, so the JSON written below is the whole
            // response; this path writes the body directly instead of setting context.Result.
            context.HttpContext.Response.Clear();
            context.HttpContext.Response.StatusCode = 400;
            context.HttpContext.Response.ContentType = "application/json";
            // SerializableError maps each ModelState key to an array of its messages, for example
            // a "name" key holding one message string.
            context.HttpContext.Response.Body.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new SerializableError(context.ModelState))));
        }

        private static void HandleBadRequest(ExceptionContext context, StatusCodeException codeException, IEnumerable<ValidationResult> validationResults)
        {
            foreach (var res in validationResults)
            {
                // A result with no member names is keyed under the empty string, so errors about
                // the whole model still appear.
                context.ModelState.TryAddModelError(res.MemberNames.FirstOrDefault() ?? string.Empty, res.ErrorMessage);
            }

            context.HttpContext.Response.Clear();
            // The status comes from the exception, unlike the fixed 400 in
            // HandleArgumentException.
            context.HttpContext.Response.StatusCode = (int)codeException.StatusCode;
            context.HttpContext.Response.ContentType = "application/json";
            context.HttpContext.Response.Body.Write(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new SerializableError(context.ModelState))));
        }

        private static void HandleGenericExceptions(ExceptionContext context)
        {
            context.HttpContext.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Result = new JsonResult(new ErrorDetails
            {
                Code = HttpStatusCode.InternalServerError.ToString(),
                Message = Textify(context.Exception.Message),
                InnerErrors = GetInnerErrors(context.Exception.InnerException),
            });
        }

        private void HandleStatusCodeException(ExceptionContext context, StatusCodeException codeException)
        {
            // Only a BadRequestException carries ValidationResults; any other StatusCodeException
            // gives null here.
            var validationResults = (codeException as BadRequestException)?.ValidationResults;

            if (validationResults is not null && validationResults.Any())
            {
                HandleBadRequest(context, codeException, validationResults);
                return;
            }

            // A status of 0, the enum default, falls back to 400; a 404, for example, stays 404.
            context.HttpContext.Response.StatusCode = (int)codeException.StatusCode == default ? (int)HttpStatusCode.BadRequest : (int)codeException.StatusCode;
            context.Result = new JsonResult(new ErrorDetails
            {
                Code = codeException.Details?.Code,
                Message = Textify(codeException.Message),
                Source = codeException.Details?.Source,
                InnerErrors = GetInnerErrors(codeException.InnerException),
            });
        }

        /// <summary>
        /// Walks from ex down the InnerException chain, one entry per level, outermost first: A
        /// wrapping B wrapping C gives [A, B, C]. A null ex gives null rather than an empty array.
        /// </summary>
        private static ErrorDetails[] GetInnerErrors(Exception ex)
        {
            if (ex is null) return null;

            var errors = new List<ErrorDetails>();
            for (var exception = ex; exception != null; exception = exception.InnerException)
                if (exception is StatusCodeException se)
                {
                    errors.Add(new ErrorDetails
                    {
                        Code = se.Details?.Code ?? exception.HResult.ToString(),
                        Message = Textify(se.Details?.Message ?? se.Message),
                        Source = se.Details?.Source ?? exception.Source,
                    });
                }
                else
                {
                    errors.Add(new ErrorDetails
                    {
                        Code = exception.HResult.ToString(),
                        Message = Textify(exception.Message),
                        Source = exception.Source,
                    });
                }

            return errors.ToArray();
        }

        /// <summary>
        /// Every message sent to the client passes through here, so HTML in exception text is
        /// converted to plain text.
        /// </summary>
        private static string Textify(string dirty) => HtmlUtils.ConvertToText(dirty);
    }
}
