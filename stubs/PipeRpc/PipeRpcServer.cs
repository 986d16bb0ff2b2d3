// Stand-in for the PipeRpc library (not served here): serves the public methods of one object to the
// PipeRpcClient at the other end of the pipe, until that end closes it or the token is cancelled.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PipeRpc
{
    public class PipeRpcServer : IDisposable
    {
        private readonly TwoWayPipe _pipe;
        private readonly object _target;

        public PipeRpcServer(TwoWayPipe pipe, object target)
        {
            _pipe = pipe;
            _target = target;
        }

        public void Run(CancellationToken cancel)
        {
            RunAsync(cancel).GetAwaiter().GetResult();
        }

        private async Task RunAsync(CancellationToken cancel)
        {
            var stream = await _pipe.GetStreamAsync(cancel).ConfigureAwait(false);
            while (true)
            {
                var request = await Wire.ReadAsync<Request>(stream, cancel).ConfigureAwait(false);
                if (request == null)
                {
                    return;
                }
                Response response;
                try
                {
                    response = new Response { Result = await CallAsync(request).ConfigureAwait(false) };
                }
                catch (Exception e)
                {
                    var inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                    response = new Response { Error = inner.GetType().Name + ": " + inner.Message };
                }
                await Wire.WriteAsync(stream, response, cancel).ConfigureAwait(false);
            }
        }

        private async Task<JToken> CallAsync(Request request)
        {
            var args = request.Args ?? new JToken[0];
            var method = _target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == request.Method)
                .FirstOrDefault(m => m.GetParameters().Length == args.Length
                    || (m.GetParameters().Length == 1 && m.GetParameters()[0].IsDefined(typeof(ParamArrayAttribute))));
            if (method == null)
            {
                throw new MissingMethodException(_target.GetType().Name, request.Method);
            }
            var parameters = method.GetParameters();
            object[] values;
            if (parameters.Length == 1 && parameters[0].IsDefined(typeof(ParamArrayAttribute)) && !(args.Length == 1 && args[0] is JArray))
            {
                var element = parameters[0].ParameterType.GetElementType();
                var array = Array.CreateInstance(element, args.Length);
                for (var i = 0; i < args.Length; i++)
                {
                    array.SetValue(args[i].ToObject(element, Wire.Serializer), i);
                }
                values = new object[] { array };
            }
            else
            {
                values = parameters.Select((p, i) => args[i].ToObject(p.ParameterType, Wire.Serializer)).ToArray();
            }
            var result = method.Invoke(_target, values);
            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                var resultProperty = task.GetType().GetProperty("Result");
                result = method.ReturnType.IsGenericType ? resultProperty?.GetValue(task) : null;
            }
            return result == null ? JValue.CreateNull() : JToken.FromObject(result, Wire.Serializer);
        }

        public void Dispose()
        {
        }
    }
}
