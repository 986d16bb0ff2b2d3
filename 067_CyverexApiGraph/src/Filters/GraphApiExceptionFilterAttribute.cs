/*
 * Web API exception filter that logs every failed action and replaces the response with an OData
 * error. ObjectNotFoundException becomes 404 with Request_ResourceNotFound, and
 * MultipleObjectsFoundException becomes 300 with Request_MultipleResourcesFound, each message
 * formatted from ErrorStrings and the exception's ObjectKey. Anything else becomes 500, carrying
 * the exception message and its inner-exception chain.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using System.Web.Http;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.OData;
using Cyverex.Api.Graph.Exceptions;
using Cyverex.Graph.Common.Diagnostics;

namespace Cyverex.Api.Graph.Filters
{
    public sealed class GraphApiExceptionFilterAttribute : ExceptionFilterAttribute
    {
        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
           Exception ex = actionExecutedContext.Exception;

            Log.TraceError("Failed: {0}", actionExecutedContext.Exception);

			if (ex is  ObjectNotFoundException)
			{
				ODataError error = new ODataError
				{
					ErrorCode = "Request_ResourceNotFound",
					Message = string.Format(ErrorStrings.ResourceNotFound, ((ObjectNotFoundException)ex).ObjectKey)
				};
				actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(HttpStatusCode.NotFound, error);
			} else if (ex is MultipleObjectsFoundException)
			{
				ODataError error = new ODataError
				{
					ErrorCode = "Request_MultipleResourcesFound",
					Message = string.Format(ErrorStrings.MultipleResourcesFound, ((MultipleObjectsFoundException)ex).ObjectKey)
				};
				actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(HttpStatusCode.MultipleChoices, error);
			}
			else
			{
				// Every unmapped exception lands here, including a plain GraphApiException.
				ODataError error = new ODataError
				{
					ErrorCode = "Request_Unspecified",
					Message = ex.Message,
					InnerError = ExpandException(ex.InnerException)
				};
				actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, error);
			}
		}

		/// <summary>
		/// Recursively mirrors the InnerException chain as nested ODataInnerError objects and ends
		/// with null. An exception whose inner exception has its own inner exception yields two
		/// nested inner errors.
		/// </summary>
		private static ODataInnerError ExpandException(Exception ex)
		{
			if (ex == null)
			{
				return null;
			}

			return new ODataInnerError
			{
				Message = ex.Message,
				InnerError = ExpandException(ex.InnerException)
			};
		}
	}
}
