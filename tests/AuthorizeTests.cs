/*
 * Checks how the running server accepts bearer tokens and enforces access, using the shared Server
 * fixture for HTTP calls and database setup. Each test creates fresh staff users, signs them in to
 * get an access token, and then calls api/HoSo endpoints or the authorize endpoint with that
 * token, sent either as a BearerToken cookie or as an Authorization header. The authorize tests
 * follow the code and implicit flows through the redirect Location header. The permission tests
 * insert PhanQuyen rows or rename users before checking which requests get 200 and which get 401.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;
using static Security.Tests.Server;

namespace Security.Tests
{
    [Collection("server")]
    public class AuthorizeTests
    {
        private readonly Server server;

        public AuthorizeTests(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// The cookie argument is sent as the BearerToken cookie and the bearer argument as an
        /// Authorization header; either can be null. The call blocks on Result, and the fixture's
        /// client does not follow redirects, so the tests see a 302 and its Location header.
        /// </summary>
        private HttpResponseMessage Get(string path, string cookie, string bearer = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (cookie != null)
                request.Headers.Add("Cookie", "BearerToken=" + cookie);
            if (bearer != null)
                request.Headers.Add("Authorization", "Bearer " + bearer);
            return server.Http.SendAsync(request).Result;
        }

        /// <summary>
        /// Staff users are created with the password "pw", so this password grant through motCuaApp
        /// gives a usable access token for any name that Staff returns.
        /// </summary>
        private string AccessToken(string user)
        {
            return (string)server.SignIn("motCuaApp", user, "pw")["access_token"];
        }

        [Fact]
        public void BearerTokenFromCookieOrHeader()
        {
            var name = Staff("Administrators");
            var token = AccessToken(name);
            var byCookie = Get("api/HoSo/DanhSach", token);
            Assert.Equal(HttpStatusCode.OK, byCookie.StatusCode);
            Assert.Contains("Hồ sơ của " + name, byCookie.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.OK, Get("api/HoSo/DanhSach", null, token).StatusCode);
            // A cookie that is not a token gets 401 just as no token does, so an unreadable token
            // is treated as no user rather than as an error.
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/HoSo/DanhSach", "khong-co").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/HoSo/DanhSach", null).StatusCode);
        }

        [Fact]
        public void AuthorizationCodeForTheSignedInUser()
        {
            var name = Staff("Administrators");
            // The signed-in user comes only from the cookie token; the authorize request itself
            // names no user.
            var redirect = Get("authorize?response_type=code&client_id=motCuaApp&redirect_uri=http://127.0.0.1/cb&state=s1", AccessToken(name));
            Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
            var match = Regex.Match(redirect.Headers.Location.OriginalString, @"^http://127\.0\.0\.1/cb\?code=(\w+)&state=s1$");
            Assert.True(match.Success, redirect.Headers.Location.OriginalString);

            var token = server.Token(null, "grant_type", "authorization_code", "client_id", "motCuaApp", "code", match.Groups[1].Value);
            Assert.Contains("Hồ sơ của " + name, Get("api/HoSo/DanhSach", (string)token["access_token"]).Content.ReadAsStringAsync().Result);
            // Redeeming the same code a second time fails with invalid_grant and a null
            // description, so each code works only once.
            AssertError(server.Token(null, "grant_type", "authorization_code", "client_id", "motCuaApp", "code", match.Groups[1].Value), "invalid_grant", null);

            // A callback on another host is refused with 400 and no Location header, so the user
            // is never redirected there.
            var elsewhere = Get("authorize?response_type=code&client_id=motCuaApp&redirect_uri=http://127.0.0.2/cb&state=s1", AccessToken(name));
            Assert.Equal(HttpStatusCode.BadRequest, elsewhere.StatusCode);
            Assert.Null(elsewhere.Headers.Location);
        }

        [Fact]
        public void ImplicitGrantPutsTheTokenInTheFragment()
        {
            var redirect = Get("authorize?response_type=token&client_id=motCuaApp&redirect_uri=http://127.0.0.1/cb", AccessToken(Staff("Administrators")));
            // In the implicit grant the token is put after "#" rather than in the query string,
            // and the test then uses it as a cookie to show that it is a working access token.
            var match = Regex.Match(redirect.Headers.Location.OriginalString, @"#access_token=(\w+)&token_type=bearer$");
            Assert.True(match.Success, redirect.Headers.Location.OriginalString);
            Assert.Equal(HttpStatusCode.OK, Get("api/HoSo/DanhSach", match.Groups[1].Value).StatusCode);
        }

        [Fact]
        public void CustomAttributeAdmitsTheRolesThatPhanQuyenAllows()
        {
            var allowed = NewName("role");
            var denied = NewName("role");
            // Two fresh role names, one with ChoPhep true and one with ChoPhep false for the HoSo
            // DanhSach action; Staff creates each as a permission group when it puts a user in it.
            Sql("INSERT INTO PhanQuyen (ControllerName, ActionName, ChoPhep, TenDoiTuongSuDung) VALUES ('HoSo', 'DanhSach', true, @0), ('HoSo', 'DanhSach', false, @1)", allowed, denied);
            Assert.Equal(HttpStatusCode.OK, Get("api/HoSo/DanhSach", AccessToken(Staff(allowed))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/HoSo/DanhSach", AccessToken(Staff(denied))).StatusCode);
            // CanBo has no PhanQuyen row here and gets 401, while AdminDonVi gets 200 without any
            // row, so this action admits that group by default.
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/HoSo/DanhSach", AccessToken(Staff("CanBo"))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, Get("api/HoSo/DanhSach", AccessToken(Staff("AdminDonVi"))).StatusCode);
        }

        [Fact]
        public void CustomAttributeHonoursUsers()
        {
            // Administrators alone is not enough for XoaHet; the call succeeds only once the
            // user's sign-in name is quantri.
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/HoSo/XoaHet", AccessToken(Staff("Administrators"))).StatusCode);
            var name = Staff("Administrators");
            // Marking any existing quantri as deleted first keeps the rename from producing two
            // quantri rows, which sign-in refuses as a duplicate.
            Sql("UPDATE NguoiDung SET DaXoa = 1 WHERE TenDangNhap = 'quantri'");
            Sql("UPDATE NguoiDung SET TenDangNhap = 'quantri' WHERE TenDangNhap = @0", name);
            Assert.Equal(HttpStatusCode.OK, Get("api/HoSo/XoaHet", AccessToken("quantri")).StatusCode);
        }
    }
}
