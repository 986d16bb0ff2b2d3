/*
 * Turns a caught exception into another exception, given the endpoint and URL involved.
 */
using Cyverex.ServiceManager.Office365.Contracts.Models;
using System;
using System.Threading.Tasks;

namespace Cyverex.ServiceManager.Office365.Contracts;

public interface IGraphErrorTranslator
{
	Task<Exception> TranslateAsync(Exception ex, GraphEndpoint endpoint, string url);
}
