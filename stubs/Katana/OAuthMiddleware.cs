// Stand-in for Katana's OAuth authorization-server and bearer middlewares (Microsoft.Owin.Security.OAuth),
// which no registry here serves. Tickets are kept in memory under random tokens instead of being encrypted.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        /// <summary>
        /// In this stub, tokens live only in these in-memory dictionaries and never expire, and a
        /// restart loses all of them. Katana issues protected tickets whose access tokens expire
        /// after 20 minutes by default.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, AuthenticationTicket> AccessTokens = new ConcurrentDictionary<string, AuthenticationTicket>();
        private static readonly ConcurrentDictionary<string, AuthenticationTicket> RefreshTokens = new ConcurrentDictionary<string, AuthenticationTicket>();
        private static readonly ConcurrentDictionary<string, AuthenticationTicket> Codes = new ConcurrentDictionary<string, AuthenticationTicket>();
        private readonly OAuthAuthorizationServerOptions options;

        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, OAuthAuthorizationServerOptions options) : base(next)
        {
            this.options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var match = new OAuthMatchEndpointContext(context, options)
            {
                IsTokenEndpoint = context.Request.Path == options.TokenEndpointPath,
                IsAuthorizeEndpoint = context.Request.Path == options.AuthorizeEndpointPath
            };
            await options.Provider.MatchEndpoint(match);
            if (match.IsRequestCompleted)
                return;
            // Unlike Katana, this stub does not refuse plain-HTTP requests to these endpoints when
            // AllowInsecureHttp is unset.
            if (match.IsTokenEndpoint)
                await InvokeTokenEndpoint(context);
            else if (match.IsAuthorizeEndpoint)
                await InvokeAuthorizeEndpoint(context);
            else
                await Next.Invoke(context);
        }

        private async Task InvokeTokenEndpoint(IOwinContext context)
        {
            var provider = options.Provider;
            var form = await context.Request.ReadFormAsync();
            var client = new OAuthValidateClientAuthenticationContext(context, options, form);
            await provider.ValidateClientAuthentication(client);
            if (!client.IsValidated)
            {
                await WriteError(context, client.Error ?? "invalid_client", client.ErrorDescription);
                return;
            }
            var scope = (form["scope"] ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            AuthenticationTicket stored;
            BaseValidatingTicketContext grant;
            switch (form["grant_type"])
            {
                case "password":
                    var owner = new OAuthGrantResourceOwnerCredentialsContext(context, options, client.ClientId, form["username"], form["password"], scope);
                    await provider.GrantResourceOwnerCredentials(owner);
                    grant = owner;
                    break;
                case "client_credentials":
                    var credentials = new OAuthGrantClientCredentialsContext(context, options, client.ClientId, scope);
                    await provider.GrantClientCredentials(credentials);
                    grant = credentials;
                    break;
                case "refresh_token":
                    RefreshTokens.TryGetValue(form["refresh_token"] ?? "", out stored);
                    var refresh = new OAuthGrantRefreshTokenContext(context, options, client.ClientId, stored);
                    if (stored != null)
                        await provider.GrantRefreshToken(refresh);
                    grant = refresh;
                    break;
                case "authorization_code":
                    Codes.TryRemove(form["code"] ?? "", out stored);
                    var code = new OAuthGrantAuthorizationCodeContext(context, options, client.ClientId, stored);
                    if (stored != null)
                        await provider.GrantAuthorizationCode(code);
                    grant = code;
                    break;
                default:
                    await WriteError(context, "unsupported_grant_type", null);
                    return;
            }
            if (!grant.IsValidated || grant.Ticket == null)
            {
                await WriteError(context, grant.Error ?? "invalid_grant", grant.ErrorDescription);
                return;
            }

            var response = new Dictionary<string, object>
            {
                { "access_token", Issue(AccessTokens, grant.Ticket) },
                { "token_type", "bearer" },
                { "refresh_token", Issue(RefreshTokens, grant.Ticket) }
            };
            var endpoint = new OAuthTokenEndpointContext(context, options, client.ClientId, grant.Ticket);
            await provider.TokenEndpoint(endpoint);
            foreach (var parameter in endpoint.AdditionalResponseParameters)
                response[parameter.Key] = parameter.Value;
            await WriteJson(context, 200, response);
        }

        private async Task InvokeAuthorizeEndpoint(IOwinContext context)
        {
            var provider = options.Provider;
            var query = context.Request.Query;
            var responseType = query["response_type"];
            var redirect = new OAuthValidateClientRedirectUriContext(context, options, query["client_id"], query["redirect_uri"]);
            await provider.ValidateClientRedirectUri(redirect);
            if (!redirect.IsValidated || redirect.RedirectUri == null)
            {
                await WriteError(context, redirect.Error ?? "invalid_request", redirect.ErrorDescription);
                return;
            }
            if (responseType != "code" && responseType != "token")
            {
                await WriteError(context, "unsupported_response_type", null);
                return;
            }
            var request = new OAuthValidateAuthorizeRequestContext(context, options, redirect.ClientId);
            await provider.ValidateAuthorizeRequest(request);
            if (!request.IsValidated)
            {
                await WriteError(context, request.Error ?? "invalid_request", request.ErrorDescription);
                return;
            }
            await provider.AuthorizeEndpoint(new OAuthAuthorizeEndpointContext(context, options, redirect.ClientId));

            // The endpoint signs the user in; the grant it leaves becomes a code or an access token.
            var signIn = context.Authentication.AuthenticationResponseGrant;
            if (signIn == null)
                return;
            var ticket = new AuthenticationTicket(signIn.Identity, signIn.Properties);
            var state = query["state"] == null ? "" : "&state=" + Uri.EscapeDataString(query["state"]);
            if (responseType == "token")
                context.Response.Redirect(redirect.RedirectUri + "#access_token=" + Issue(AccessTokens, ticket) + "&token_type=bearer" + state);
            else
                context.Response.Redirect(redirect.RedirectUri + (redirect.RedirectUri.Contains("?") ? "&" : "?") + "code=" + Issue(Codes, ticket) + state);
        }

        private static string Issue(ConcurrentDictionary<string, AuthenticationTicket> store, AuthenticationTicket ticket)
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(bytes);
            var token = BitConverter.ToString(bytes).Replace("-", "");
            store[token] = ticket;
            return token;
        }

        private static Task WriteError(IOwinContext context, string error, string description)
        {
            return WriteJson(context, 400, new Dictionary<string, object> { { "error", error }, { "error_description", description } });
        }

        private static Task WriteJson(IOwinContext context, int status, Dictionary<string, object> body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Headers.Set("Cache-Control", "no-cache");
            return context.Response.WriteAsync(new JavaScriptSerializer().Serialize(body));
        }
    }

    /// <summary>Signs the request's user in from an access token: the Authorization header, then the provider's RequestToken.</summary>
    public class OAuthBearerAuthenticationMiddleware : OwinMiddleware
    {
        private readonly OAuthBearerAuthenticationOptions options;

        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, OAuthBearerAuthenticationOptions options) : base(next)
        {
            this.options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var header = context.Request.Headers.Get("Authorization");
            var bearer = header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
            var request = new OAuthRequestTokenContext(context, bearer);
            await options.Provider.RequestToken(request);
            AuthenticationTicket ticket;
            // Any stored ticket is accepted here. Katana also rejects a ticket whose expiry time
            // has passed.
            if (!string.IsNullOrEmpty(request.Token) && OAuthAuthorizationServerMiddleware.AccessTokens.TryGetValue(request.Token, out ticket))
                context.Request.User = new ClaimsPrincipal(ticket.Identity);
            await Next.Invoke(context);
        }
    }
}
