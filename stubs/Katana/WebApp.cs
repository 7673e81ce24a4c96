// Stand-in for Microsoft.Owin.Hosting with Microsoft.Owin.Host.HttpListener, which no registry here serves:
// runs an OWIN pipeline over HttpListener. As IIS does, each request's user is the thread's principal.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Listens on <paramref name="url"/>; <paramref name="app"/> builds the pipeline over the host's 404 end.</summary>
        public static IDisposable Start(string url, Func<OwinMiddleware, OwinMiddleware> app)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // Unlike Katana's WebApp.Start, which takes an Action<IAppBuilder> that configures the
            // app, this stub takes a function that wraps the host's own 404 middleware and returns
            // the head of the pipeline.
            var pipeline = app(new NotFound());
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var http = await listener.GetContextAsync();
                    var serving = Task.Run(() => Serve(http, pipeline));
                }
            });
            return listener;
        }

        private static async Task Serve(HttpListenerContext http, OwinMiddleware pipeline)
        {
            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in http.Request.Headers)
                requestHeaders[name] = http.Request.Headers.GetValues(name);
            // The whole response body is buffered here and sent with its own Content-Length only
            // after the pipeline finishes, whereas the Katana HttpListener host writes the body to
            // the client as the app produces it.
            var body = new MemoryStream();
            var context = new OwinContext(new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "owin.Version", "1.0" },
                { "owin.CallCancelled", CancellationToken.None },
                { "owin.RequestMethod", http.Request.HttpMethod },
                { "owin.RequestScheme", http.Request.Url.Scheme },
                { "owin.RequestProtocol", "HTTP/" + http.Request.ProtocolVersion },
                { "owin.RequestPathBase", "" },
                { "owin.RequestPath", Uri.UnescapeDataString(http.Request.Url.AbsolutePath) },
                { "owin.RequestQueryString", http.Request.Url.Query.TrimStart('?') },
                { "owin.RequestHeaders", requestHeaders },
                { "owin.RequestBody", http.Request.InputStream },
                { "owin.ResponseHeaders", new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) },
                { "owin.ResponseBody", body },
                { "server.RemoteIpAddress", http.Request.RemoteEndPoint.Address.ToString() },
                { "server.IsLocal", http.Request.IsLocal }
            });
            try
            {
                await pipeline.Invoke(context);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                context.Response.StatusCode = 500;
                body.SetLength(0);
            }
            var response = http.Response;
            response.StatusCode = context.Response.StatusCode;
            foreach (var header in context.Response.Headers)
                if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    foreach (var value in header.Value)
                        response.Headers.Add(header.Key, value);
            response.ContentLength64 = body.Length;
            body.WriteTo(response.OutputStream);
            response.Close();
        }

        private class NotFound : OwinMiddleware
        {
            public NotFound() : base(null) { }

            public override Task Invoke(IOwinContext context)
            {
                context.Response.StatusCode = 404;
                return Task.FromResult(0);
            }
        }
    }
}
