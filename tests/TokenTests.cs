/*
 * Covers the token endpoint for staff clients: password sign-in and every refusal it gives, a
 * backup super administrator, client credentials, refresh tokens and CORS preflight. Each test
 * builds users with Staff and then alters their rows with Sql to produce one condition at a time,
 * such as locked, no unit, no NhanVien row, duplicated or deleted. The responses come through
 * Token or SignIn from the shared Server, and AssertError matches the exact error code and
 * Vietnamese description, including their leading and trailing spaces.
 */
using System.Net;
using System.Net.Http;
using Xunit;
using static Security.Tests.Server;

namespace Security.Tests
{
    [Collection("server")]
    public class TokenTests
    {
        private readonly Server server;

        public TokenTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void StaffSignsInWithUnitDepartmentRolesAndWorkGroup()
        {
            // Two permission groups are given in this order and come back in the token's roleName
            // as one comma-separated string.
            var name = Staff("CanBo", "ChuyenVien");
            var token = server.SignIn("motCuaApp", name, "pw");
            Assert.Equal(200, token["status"]);
            Assert.NotNull(token["access_token"]);
            Assert.NotNull(token["refresh_token"]);
            Assert.Equal("CanBo,ChuyenVien", token["roleName"]);
            Assert.Equal("Đơn vị " + name, token["tenDonVi"]);
            Assert.Equal(name, token["maDonVi"]);
            Assert.Equal("Phòng " + name, token["tenPhongBan"]);
            // The token carries ids as strings, so the expected values are cast to text in SQL
            // before they are compared.
            Assert.Equal(Sql("SELECT DonViId::text FROM NguoiDung WHERE TenDangNhap = @0", name), token["donViId"]);
            Assert.Equal(Sql("SELECT PhongBanId::text FROM NhanVien n JOIN NguoiDung d ON d.Id = n.NguoiDungId WHERE TenDangNhap = @0", name), token["phongBanId"]);
            Assert.Equal(Sql("SELECT NhomLamViecId::text FROM NguoiDungNhomLamViec l JOIN NguoiDung d ON d.Id = l.NguoiDungId WHERE TenDangNhap = @0", name), token["nhomId"]);
            // A successful sign-in stamps the last sign-in time on the user's row.
            Assert.NotNull(Sql("SELECT NgayDangNhapCuoiCung FROM NguoiDung WHERE TenDangNhap = @0", name));
            Assert.Equal(token["userId"], server.SignIn("motCuaApp", name + "@x.vn", "pw")["userId"]);
        }

