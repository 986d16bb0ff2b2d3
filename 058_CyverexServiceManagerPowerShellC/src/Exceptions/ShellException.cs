/*
 * Base error for WinRM shell failures, carrying an HTTP status and a native error code. The second
 * constructor also sets a category and reason. The category then decides the code that appears in
 * the reported details.
 */
using System.Net;
using Cyverex.ServiceManager.Common.Contracts.Exceptions;

namespace Cyverex.ServiceManager.PowerShell.Contracts.Exceptions
{
	public class ShellException : StatusCodeException
	{
		public ShellException(HttpStatusCode code, string message, Exception inner, int nativeCode)
			: base(code, message, ExceptionSource.WinRM, inner)
		{
			NativeErrorCode = nativeCode;
		}

		public ShellException(HttpStatusCode code, string message, string category, string reason, Exception inner, int nativeCode)
			: base(code, message, ExceptionSource.WinRM, inner)
		{
			Category = category;
			Reason = reason;
			NativeErrorCode = nativeCode;
		}

		public string Category { get; set; }

		public string Reason { get; set; }

		public int NativeErrorCode { get; }

		/// <summary>
		/// The code is Category when it is set; when Category is null or empty, it falls back to
		/// StatusCode as text.
		/// </summary>
		public override ErrorDetails Details
			=> new ErrorDetails
			{
				Message = Message,
				Code = string.IsNullOrEmpty(Category) ? StatusCode.ToString() : Category
			};
	}
}
