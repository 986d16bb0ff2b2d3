using System.ComponentModel.DataAnnotations;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;
using Cyverex.ServiceManager.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Service;

public class KnownExceptionFilterEdgeCaseTests
{
    [Fact]
    public void BadRequest_WithAValidationErrorOfNoMember_IsAnsweredWith400AndTheMessage()
    {
        var http = new DefaultHttpContext();
        http.Request.Method = HttpMethods.Post;
        http.Response.Body = new MemoryStream();
        var context = new ExceptionContext(new ActionContext(http, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>())
        {
            // a class-level validation: it names no member
            Exception = new BadRequestException(new[] { new ValidationResult("The start must come before the end.") }),
        };

        new KnownExceptionFilterAttribute(log4net.LogManager.GetLogger(typeof(KnownExceptionFilterEdgeCaseTests))).OnException(context);

        Assert.True(context.ExceptionHandled);
        Assert.Equal(StatusCodes.Status400BadRequest, http.Response.StatusCode);
        Assert.Contains("The start must come before the end.", System.Text.Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray()));
    }
}
