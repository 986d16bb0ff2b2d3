/*
 * Turns an exception thrown by a Web API action into an OData error response after logging it. The
 * exception's runtime type chooses the status: not found gives 404, multiple matches 300, a bad
 * request 400 with no body, and anything else 500. For the 500 case the body carries the message
 * and the chain of inner exceptions.
 */
using System;
using System.Net.Http;
using System.Web.Http.Filters;
using Cyverex.Api.Graph.Contracts.Exceptions;
using Cyverex.Graph.Common.Diagnostics;
using Microsoft.AspNet.OData.Extensions;
using Microsoft.OData;

namespace Cyverex.Api.Graph.Contracts.Filters 
{
    public sealed class GraphApiExceptionFilterAttribute : ExceptionFilterAttribute {
        public override void OnException(HttpActionExecutedContext actionExecutedContext) 
        {
            var exception = actionExecutedContext.Exception;
            // Every exception is logged before a response is chosen, whatever its type.
            Log.TraceError("Failed: {0}", actionExecutedContext.Exception);

            if(exception is ObjectNotFoundException objectNotFoundException)
            {
                // The message is the ResourceNotFound format filled with the missing object's key.
                var error = new ODataError 
                {
                    ErrorCode = ApiErrorCodes.RequestResourceNotFound,
                    Message = string.Format(ErrorStrings.ResourceNotFound, objectNotFoundException.ObjectKey),
                }; 

                actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(System.Net.HttpStatusCode.NotFound, error);
            }
            else if(exception is MultipleObjectsFoundException multipleObjectsFoundException)
            {
                var error = new ODataError 
                {
                    ErrorCode = ApiErrorCodes.RequestMultipleResourcesFound,
                    Message = string.Format(ErrorStrings.MultipleResourcesFound, multipleObjectsFoundException.ObjectKey),
                }; 
                
                actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(System.Net.HttpStatusCode.MultipleChoices, error);
            }
            else if(exception is BadRequestException)
            {
                // The null is cast to ODataError so that the CreateErrorResponse overload taking
                // an ODataError is selected.
                actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest, (ODataError)null);
            }
            else
            {         
                // For unrecognised exceptions, the top-level message becomes the error message and
                // only the inner exceptions go into InnerError.
                var error = new ODataError 
                {
                    ErrorCode = ApiErrorCodes.RequestUnspecified,
                    Message = exception.Message,
                    InnerError = ExpandException(exception.InnerException)
                };   
            
                actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(System.Net.HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Recursively mirrors the inner-exception chain as nested ODataInnerError objects, ending
        /// with null. For example, A wrapping B yields an inner error for A that contains one for
        /// B.
        /// </summary>
        private static ODataInnerError ExpandException(Exception ex) {
            if(ex == null)
                return null;

            return new ODataInnerError 
            {
                Message = ex.Message,
                InnerError = ExpandException(ex.InnerException)
            };
        }
    }
}
