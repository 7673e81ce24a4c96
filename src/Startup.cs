/*
 * Hosts Web API on OWIN at a URL taken from the configuration. Each request passes through a chain
 * of handlers: bearer-token sign-in first, then the OAuth authorization server on /token and
 * /authorize, and only then Web API. Main keeps the host open indefinitely.
 */
using System;
using System.Configuration;
using System.Threading;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Microsoft.Owin.Security.OAuth;

namespace QUADARIO.WebAPI
{
    public static class Startup
    {
        public static void Main()
        {
            // Disposing the returned object stops the host. The infinite sleep keeps the using
            // block, and so the host, alive.
            using (Start(ConfigurationManager.AppSettings["ServerUrl"]))
            {
                Console.WriteLine("Listening on " + ConfigurationManager.AppSettings["ServerUrl"]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Serves bearer sign-in, then /token and /authorize, then Web API, on <paramref name="url"/>.</summary>
        public static IDisposable Start(string url)
        {
            var config = new HttpConfiguration();
            // Attribute routes are registered before the conventional route.
            config.MapHttpAttributeRoutes();
            // The action is chosen by name from the URL. For example, GET api/HoSo/DanhSach calls
            // HoSoController.DanhSach.
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}");
            // This completes the route and service setup once, before the server is built from it.
            config.EnsureInitialized();
            // The chain is nested from the outside in. The bearer middleware sets the user first,
            // the authorization server answers /token and /authorize itself and passes everything
            // else on, and the Web API adapter is innermost, with notFound as its next step.
            // AppDisposing is CancellationToken.None, so it never signals shutdown.
            return WebApp.Start(url, notFound =>
                new OAuthBearerAuthenticationMiddleware(
                    new OAuthAuthorizationServerMiddleware(
                        new HttpMessageHandlerAdapter(notFound, new HttpMessageHandlerOptions
                        {
                            MessageHandler = new HttpServer(config),
                            BufferPolicySelector = new OwinBufferPolicySelector(),
                            ExceptionLogger = ExceptionServices.GetLogger(config),
                            ExceptionHandler = ExceptionServices.GetHandler(config),
                            AppDisposing = CancellationToken.None
                        }),
                        new OAuthAuthorizationServerOptions
                        {
                            TokenEndpointPath = new PathString("/token"),
                            AuthorizeEndpointPath = new PathString("/authorize"),
                            Provider = new EOAuthorizationServerProvider()
                        }),
                    new OAuthBearerAuthenticationOptions { Provider = new ApplicationOAuthBearerAuthenticationProvider() }));
        }
    }
}
