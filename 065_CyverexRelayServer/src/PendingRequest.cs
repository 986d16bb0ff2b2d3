using System.Text;
using System.Text.RegularExpressions;

namespace Cyverex.RelayServer;

internal class PendingRequest: IDisposable
{
    private static readonly Regex _httpResponseRegex = new Regex(@"^(\S+)\s+(\d+)");

    public string Id { get; } = Guid.NewGuid().ToString("n");

    public DateTime StartTime { get; } = DateTime.UtcNow;

    public Task Task => _taskCompletion.Task;
    public Stream RequestStream => _requestContent;

    private readonly TaskCompletionSource _taskCompletion = new TaskCompletionSource();
    private readonly MemoryStream _requestContent = new MemoryStream();
    private readonly MemoryStream _responseContent = new MemoryStream();

    public async Task SetRequestAsync(HttpRequest request, CancellationToken cancellationToken = default)
    {
        // Write headers
        using var writer = new StreamWriter(_requestContent, leaveOpen: true);
        await writer.WriteLineAsync($"{request.Method} {request.Path}{request.QueryString} {request.Protocol}");
        foreach (var header in request.Headers.Keys)
        {
            await writer.WriteLineAsync($"{header}: {request.Headers[header]}");
        }

        await writer.WriteLineAsync();
        await writer.FlushAsync();

        // Write body
        _requestContent.Seek(0, SeekOrigin.End);
        await request.Body.CopyToAsync(_requestContent, cancellationToken);
        await request.Body.FlushAsync(cancellationToken);
        _requestContent.Seek(0, SeekOrigin.Begin);
    }

    public async Task SetResponseAsync(HttpRequest request, CancellationToken cancellationToken = default)
    {
        await request.Body.CopyToAsync(_responseContent, cancellationToken);
        _responseContent.Seek(0, SeekOrigin.Begin);
        _taskCompletion.SetResult();
    }

    public async Task WriteResponseAsync(HttpResponse response, CancellationToken cancellationToken = default)
    {
        var buff = _responseContent.GetBuffer();
        int from = 0;
        (string? line, from) = ReadLine(buff, from);
        Match? match;
        if (line is null || (match = _httpResponseRegex.Match(line)).Success is false)
        {
            response.StatusCode = 400;
            return;
        }
        response.StatusCode = int.Parse(match.Groups[2].Value);
        while (from < buff.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            (line, from) = ReadLine(buff, from);
            if (string.IsNullOrWhiteSpace(line)) break; // Headers ended
            var n = line.IndexOf(':');
            if (n > 0)
            {
                var key = line[..n].Trim();
                var value = line[(n + 1)..].Trim();
                response.Headers.Append(key, value);
            }
        }

        response.Headers["X-Through-Daltator-Relay"] = "True";
        if (from != buff.Length)
        {
            _responseContent.Seek(from, SeekOrigin.Begin);
            await _responseContent.CopyToAsync(response.Body, cancellationToken);
        }
        await response.CompleteAsync();
    }

    private static (string? line, int position) ReadLine(byte[] buff, int fromPosition)
    {
        int toPosition = Array.IndexOf(buff, Convert.ToByte('\n'), fromPosition);
        if (toPosition < 0)
        {
            return (ToLine(buff, fromPosition, buff.Length), buff.Length);
        }

        return (ToLine(buff, fromPosition, toPosition), toPosition + 1);
    }

    private static string? ToLine(byte[] buff, int from, int to)
    {
        if (to - from > 0 && buff[to -1] == Convert.ToByte('\r'))
        {
            to--;
        }
        return Encoding.Latin1.GetString(buff, from, to - from);
    }

    public void Dispose()
    {
        _requestContent.Dispose();
        _responseContent.Dispose();
    }
}
