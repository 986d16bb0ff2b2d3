using System.Net;
using System.Net.Sockets;
using System.Text;
using Cyverex.ServiceManager.Alerting;
using Cyverex.ServiceManager.Alerting.Contracts;
using Cyverex.ServiceManager.Common.Contracts.Dependency;
using Cyverex.ServiceManager.Common.Extensions;
using Cyverex.ServiceManager.Provider.Contracts;
using Cyverex.ServiceManager.Schema.Contracts;
using Cyverex.ServiceManager.Schema.Contracts.Models.Alerting;
using Cyverex.ServiceManager.Service.Contracts;
using Cyverex.ServiceManager.Tests.Storage;
using log4net;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cyverex.ServiceManager.Tests.Alerting;

public class SmtpMailClientTests
{
    // A small SMTP listener on 127.0.0.1: answers one session and hands back what it was told.
    private static async Task<string> ServeOneSessionAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        var log = new StringBuilder();
        await writer.WriteLineAsync("220 localhost test listener");
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            log.AppendLine(line);
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "EHLO" || verb == "HELO") await writer.WriteLineAsync("250 localhost");
            else if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 go ahead");
                while ((line = await reader.ReadLineAsync()) != null && line != ".")
                    log.AppendLine(line);
                await writer.WriteLineAsync("250 queued");
            }
            else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
            else await writer.WriteLineAsync("250 OK");
        }
        return log.ToString();
    }

    [Fact]
    public async Task SendAsync_DeliversTheAlertMailToTheSmtpServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var session = ServeOneSessionAsync(listener);
            ISmtpMessageClient client = new SmtpMailClient(LogManager.GetLogger(typeof(SmtpMailClientTests)), null, null);

            await client.SendAsync("127.0.0.1", port, false, 10, null, "alerts@example.test",
                new[] { "admin@example.test" }, "Alert raised", "line one\r\nline two", severity.critical);

            var received = await session.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("MAIL FROM:<alerts@example.test>", received);
            Assert.Contains("RCPT TO:<admin@example.test>", received);
            Assert.Contains("Subject: Alert raised", received);
            // critical alerts go out with high priority, and line breaks become <br> in the HTML body
            Assert.Contains("X-Priority: 1", received);
            Assert.Contains("line one<br>line two", received);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task SmtpConnector_SendsTheNotificationToItsServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var session = ServeOneSessionAsync(listener);
            // the connector as the alerting module registers it, made from a stored smtpConnector's settings
            using var provider = new ServiceCollection()
                .AddSingleton(LogManager.GetLogger(typeof(SmtpMailClientTests)))
                .AddSingleton(FakeOf<IRequestService>.Create((_, _) => null))
                .AddSingleton(FakeOf<IPortalUriFormatter>.Create((_, _) => null))
                .AddInjectionServices()
                .AddAlertingServices()
                .BuildServiceProvider();
            var settings = new smtpConnector
            {
                server = "127.0.0.1", port = port, timeout = 10, sender = "guardian@example.test",
                recipients = new[] { "ops@example.test", "sec@example.test" },
            };
            var connector = provider.GetRequiredService<IFactory<IAlertingConnector>>().CreateInstance("cyverex.graph.smtpConnector", settings);

            await connector.SendMessageAsync("user alice was changed", "Change alert", severity.warning);

            var received = await session.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains("MAIL FROM:<guardian@example.test>", received);
            Assert.Contains("RCPT TO:<ops@example.test>", received);
            Assert.Contains("RCPT TO:<sec@example.test>", received);
            Assert.Contains("Subject: Change alert", received);
            Assert.Contains("user alice was changed", received);
        }
        finally
        {
            listener.Stop();
        }
    }
}
