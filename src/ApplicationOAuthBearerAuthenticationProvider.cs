/*
 * Lets OWIN bearer authentication take the access token from a cookie named BearerToken.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security.OAuth;

namespace QUADARIO.WebAPI
{
    public class ApplicationOAuthBearerAuthenticationProvider : OAuthBearerAuthenticationProvider
    {
        public override Task RequestToken(OAuthRequestTokenContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            var value = context.OwinContext.Request.Cookies["BearerToken"];
            // A missing or empty cookie leaves context.Token unchanged, so whatever token the
            // middleware already set is still used.
            if (!string.IsNullOrEmpty(value))
                context.Token = value;
            return Task.FromResult<object>(null);
        }
    }
}
