// A test plug-in: started by the plug-in loader with rootpath=, pipe= and callbackpipe= arguments, it serves
// EchoPlugin over the pipe until the host closes it.
using PipeRpc;

var options = args.Select(a => a.Split('=', 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);

using var pipe = TwoWayPipe.Connect(options["pipe"]);
using var callbackPipe = TwoWayPipe.Connect(options["callbackpipe"]);
using var callback = new PipeRpcClient(callbackPipe);
using var server = new PipeRpcServer(pipe, new EchoPlugin(options.GetValueOrDefault("rootpath", ""), callback));
server.Run(CancellationToken.None);

public class EchoPlugin(string rootPath, PipeRpcClient host)
{
    public bool Started { get; private set; }

    public void Start() => Started = true;

    public void Stop() => Started = false;

    /// <summary>Hands the text back to the host's callback service, with where the plug-in runs.</summary>
    public void Echo(string text)
    {
        if (!Started)
        {
            throw new InvalidOperationException("not started");
        }
        host.Invoke("Received", $"{text} from {Path.GetFileName(rootPath)}");
    }

    public int Add(int a, int b) => a + b;
}
