/*
 * Web API authorization filter that builds each request's allowed roles from a permission table
 * and then checks the caller against them. OnAuthorization first runs AuthorizeRequest, which
 * selects PhanQuyens rows with ChoPhep true that match the current controller and action names. It
 * joins their TenDoiTuongSuDung values, appends two fixed roles, and stores the result in the
 * request's Properties under RolesKey. The base filter then calls IsAuthorized, which reads that
 * entry back, so AuthorizeRequest must run before the base call.
 */
using QUADARIO.Security;
using VALRIVIA.UseFul;
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;

namespace QUADARIO.WebAPI
{
    public class CustomAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Prefixing the key with the type's full name keeps it from clashing with other entries in
        /// Request.Properties.
        /// </summary>
        private static readonly string RolesKey = typeof(CustomAttribute).FullName + ".Roles";

        protected override void HandleUnauthorizedRequest(HttpActionContext actionContext)
        {
            base.HandleUnauthorizedRequest(actionContext);
        }
        protected override bool IsAuthorized(HttpActionContext actionContext)
        {
            var principal = actionContext.ControllerContext.RequestContext.Principal;
            if (principal == null || principal.Identity == null || !principal.Identity.IsAuthenticated)
                return false;

            var users = SplitList(Users);
            // When Users is empty, any authenticated user passes this step, and names are compared
            // without regard to case.
            if (users.Length > 0 && !users.Contains(principal.Identity.Name, StringComparer.OrdinalIgnoreCase))
                return false;

            object value;
            var roles = actionContext.Request.Properties.TryGetValue(RolesKey, out value) ? value as string : null;
            var roleList = SplitList(roles);
            // The caller needs only one of the listed roles. If the entry is missing or is not a
            // string, the list is empty and the role check is skipped.
            if (roleList.Length > 0 && !roleList.Any(principal.IsInRole))
                return false;

            return true;
        }

        private static string[] SplitList(string original)
        {
            // For example, " a, ,b " gives ["a","b"], and null gives an empty array.
            return (original ?? string.Empty).Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
        }
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            if (actionContext == null)
            {
                throw new Exception("OnAuthorization");
            }

            AuthorizeRequest( actionContext);
            base.OnAuthorization(actionContext);
        }
        public override bool Match(object obj)
        {
            return base.Match(obj);
        }
        private void AuthorizeRequest(HttpActionContext actionContext)
        {

            var phanquyen = NDContext.PhanQuyens.All("ControllerName = @0 AND ActionName=@1 AND ChoPhep= @2 ",
              null, 0, actionContext.ControllerContext.ControllerDescriptor.ControllerName,
              actionContext.ActionDescriptor.ActionName, true);
            var roles = phanquyen.CommaSeparate(t => t.TenDoiTuongSuDung);
            // If the join is empty, the leading comma leaves an empty piece, which SplitList
            // drops.
            roles += ", Administrators, AdminDonVi ";
            actionContext.Request.Properties[RolesKey] = roles;
  }
    }
}