        [Fact]
        public void StaffSignInRefusals()
        {
            // An Office 365 or Google account type does not stand in for the password.
            AssertError(server.SignIn("motCuaApp", Staff("CanBo"), "sai", "loaiTaiKhoan", "365"), "invalid_grant", " Sai mật khẩu");
            AssertError(server.SignIn("motCuaApp", NewName("khong"), "pw"), "invalid_grant", "Chưa có user này.");
            // TTHCApp refuses a CanBo user but admits an Administrators one, so each client has
            // its own rule for which groups may use it.
            AssertError(server.SignIn("TTHCApp", Staff("CanBo"), "pw"), "invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
            Assert.Equal(200, server.SignIn("TTHCApp", Staff("Administrators"), "pw")["status"]);
            // A staff user with no permission group at all is refused with invalid_clientId, not
            // invalid_grant.
            AssertError(server.SignIn("motCuaApp", Staff(), "pw"), "invalid_clientId", "Bạn không có thuộc nhóm quyền nào cả. liên hệ admin cấp");

            var locked = Staff("CanBo");
            Sql("UPDATE NguoiDung SET KhongChoDangNhap = true WHERE TenDangNhap = @0", locked);
            AssertError(server.SignIn("motCuaApp", locked, "pw"), "invalid_grant", " Tài khoản đã bị khóa vui lòng liên hệ quản trị");
            var noUnit = Staff("CanBo");
            Sql("UPDATE NguoiDung SET DonViId = NULL WHERE TenDangNhap = @0", noUnit);
            AssertError(server.SignIn("motCuaApp", noUnit, "pw"), "invalid_grant", "Phần mềm yêu cầu bạn phải thuộc một đơn vị (Liên hệ quản trị để cấp cho bạn)");
            var notStaff = Staff("CanBo");
            Sql("DELETE FROM NhanVien WHERE NguoiDungId = (SELECT Id FROM NguoiDung WHERE TenDangNhap = @0)", notStaff);
            AssertError(server.SignIn("motCuaApp", notStaff, "pw"), "invalid_grant", "Bạn không phải là nhân viên nên không đăng nhập được ");
            var twice = Staff("CanBo");
            // A second row with the same sign-in name and no password is enough to make sign-in
            // refuse the duplicate name.
            Sql("INSERT INTO NguoiDung (TenDangNhap, Loai) VALUES (@0, 'nhanvien')", twice);
            AssertError(server.SignIn("motCuaApp", twice, "pw"), "invalid_grant", "Có hơn 1 tên đăng nhập này vui lòng liên hệ quản trị kiểm tra tài khoản ");
            var deleted = Staff("CanBo");
            // A user with DaXoa = 1 is reported as not existing, the same message that an unknown
            // name gets.
            Sql("UPDATE NguoiDung SET DaXoa = 1 WHERE TenDangNhap = @0", deleted);
            AssertError(server.SignIn("motCuaApp", deleted, "pw"), "invalid_grant", "Chưa có user này.");
        }

        [Fact]
        public void BackupSuperAdminSignsInWithTheCodesPassword()
        {
            // This account gets the role SuperAdmin; any other password gives the usual
            // wrong-password error.
            var token = server.SignIn("motCuaApp", "adminbak", "<CONTROL_PASSWORD>");
            Assert.Equal("SuperAdmin", token["roleName"]);
            AssertError(server.SignIn("motCuaApp", "adminbak", "khac"), "invalid_grant", " Sai mật khẩu");
        }

        [Fact]
        public void ClientCredentialsFromFormOrBasicHeader()
        {
            // A client_credentials grant sent with only client_id in the form succeeds and echoes
            // that client_id in the body.
            Assert.Equal("dichVu", server.Token(null, "grant_type", "client_credentials", "client_id", "dichVu")["client_id"]);

            // Here the form has only grant_type, and the client id comes from a Basic header
            // holding "dichVu2:secret" in Base64; the raw JSON is searched because Token would
            // send its own form.
            var request = new HttpRequestMessage(HttpMethod.Post, "token") { Content = new StringContent("grant_type=client_credentials", System.Text.Encoding.ASCII, "application/x-www-form-urlencoded") };
            request.Headers.Add("Authorization", "Basic " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("dichVu2:secret")));
            var response = server.Http.SendAsync(request).Result;
            Assert.Contains("\"client_id\":\"dichVu2\"", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void RefreshTokenForItsOwnUser()
        {
            var signIn = server.SignIn("motCuaApp", Staff("CanBo"), "pw");
            // Refreshing returns a new access token for the same userName.
            var refresh = server.Token(null, "grant_type", "refresh_token", "client_id", "motCuaApp", "refresh_token", (string)signIn["refresh_token"]);
            Assert.Equal(200, refresh["status"]);
            Assert.NotEqual(signIn["access_token"], refresh["access_token"]);
            Assert.Equal(signIn["userName"], refresh["userName"]);

            // The app's role checks are those of the token's user, not of the cookie's: NDApp wants an administrator.
            var admin = server.SignIn("motCuaApp", Staff("Administrators"), "pw");
            // The administrator's cookie is sent with the refresh request, but the refresh token
            // belongs to a CanBo user, so NDApp refuses it.
            AssertError(server.Token((string)admin["access_token"], "grant_type", "refresh_token", "client_id", "NDApp", "refresh_token", (string)signIn["refresh_token"]),
                "invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
        }

        [Fact]
        public void RefreshRefusals()
        {
            var name = Staff("CanBo");
            var signIn = server.SignIn("motCuaApp", name, "pw");
            // After the user is marked deleted, the refresh token is refused even though it was
            // issued before the deletion.
            Sql("UPDATE NguoiDung SET DaXoa = 1 WHERE TenDangNhap = @0", name);
            AssertError(server.Token(null, "grant_type", "refresh_token", "client_id", "motCuaApp", "refresh_token", (string)signIn["refresh_token"]),
                "invalid_grant", "Thông tin không hợp lệ.");
            // An unknown refresh token fails with invalid_grant and a null description, even when
            // a valid access-token cookie is also sent.
            AssertError(server.Token((string)signIn["access_token"], "grant_type", "refresh_token", "client_id", "motCuaApp", "refresh_token", "khong-co"),
                "invalid_grant", null);
            AssertError(server.Token(null, "grant_type", "khac"), "unsupported_grant_type", null);
        }

        [Fact]
        public void PreflightAnswersAtOnce()
        {
            // The OPTIONS request on the token endpoint is answered with 200 and an empty body,
            // while an unknown path gets 404.
            var response = server.Http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "token")).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.NotFound, server.Http.GetAsync("khong-co").Result.StatusCode);
        }
    }
}
