// Stand-in for the portal's HTML cache host: HTTP on loopback, answers 200 to any GET or POST, one line per request.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace PortalCache.StandIn
{
    public sealed class PortalCacheHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; }

        // "METHOD path?query X-ApplicationId", in the order received.
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public PortalCacheHost(string url = null)
        {
            if (url == null)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
                probe.Stop();
            }
            Url = url.TrimEnd('/');
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(Serve);
        }

        public static void Main(string[] args)
        {
            using var host = new PortalCacheHost(args.Length > 0 ? args[0] : "http://127.0.0.1:9300");
            Console.WriteLine($"Portal cache stand-in listening on {host.Url}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose() => _listener.Close();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var line = $"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {context.Request.Headers["X-ApplicationId"]}";
                Requests.Enqueue(line);
                Console.WriteLine("portal cache: " + line);
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}
