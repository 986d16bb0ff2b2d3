/*
 * Runs a background HTTP listener on localhost that writes a fixed redirect page to each request.
 * When a request's query string carries a "code" value, it also invokes the consent callback.
 * Construction starts the listener thread at once, on either a given port or one found free on
 * loopback. Stop aborts that thread and then stops the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Cyverex.PolicyManager
{
	public class WebServiceConsentRedirector
	{
		private readonly object _sync = new object();

		private Thread _serverThread;

		private HttpListener _listener;

		private int _port;

		/// <summary>
		/// The setter does nothing, so Port only reports the value stored by Initialize.
		/// </summary>
		public int Port { get => _port; private set { } }

		public WebServiceConsentRedirector(int port, Action onConsentGranted)
		{
			Initialize(port: port);

			_onConsentGranted = onConsentGranted;
		}

		public WebServiceConsentRedirector(Action onConsentGranted)
		{
			var availablePort = 0;

			// Binding to port 0 lets the OS pick an unused port. The socket is stopped right after
			// reading it, so HttpListener can bind that port.
			var portListener = new TcpListener(IPAddress.Loopback, 0);

			portListener.Start();

			availablePort = ((IPEndPoint)portListener.LocalEndpoint).Port;

			portListener.Stop();

			Initialize(port: availablePort);

			_onConsentGranted = onConsentGranted;
		}

		public void Stop()
		{
			PolicyManagerWindowsService.GetLog().Trace("WebServiceConsentRedirector>>: Stop");

			_serverThread.Abort();

			_listener.Stop();
		}

		private void Listen()
		{
			try
			{
				_listener = new HttpListener();
				_listener.Prefixes.Add("http://localhost:" + _port + "/");
				// If Start throws, the error is logged and the thread exits, so no requests are
				// ever served.
				_listener.Start();
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, "WebServiceConsentRedirector|Listen>>");

				return;
			}

			// Runs until the thread is aborted. A failure on one request is logged and the loop
			// moves on.
			while (true)
			{
				try
				{
					var context = _listener.GetContext();

					Process(context);
				}
				catch (Exception ex)
				{
					PolicyManagerWindowsService.GetLog().Trace(ex, "WebServiceConsentRedirector|Listen>>");
				}
			}
		}

		private void Process(HttpListenerContext context)
		{
			try
			{
				PolicyManagerWindowsService.GetLog().Trace("WebServiceConsentRedirector>>: Process");

				var buffer = Encoding.UTF8.GetBytes(Resource.RedirectResponse);

				context.Response.ContentLength64 = buffer.Length;

				var output = context.Response.OutputStream;

				output.Write(buffer, 0, buffer.Length);

				output.Close();
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, "WebServiceConsentRedirector>>");
			}

			// The response is written before this check, so the browser gets the page whether or
			// not consent arrived.
			try
			{
				if (context.Request?.QueryString?["code"] != null && _onConsentGranted != null)
				{
					lock (_sync)
					{
						_onConsentGranted();
					}
				}
			}
			catch (Exception ex)
			{
				PolicyManagerWindowsService.GetLog().Trace(ex, "WebServiceConsentRedirector2>>");
			}
		}

		private readonly Action _onConsentGranted;

		private void Initialize(int port)
		{
			PolicyManagerWindowsService.GetLog().Trace("WebServiceConsentRedirector>>:{0}", port);

			_port = port;

			_serverThread = new Thread(Listen);

			_serverThread.IsBackground = true;

			_serverThread.Start();

			PolicyManagerWindowsService.GetLog().Trace("WebServiceConsentRedirector>>: Start");
		}
	}
}
