/*
 * Exercises password sign-in to the DVCTTApp client for three kinds of account: local citizens
 * stored in NguoiDung, students who exist only in the UIS database, and staff who exist only in
 * the HRM records. The helpers insert those accounts directly into the databases, and the tests
 * then check the token fields or the exact error text that the shared Server returns. Two tests
 * start their own Server in a separate application domain so that the CheckLoginUIS setting can be
 * absent or true. The student and staff tests sign in twice, so that the first sign-in creates the
 * local user and the second finds that same user.
 */
using System;
using System.Configuration;
using System.IO;
using VALRIVIA.UseFul;
using Xunit;
using static Security.Tests.Server;

namespace Security.Tests
{
    /// <summary>Sign-in to DVCTTApp: local citizens, students through UIS, staff through the HRM API.</summary>
    [Collection("server")]
    public class DvcttTests
    {
        private readonly Server server;

        public DvcttTests(Server server)
        {
            this.server = server;
        }

        /// <summary>
        /// Creates a citizen row with the password "pw" and no Loai; maNhanVien fills MaNhanVien
        /// and may be null, which decides the roleName seen at sign-in.
        /// </summary>
        private static string Customer(string maNhanVien = null)
        {
            var name = NewName("kh");
            Sql("INSERT INTO NguoiDung (TenDangNhap, MatKhau, TenDayDu, MaNhanVien) VALUES (@0, md5('pw'), 'Công dân ' || @0, @1)", name, maNhanVien);
            return name;
        }

        /// <summary>A student who is only in UIS, with the password "sv".</summary>
        private static string Student()
        {
            // The row goes into the UIS database, not Security, so no local user exists until the
            // first sign-in; the birthday is written day first as text.
            var id = NewName("sv");
            Database.Execute("UIS", "INSERT INTO Student (StudentID, PW, Email, StudentName, FirstName, LastName, Gender, BirthDay, ClassStudentID) " +
                "VALUES (@0, md5('sv'), @0 || '@sv.vn', 'Sinh viên ' || @0, 'An', 'Nguyễn', true, '15/03/2003', 'K63')", new object[] { id },
                command => command.ExecuteNonQuery());
            return id;
        }

        [Fact]
        public void CitizenSignsInWithALocalAccount()
        {
            var token = server.SignIn("DVCTTApp", Customer(), "pw");
            Assert.Equal(200, token["status"]);
            Assert.Equal("KhachHangs-VangLai", token["roleName"]);
            // The same kind of account with a MaNhanVien gets KhachHangs instead of
            // KhachHangs-VangLai.
            Assert.Equal("KhachHangs", server.SignIn("DVCTTApp", Customer("CB-" + Guid.NewGuid()), "pw")["roleName"]);
        }

        [Fact]
        public void CitizenRefusals()
        {
            // Naming Google as the account type does not excuse a wrong password. The description,
            // with its leading space, must match exactly.
            AssertError(server.SignIn("DVCTTApp", Customer(), "sai", "loaiTaiKhoan", "Google"), "invalid_grant", " Sai mật khẩu");
            var locked = Customer();
            Sql("UPDATE NguoiDung SET KhongChoDangNhap = true WHERE TenDangNhap = @0", locked);
            AssertError(server.SignIn("DVCTTApp", locked, "pw"), "invalid_grant", " Tài khoản đã bị khóa vui lòng liên hệ quản trị");
            AssertError(server.SignIn("DVCTTApp", NewName("khong"), "pw"), "invalid_grant", "Chưa có user này.");
            // Server("") writes a configuration file without CheckLoginUIS, so citizen sign-in
            // fails before any password check; the using block disposes this extra server.
            using (var unset = new Server(""))
                AssertError(unset.SignIn("DVCTTApp", Customer(), "pw"), "invalid_grant", "Chưa cấu hình check login trong webconfig.");
        }

