// Stand-in for Katana's Microsoft.Owin.Security and Microsoft.Owin.Security.OAuth, which no registry here
// serves: the ticket, the provider bases and the contexts that this project calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security
{
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            // In this stub a null properties argument is replaced with an empty
            // AuthenticationProperties; Katana's constructor stores null as given.
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public static class OAuthDefaults
    {
        public const string AuthenticationType = "Bearer";
    }

    public class OAuthAuthorizationServerOptions
    {
        public string AuthenticationType { get; set; } = OAuthDefaults.AuthenticationType;
        public PathString TokenEndpointPath { get; set; }
        public PathString AuthorizeEndpointPath { get; set; }
        public OAuthAuthorizationServerProvider Provider { get; set; }
    }

    public class OAuthBearerAuthenticationOptions
    {
        public OAuthBearerAuthenticationProvider Provider { get; set; }
    }

    /// <summary>
    /// Every default here just returns without validating anything. Katana's defaults validate
    /// ValidateAuthorizeRequest, and validate the refresh-token and authorization-code grants when
    /// the ticket's identity is authenticated. In this stub those steps fail unless a subclass
    /// calls Validated. The stub also has no ValidateTokenRequest step.
    /// </summary>
    public class OAuthAuthorizationServerProvider
    {
        public virtual Task MatchEndpoint(OAuthMatchEndpointContext context) { return Task.FromResult(0); }
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) { return Task.FromResult(0); }
        public virtual Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context) { return Task.FromResult(0); }
        public virtual Task ValidateAuthorizeRequest(OAuthValidateAuthorizeRequestContext context) { return Task.FromResult(0); }
        public virtual Task AuthorizeEndpoint(OAuthAuthorizeEndpointContext context) { return Task.FromResult(0); }
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) { return Task.FromResult(0); }
        public virtual Task GrantClientCredentials(OAuthGrantClientCredentialsContext context) { return Task.FromResult(0); }
        public virtual Task GrantRefreshToken(OAuthGrantRefreshTokenContext context) { return Task.FromResult(0); }
        public virtual Task GrantAuthorizationCode(OAuthGrantAuthorizationCodeContext context) { return Task.FromResult(0); }
        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context) { return Task.FromResult(0); }
    }

    public class OAuthBearerAuthenticationProvider
    {
        public virtual Task RequestToken(OAuthRequestTokenContext context) { return Task.FromResult(0); }
    }

    /// <summary>What every authorization-server context shares: the request, the client, and the outcome.</summary>
    public class BaseValidatingContext
    {
        public BaseValidatingContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId)
        {
            OwinContext = owinContext;
            Options = options;
            ClientId = clientId;
        }

        public IOwinContext OwinContext { get; private set; }
        public IOwinRequest Request { get { return OwinContext.Request; } }
        public OAuthAuthorizationServerOptions Options { get; private set; }
        public string ClientId { get; protected set; }
        public bool IsValidated { get; private set; }
        public bool IsRequestCompleted { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public bool Validated()
        {
            IsValidated = true;
            Error = null;
            return true;
        }

        public void SetError(string error, string errorDescription)
        {
            IsValidated = false;
            Error = error;
            ErrorDescription = errorDescription;
        }

        public void RequestCompleted()
        {
            IsRequestCompleted = true;
        }
    }

    public class BaseValidatingTicketContext : BaseValidatingContext
    {
        public BaseValidatingTicketContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId, AuthenticationTicket ticket)
            : base(owinContext, options, clientId)
        {
            Ticket = ticket;
        }

        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }
    }

    public class OAuthMatchEndpointContext : BaseValidatingContext
    {
        public OAuthMatchEndpointContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options) : base(owinContext, options, null) { }
        public bool IsTokenEndpoint { get; set; }
        public bool IsAuthorizeEndpoint { get; set; }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        private readonly IFormCollection form;

        public OAuthValidateClientAuthenticationContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, IFormCollection form)
            : base(owinContext, options, null)
        {
            this.form = form;
        }

        public bool TryGetBasicCredentials(out string clientId, out string clientSecret)
        {
            clientId = clientSecret = null;
            var header = Request.Headers.Get("Authorization");
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return false;
            // Here invalid Base64 throws a FormatException, whereas Katana returns false. A
            // decoded value with no colon returns true with a null secret here, whereas Katana
            // returns false.
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())).Split(new[] { ':' }, 2);
            clientId = ClientId = pair[0];
            clientSecret = pair.Length > 1 ? pair[1] : null;
            return true;
        }

        public bool TryGetFormCredentials(out string clientId, out string clientSecret)
        {
            // Here ClientId is set even when client_id is missing, and an empty id counts as
            // found. Katana returns false for a null or empty id and leaves ClientId unset.
            clientId = ClientId = form["client_id"];
            clientSecret = form["client_secret"];
            return clientId != null;
        }

        public bool Validated(string clientId)
        {
            ClientId = clientId;
            return Validated();
        }
    }

    public class OAuthValidateClientRedirectUriContext : BaseValidatingContext
    {
        public OAuthValidateClientRedirectUriContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId, string redirectUri)
            : base(owinContext, options, clientId)
        {
            RedirectUri = redirectUri;
        }

        public string RedirectUri { get; private set; }

        public bool Validated(string redirectUri)
        {
            RedirectUri = redirectUri;
            return Validated();
        }
    }

    public class OAuthValidateAuthorizeRequestContext : BaseValidatingContext
    {
        public OAuthValidateAuthorizeRequestContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId) : base(owinContext, options, clientId) { }
    }

    public class OAuthAuthorizeEndpointContext : BaseValidatingContext
    {
        public OAuthAuthorizeEndpointContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId) : base(owinContext, options, clientId) { }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingTicketContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId, string userName, string password, IList<string> scope)
            : base(owinContext, options, clientId, null)
        {
            UserName = userName;
            Password = password;
            Scope = scope;
        }

        public string UserName { get; private set; }
        public string Password { get; private set; }
        public IList<string> Scope { get; private set; }
    }

    public class OAuthGrantClientCredentialsContext : BaseValidatingTicketContext
    {
        public OAuthGrantClientCredentialsContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId, IList<string> scope)
            : base(owinContext, options, clientId, null)
        {
            Scope = scope;
        }

        public IList<string> Scope { get; private set; }
    }

    public class OAuthGrantRefreshTokenContext : BaseValidatingTicketContext
    {
        public OAuthGrantRefreshTokenContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId, AuthenticationTicket ticket)
            : base(owinContext, options, clientId, ticket) { }
    }

    public class OAuthGrantAuthorizationCodeContext : BaseValidatingTicketContext
    {
        public OAuthGrantAuthorizationCodeContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId, AuthenticationTicket ticket)
            : base(owinContext, options, clientId, ticket) { }
    }

    public class OAuthTokenEndpointContext : BaseValidatingContext
    {
        public OAuthTokenEndpointContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, string clientId, AuthenticationTicket ticket)
            : base(owinContext, options, clientId)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
            AdditionalResponseParameters = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }
        public IDictionary<string, object> AdditionalResponseParameters { get; private set; }
    }

    public class OAuthRequestTokenContext
    {
        public OAuthRequestTokenContext(IOwinContext owinContext, string token)
        {
            OwinContext = owinContext;
            Token = token;
        }

        public IOwinContext OwinContext { get; private set; }
        public string Token { get; set; }
    }
}