        [Fact]
        public void StudentSignsInThroughUisThenLocally()
        {
            // With CheckLoginUIS set to true, student sign-in is checked against UIS.
            using (var uis = new Server("true"))
            {
                var id = Student();
                var first = uis.SignIn("DVCTTApp", id + "@sv.vn", "sv");
                Assert.Equal(200, first["status"]);
                Assert.Equal("0", first["vanglai"]);
                // The first sign-in copies the student into NguoiDung: name, class K63, and the
                // birthday 15/03/2003 read as day/month/year, so it is stored as 2003-03-15.
                Assert.Equal("Sinh viên " + id, Sql("SELECT TenDayDu FROM NguoiDung WHERE MaSinhVien = @0 AND MaLop = 'K63' AND NgaySinh = '2003-03-15'", id));

                // A second sign-in returns the same userId, so the first sign-in's local row is
                // reused rather than duplicated.
                var second = uis.SignIn("DVCTTApp", id + "@sv.vn", "sv");
                Assert.Equal(first["userId"], second["userId"]);
                Assert.Equal("0", second["vanglai"]);
                AssertError(uis.SignIn("DVCTTApp", id + "@sv.vn", "sai", "loaiTaiKhoan", "365"), "invalid_grant", " Sai mật khẩu");

                // A student who has never signed in and gives a wrong password gets the UIS
                // refusal, with or without the @sv.vn suffix and with or without the 365 account
                // type. Only a student with a local row gets " Sai mật khẩu".
                AssertError(uis.SignIn("DVCTTApp", Student(), "sai"), "invalid_grant", "Vui lòng kiểm lòng kiểm tra lại Username hoặc Password");
                AssertError(uis.SignIn("DVCTTApp", Student() + "@sv.vn", "sai", "loaiTaiKhoan", "365"), "invalid_grant", "Vui lòng kiểm lòng kiểm tra lại Username hoặc Password");
                // An unknown account with the 365 type and an empty password is refused with a
                // message that names the email.
                AssertError(uis.SignIn("DVCTTApp", "khong@sv.vn", "", "loaiTaiKhoan", "365"), "invalid_grant",
                    "#518 Tài khoản office365 này chưa được đăng ký trên phần mềm khong@sv.vn");
            }
        }

        [Fact]
        public void StaffSignsInThroughHrmThenLocally()
        {
            // Unique email and staff code, so this run's records cannot match rows from other
            // tests.
            var email = NewName("cb") + "@x.vn";
            var code = NewName("CB");
            var other = NewName("cb") + "@x.vn";
            var password = ConfigurationManager.AppSettings["PwDefault"];
            // The test writes the HRM records to the file named by HRM_RECORDS: one full record
            // for email and code, and a second record that has only a name, a code and an email.
            File.WriteAllText(Environment.GetEnvironmentVariable("HRM_RECORDS"),
                "[{\"Ho\": \"Trần\", \"Ten\": \"Bình\", \"HoTen\": \"Trần Bình\", \"SoHieuCongChuc\": \"" + code + "\", \"Email\": \"" + email + "\", \"GioiTinh\": true, \"NgaySinh\": \"15/03/1980\"}," +
                " {\"HoTen\": \"Lê Chi\", \"SoHieuCongChuc\": \"" + NewName("CB") + "\", \"Email\": \"" + other + "\"}]");
            // dtnophso=1 sends the sign-in through the staff path, where the first sign-in creates
            // the user with MaNhanVien set to the HRM code.
            var first = server.SignIn("DVCTTApp", email, password, "dtnophso", "1");
            Assert.Equal(200, first["status"]);
            Assert.Equal(code, first["maNhanVien"]);
            Assert.Equal(code, Sql("SELECT MaNhanVien FROM NguoiDung WHERE Email = @0 AND MatKhau = md5(@1)", email, password));

            var second = server.SignIn("DVCTTApp", email, password, "dtnophso", "1");
            Assert.Equal(first["userId"], second["userId"]);
            AssertError(server.SignIn("DVCTTApp", email, "sai", "dtnophso", "1", "loaiTaiKhoan", "365"), "invalid_grant", " Sai mật khẩu");
            // The second HRM record has never signed in, yet a wrong password still gives " Sai
            // mật khẩu" rather than the general refusal that the unknown email gets below.
            AssertError(server.SignIn("DVCTTApp", other, "sai", "dtnophso", "1"), "invalid_grant", " Sai mật khẩu");
            AssertError(server.SignIn("DVCTTApp", NewName("khong") + "@x.vn", "", "dtnophso", "1"), "invalid_grant", "Vui lòng kiểm tra lại thông tin đăng nhập");
        }
    }
}
