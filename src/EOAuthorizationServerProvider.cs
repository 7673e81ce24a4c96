/*
 * Issues OAuth bearer tokens for an OWIN authorization server by overriding the provider hooks
 * that the OAuth middleware calls at each stage of a token or authorize request. Client
 * authentication lets every request through. The password grant then branches on the client id and
 * on extra form fields, looks the user up through the NguoiDungs collections of two data contexts,
 * and may create a missing local user from an HR web API or from ADO_UIS rows, before building a
 * claims identity and a properties dictionary. The refresh grant checks that the user still exists
 * and applies per-client role rules, and TokenEndpoint copies every ticket property into the token
 * response. The authorize-code hooks re-sign the current user and accept only redirect URIs listed
 * in the RedirectUris app setting.
 */
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using System;
using System.Threading.Tasks;
using System.Security.Claims;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Net.Http;
using QUADARIO.KhachHang;
using QUADARIO.Security;
using VALRIVIA.UseFul;

namespace QUADARIO.WebAPI
{
    /// <summary>
    /// The middleware calls these overrides for every request; the class keeps no per-request
    /// fields, and its only shared state is the two static fields read by the password grant.
    /// </summary>
    public class EOAuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        /// <summary>
        /// Whichever way the credentials arrive, the method calls Validated on every path, so no
        /// request is refused at this stage and later grants decide access from context.ClientId
        /// alone.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            string clientId = string.Empty;
            string clientSecret = string.Empty;
            // The client credentials are looked for first in an HTTP Basic Authorization header,
            // then in the client_id and client_secret form fields when no such header is present.
            if (context.TryGetBasicCredentials(out clientId, out clientSecret) == false)
            {
                context.TryGetFormCredentials(out clientId, out clientSecret);
            }

            // A null ClientId means no client id was supplied; Validated() without an argument
            // lets the request go on, and every later properties dictionary maps that null to an
            // empty client_id string.
            if (context.ClientId == null)
            {
                context.Validated();
                return Task.FromResult<object>(null);
            }
            context.Validated(context.ClientId);
            return Task.FromResult<object>(null);
        }
        /// <summary>
        /// Builds the token for the client_credentials grant: the identity is named after the
        /// client id and gets one urn:oauth:scope claim per requested scope, so a scope of "read
        /// write" yields two scope claims, plus fixed Scope and client_id claims.
        /// </summary>
        public override Task GrantClientCredentials(OAuthGrantClientCredentialsContext context)
        {
            var identity = new ClaimsIdentity(
                new System.Security.Principal.GenericIdentity(context.ClientId, OAuthDefaults.AuthenticationType),
                context.Scope.Select(x => new Claim("urn:oauth:scope", x)));

            identity.AddClaim(new Claim("Scope", "OneGate"));
            identity.AddClaim(new Claim("client_id", context.ClientId));

            // The client_id property ends up in the token response through TokenEndpoint, which
            // copies every property entry into the JSON.
            var properties = new AuthenticationProperties(new Dictionary<string, string>
                {
                    { "client_id", context.ClientId == null ? string.Empty : context.ClientId }
                });

            // Validated with a ticket makes the middleware serialize this identity and these
            // properties into the access token.
            var ticket = new AuthenticationTicket(identity, properties);
            context.Validated(ticket);
            return Task.FromResult<int>(0);
        }

        /// <summary>
        /// Returns every NguoiDung row of type khachhang whose login name equals the given text or
        /// whose non-empty email equals it; the same value is bound to both parameters. No match
        /// gives an empty table, while any exception while opening, querying or loading gives null,
        /// so callers must tell these two cases apart.
        /// </summary>
        private DataTable GetKhachHang(string username)
        {
            // Throws before any query when the MotCuaKhachHang connection string is missing,
            // because the indexer then returns null; that exception is outside the try block and
            // is not turned into null.
            String connStr = System.Configuration.ConfigurationManager.ConnectionStrings["MotCuaKhachHang"].ConnectionString;
            using (System.Data.SqlClient.SqlConnection sqlConn = new System.Data.SqlClient.SqlConnection(connStr))
            {
                sqlConn.Open();
                try
                {
                    DataTable dtKhachHang = new DataTable();
                    // The ISNULL(Email,'')<>'' test stops an empty username from matching rows
                    // that have a null or empty email through the Email side of the condition.
                    string sql = "select * from NguoiDung " +
                        " where (TenDangNhap =@tendangnhap or ( ISNULL(Email,'')<>'' and Email=@email)) and Loai='khachhang'";

                    System.Data.SqlClient.SqlCommand sqlCommand = sqlConn.CreateCommand();
                    sqlCommand.CommandText = sql;
                    sqlCommand.Parameters.AddWithValue("@tendangnhap", username);
                    sqlCommand.Parameters.AddWithValue("@email", username);
                    sqlCommand.Connection = sqlConn;
                    // Load reads every row from the reader; the reader is closed before returning,
                    // and the using block disposes the connection on both the normal and the
                    // exception path.
                    var myReader = sqlCommand.ExecuteReader();
                    dtKhachHang.Load(myReader);
                    myReader.Close();
                    return dtKhachHang;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Handles the password grant. For client DVCTTApp with form field dtnophso equal to 1, it
        /// checks staff accounts, and when none match locally it fetches the person from the HR API
        /// and may create the local row. For DVCTTApp otherwise, it checks accounts without
        /// MaNhanVien, and the CheckLoginUIS setting decides whether unknown users fall back to a
        /// second local query or to ADO_UIS. Any other client, including none, goes to the
        /// internal-user branch. Every path ends either with SetError followed by return, or with
        /// Validated(ticket).
        /// </summary>
        public async override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // The standard grant fields are exposed by the context, but the extra fields dtnophso
            // and loaiTaiKhoan are only reachable through the raw form collection.
            var data = await context.Request.ReadFormAsync();
            #region "ĐANG DÙNG"


            #region ỨNG DỤNG, đăng nhập qua tài khoản di động, kết quả,..
            // The client id comparison is exact and case-sensitive.
            if (context.ClientId == "DVCTTApp")
            {
                // The form indexer yields null for a missing field, so only a literal value of 1
                // selects the staff path.
                if (data["dtnophso"] == "1")
                {
                    // Finds staff rows (MaNhanVien set) whose login name equals the user name or
                    // whose non-empty email equals it; @0 is bound to the user name in both
                    // places.
                    var khachhangs = QUADARIO.KhachHang.KhachHangContext.NguoiDungs
                        .All("(TenDangNhap =@0 or ( ISNULL(Email,'')<>'' and Email=@0)) and MaNhanVien is not null ", null, 0,
                        context.UserName);
                    // With no local staff row, the HR service is asked for the person, using the
                    // typed user name as the email.
                    if (khachhangs.Count() == 0)
                    {

                        // GetResponse throws a WebException on connection failure or on an error
                        // status, and nothing here catches it, so such a failure leaves the grant
                        // method with an exception instead of a SetError.
                        var apiGetNV = System.Configuration.ConfigurationManager.AppSettings["UrlHrmApi"];
                        string url = apiGetNV + "/Api/StaffApi/GetThongTinCanBoGiangVien?email=" + context.UserName;
                        System.Net.WebRequest request = System.Net.WebRequest.Create(url);
                        // If required by the server, set the credentials.
                        request.Credentials = System.Net.CredentialCache.DefaultCredentials;
                        // Get the response.
                        System.Net.WebResponse response = request.GetResponse();
                        // Get the stream containing content returned by the server.
                        System.IO.Stream dataStream = response.GetResponseStream();
                        // Open the stream using a StreamReader for easy access.
                        System.IO.StreamReader reader = new System.IO.StreamReader(dataStream);
                        // Read the content.
                        string responseFromServer = reader.ReadToEnd();
                        // Cleanup the streams and the response.
                        reader.Close();
                        response.Close();
                        // The response is expected to be JSON with a top-level data object whose
                        // fields match NhanVienHRM.
                        var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var userinfo = js.Deserialize<DataNhanVienHRM>(responseFromServer).data;
                        // A null data object means the HR service returned no person for this
                        // email.
                        if (userinfo == null)
                        {
                            context.SetError("invalid_grant", "Vui lòng kiểm tra lại thông tin đăng nhập");
                            return;
                        }
                        int Id = -1;
                        string Email = context.UserName;
                        // The local row is looked up again, this time by MaNhanVien equal to the
                        // HR SoHieuCongChuc. It can exist even though the query above found
                        // nothing, for example when its TenDangNhap differs from the typed name
                        // and its email does not match either.
                        var nguoidung = QUADARIO.KhachHang.KhachHangContext.NguoiDungs.Single("MaNhanVien = @0", userinfo.SoHieuCongChuc);
                        if (nguoidung == null)
                        {
                            // A new local user gets the PwDefault app setting, encoded with
                            // AsEncodeMD5, as its stored password. The check just below compares
                            // that value with the encoded typed password, so the first login
                            // succeeds only with that default password.
                            nguoidung = new QUADARIO.KhachHang.NguoiDung
                            {
                                TenDangNhap = context.UserName,
                                MaNhanVien = userinfo.SoHieuCongChuc,
                                MatKhau = System.Web.Configuration.WebConfigurationManager.AppSettings["PwDefault"].AsEncodeMD5(),
                                Email = Email,
                                TenDayDu = userinfo.HoTen,
                                Ten = userinfo.Ten,
                                HoVaTenDem = userinfo.Ho,
                                DonViCongTac = userinfo.DonVi,
                                ChucVu = userinfo.ChucVu,
                                ChucDanh = userinfo.ChucDanh,
                                HocHamHocViVietTat = userinfo.HocHam,
                                TrinhDoChuyenMon = userinfo.TrinhDoChuyenMon,
                                SoCMND = userinfo.CMND,
                                DiaChi = userinfo.NoiOHienNay,
                                SoDT = userinfo.DienThoai,
                                GioiTinh = userinfo.GioiTinh,
                            };
                            // The HR birth date is parsed with vi-VN rules, which are day first:
                            // "05/03/1990" becomes 5 March 1990. An empty or null string leaves
                            // NgaySinh unset.
                            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("vi-VN");
                            if (!string.IsNullOrEmpty(userinfo.NgaySinh)) nguoidung.NgaySinh = Convert.ToDateTime(userinfo.NgaySinh, culture);
                            // Id.Value is read right after this, so Insert has to fill Id on the
                            // new object; otherwise Value throws.
                            nguoidung.Insert();
                        }
                        // Applies to both new and existing rows; the stored value is compared with
                        // AsEncodeMD5 of the typed password.
                        if (nguoidung.MatKhau != context.Password.AsEncodeMD5())
                        {
                            context.SetError("invalid_grant", " Sai mật khẩu");
                            return;
                        }
                        Id = nguoidung.Id.Value;
                        Email = nguoidung.Email;
                        // Besides the fixed KhachHangs role, the user name itself is added as a
                        // second role claim.
                        var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                        identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                        identity.AddClaim(new Claim(ClaimTypes.Role, "KhachHangs"));
                        identity.AddClaim(new Claim(ClaimTypes.Role, context.UserName));
                        identity.AddClaim(new Claim("userId", Id.ToString()));
                        identity.AddClaim(new Claim("fullName", nguoidung.TenDayDu));
                        identity.AddClaim(new Claim("maNhanVien", nguoidung.MaNhanVien));
                        // Every key here becomes a field of the token response. donViId,
                        // phongBanId and nhomId are empty strings, so the response carries those
                        // keys even for these accounts, and maNhanVien falls back to empty when it
                        // is null.
                        var props = new AuthenticationProperties(new Dictionary<string, string>
                    {

                        { "client_id", context.ClientId == null ? string.Empty : context.ClientId },
                        { "userName", context.UserName },
                         { "roleName", "KhachHangs" },
                         { "userId", Id.ToString() },
                         { "userEmail", Email==null?"":Email },
                         { "donViId", string.Empty },
                         { "phongBanId", string.Empty },
                         { "fullName",nguoidung.TenDayDu },
                          { "nhomId","" },
                          { "maNhanVien", string.IsNullOrEmpty(nguoidung.MaNhanVien) ? string.Empty : nguoidung.MaNhanVien },




                    });
                        var ticket = new AuthenticationTicket(identity, props);
                        // The sub claim is added after the ticket is built, but the ticket holds
                        // this same identity object, so the claim is still part of the issued
                        // token.
                        identity.AddClaim(new Claim("sub", context.UserName));
                        context.Validated(ticket);
                    }
                    else
                    {
                        // More than one match is refused, for example one row whose TenDangNhap
                        // equals the input and another row whose Email equals it.
                        if (khachhangs.Count() > 1)
                        {
                            context.SetError("invalid_grant", "Có hơn 1 tên đăng nhập này vui lòng liên hệ quản trị kiểm tra tài khoản ");
                            return;
                        }
                        if (khachhangs.First().MatKhau != context.Password.AsEncodeMD5())
                        {
                            context.SetError("invalid_grant", " Sai mật khẩu");
                            return;
                        }
                        // A null KhongChoDangNhap counts as not locked; only an explicit true
                        // blocks the login.
                        if (khachhangs.First().KhongChoDangNhap.HasValue && khachhangs.First().KhongChoDangNhap.Value == true)
                        {
                            context.SetError("invalid_grant", " Tài khoản đã bị khóa vui lòng liên hệ quản trị");
                            return;
                        }
                        // The last-login time and the first-login flag are changed and saved
                        // before the ticket is issued; a DangNhapLanDau that is either true or
                        // false is set to false, while a null value is left null.
                        khachhangs.First().NgayDangNhapCuoiCung = DateTime.Now;
                        if (khachhangs.First().DangNhapLanDau.HasValue)
                        {
                            if (khachhangs.First().DoiMatKhauKhiDangNhapLanDau.HasValue)
                            {
                            }
                            khachhangs.First().DangNhapLanDau = false;

                        }
                        khachhangs.First().Update();
                        if (context.ClientId == "DVCTTApp")
                        {
                            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                            identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                            identity.AddClaim(new Claim(ClaimTypes.Role, "KhachHangs"));
                            identity.AddClaim(new Claim(ClaimTypes.Role, context.UserName));
                            identity.AddClaim(new Claim("userId", khachhangs.First().Id.ToString()));
                            identity.AddClaim(new Claim("fullName", khachhangs.First().TenDayDu));
                            identity.AddClaim(new Claim("maNhanVien", khachhangs.First().MaNhanVien));
                            // Claim refuses a null value, so a missing SoDKKD is turned into an
                            // empty string; TenDayDu and MaNhanVien get no such fallback in the
                            // claims above.
                            identity.AddClaim(new Claim("sodkkd", khachhangs.First().SoDKKD ?? ""));
                            var props = new AuthenticationProperties(new Dictionary<string, string>
                    {
                        { "client_id", context.ClientId == null ? string.Empty : context.ClientId },
                         { "userName", context.UserName },
                         { "roleName", string.Join(",",new List<string> { "KhachHangs" }) },
                         { "userId", khachhangs.First().Id.ToString() },
                         { "userEmail", khachhangs.First().Email==null?"":khachhangs.First().Email },
                         { "fullName", khachhangs.First().TenDayDu },
                         { "maNhanVien",String.IsNullOrEmpty(khachhangs.First().MaNhanVien) ? string.Empty : khachhangs.First().MaNhanVien }

                    });
                            var ticket = new AuthenticationTicket(identity, props);
                            identity.AddClaim(new Claim("sub", context.UserName));
                            context.Validated(ticket);
                        }
                        else
                        {
                            context.SetError("invalid_grant", "Bạn không được phép truy cập vào ứng dụng này ");
                            return;
                        }
                    }

                }
                else
                {
                    // Outside the staff path, only rows without MaNhanVien are considered at
                    // first.
                    var khachhangs = QUADARIO.KhachHang.KhachHangContext.NguoiDungs
                        .All("(TenDangNhap =@0 or ( ISNULL(Email,'')<>'' and Email=@0)) and MaNhanVien is null ", null, 0,
                        context.UserName);
                    // The CheckLoginUIS setting must be present. bool.Parse accepts true or false
                    // in any letter case and throws a FormatException for any other text, and that
                    // exception also leaves the grant method.
                    String checkLoginUISSetting = System.Configuration.ConfigurationSettings.AppSettings["CheckLoginUIS"];
                    if (checkLoginUISSetting == null)
                    {
                        context.SetError("invalid_grant", "Chưa cấu hình check login trong webconfig.");
                        return;
                    }
                    bool checkLoginUIS = bool.Parse(checkLoginUISSetting);

                    // With CheckLoginUIS false, authentication relies only on local rows; unknown
                    // users get a second local query instead of the ADO_UIS check.
                    if (checkLoginUIS == false)
                    {
                        if (khachhangs != null && khachhangs.Count() > 0)
                        {
                            if (khachhangs.Count() == 0)
                            {
                                context.SetError("invalid_grant", "Chưa có user này.");
                                return;
                            }
                            if (khachhangs.Count() > 1)
                            {
                                context.SetError("invalid_grant", "Có hơn 1 tên đăng nhập này vui lòng liên hệ quản trị kiểm tra tài khoản ");
                                return;
                            }

                            if (khachhangs.First().MatKhau != context.Password.AsEncodeMD5())
                            {
                                context.SetError("invalid_grant", " Sai mật khẩu");
                                return;
                            }
                            if (khachhangs.First().KhongChoDangNhap.HasValue && khachhangs.First().KhongChoDangNhap.Value == true)
                            {
                                context.SetError("invalid_grant", " Tài khoản đã bị khóa vui lòng liên hệ quản trị");
                                return;
                            }
                            khachhangs.First().NgayDangNhapCuoiCung = DateTime.Now;
                            if (khachhangs.First().DangNhapLanDau.HasValue)
                            {
                                if (khachhangs.First().DoiMatKhauKhiDangNhapLanDau.HasValue)
                                {
                                }
                                khachhangs.First().DangNhapLanDau = false;

                            }
                            khachhangs.First().Update();
                            // The response below reports roleName KhachHangs-VangLai, while the
                            // identity's role claim is KhachHangs, so IsInRole checks at refresh
                            // time see KhachHangs.
                            if (context.ClientId == "DVCTTApp")
                            {
                                var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                                identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                                identity.AddClaim(new Claim(ClaimTypes.Role, "KhachHangs"));
                                identity.AddClaim(new Claim(ClaimTypes.Role, context.UserName));
                                identity.AddClaim(new Claim("userId", khachhangs.First().Id.ToString()));
                                identity.AddClaim(new Claim("fullName", khachhangs.First().TenDayDu));

                                var props = new AuthenticationProperties(new Dictionary<string, string>
                    {
                        { "client_id", context.ClientId == null ? string.Empty : context.ClientId },
                         { "userName", context.UserName },
                         { "roleName", string.Join(",",new List<string> { "KhachHangs-VangLai" }) },
                         { "userId", khachhangs.First().Id.ToString() },
                         { "userEmail", khachhangs.First().Email==null?"":khachhangs.First().Email },
                         { "fullName", khachhangs.First().TenDayDu }

                    });
                                var ticket = new AuthenticationTicket(identity, props);
                                identity.AddClaim(new Claim("sub", context.UserName));
                                context.Validated(ticket);
                            }
                            else
                            {
                                context.SetError("invalid_grant", "Bạn không được phép truy cập vào ứng dụng này ");
                                return;
                            }
                        }
                        else
                        {
                            // The second query drops the MaNhanVien condition and keeps only Loai
                            // equal to khachhang, so a row with MaNhanVien set, which the first
                            // query skipped, can be found here.
                            khachhangs = QUADARIO.KhachHang.KhachHangContext.NguoiDungs
                              .All("(TenDangNhap =@0 or ( ISNULL(Email,'')<>'' and Email=@0)) and Loai=@1 ", null, 0,
                              context.UserName, "khachhang");


                            // Zero rows reaches the user here with the generic "unknown user"
                            // error; the count and lock checks that follow match the earlier
                            // paths.
                            if (khachhangs.Count() == 0)
                            {
                                context.SetError("invalid_grant", "Chưa có user này.");
                                return;
                            }
                            if (khachhangs.Count() > 1)
                            {
                                context.SetError("invalid_grant", "Có hơn 1 tên đăng nhập này vui lòng liên hệ quản trị kiểm tra tài khoản ");
                                return;
                            }

                            if (khachhangs.First().MatKhau != context.Password.AsEncodeMD5())
                            {
                                context.SetError("invalid_grant", " Sai mật khẩu");
                                return;
                            }
                            if (khachhangs.First().KhongChoDangNhap.HasValue && khachhangs.First().KhongChoDangNhap.Value == true)
                            {
                                context.SetError("invalid_grant", " Tài khoản đã bị khóa vui lòng liên hệ quản trị");
                                return;
                            }
                            khachhangs.First().NgayDangNhapCuoiCung = DateTime.Now;
                            if (khachhangs.First().DangNhapLanDau.HasValue)
                            {
                                if (khachhangs.First().DoiMatKhauKhiDangNhapLanDau.HasValue)
                                {
                                }
                                khachhangs.First().DangNhapLanDau = false;

                            }
                            khachhangs.First().Update();
                            if (context.ClientId == "DVCTTApp")
                            {
                                var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                                identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                                identity.AddClaim(new Claim(ClaimTypes.Role, "KhachHangs"));
                                identity.AddClaim(new Claim(ClaimTypes.Role, context.UserName));
                                identity.AddClaim(new Claim("userId", khachhangs.First().Id.ToString()));
                                identity.AddClaim(new Claim("fullName", khachhangs.First().TenDayDu));
                                // Unlike the first local-row path, this response also carries
                                // empty donViId and phongBanId keys, and roleName is the plain
                                // KhachHangs.
                                var props = new AuthenticationProperties(new Dictionary<string, string>
                    {
                        { "client_id", context.ClientId == null ? string.Empty : context.ClientId },
                         { "userName", context.UserName },
                         { "roleName", string.Join(",",new List<string> { "KhachHangs" }) },
                         { "userId", khachhangs.First().Id.ToString() },
                         { "userEmail", khachhangs.First().Email==null?"":khachhangs.First().Email },
                         { "donViId", string.Empty },
                          { "phongBanId", string.Empty },
                         { "fullName", khachhangs.First().TenDayDu }

                    });
                                var ticket = new AuthenticationTicket(identity, props);
                                identity.AddClaim(new Claim("sub", context.UserName));
                                context.Validated(ticket);
                            }
                            else
                            {
                                context.SetError("invalid_grant", "Bạn không được phép truy cập vào ứng dụng này ");
                                return;
                            }
                        }
                    }
                    else
                    {
                        // With CheckLoginUIS true, a local row is still checked against the local
                        // password first; ADO_UIS is consulted afterwards only to set the vanglai
                        // flag.
                        if (khachhangs != null && khachhangs.Count() > 0)
                        {
                            if (khachhangs.Count() == 0)
                            {
                                context.SetError("invalid_grant", "Chưa có user này.");
                                return;
                            }
                            if (khachhangs.Count() > 1)
                            {
                                context.SetError("invalid_grant", "Có hơn 1 tên đăng nhập này vui lòng liên hệ quản trị kiểm tra tài khoản ");
                                return;
                            }

                            if (khachhangs.First().MatKhau != context.Password.AsEncodeMD5())
                            {
                                context.SetError("invalid_grant", " Sai mật khẩu");
                                return;
                            }
                            if (khachhangs.First().KhongChoDangNhap.HasValue && khachhangs.First().KhongChoDangNhap.Value == true)
                            {
                                context.SetError("invalid_grant", " Tài khoản đã bị khóa vui lòng liên hệ quản trị");
                                return;
                            }
                            khachhangs.First().NgayDangNhapCuoiCung = DateTime.Now;
                            if (khachhangs.First().DangNhapLanDau.HasValue)
                            {
                                if (khachhangs.First().DoiMatKhauKhiDangNhapLanDau.HasValue)
                                {
                                }
                                khachhangs.First().DangNhapLanDau = false;

                            }
                            khachhangs.First().Update();
                            // Runs after the row was updated and saved; it looks the email up in
                            // ADO_UIS without a password.
                            var dt = QUADARIO.Security.Rest.v1.ADO_UIS.CheckLoginByEmail(context.UserName);
                            if (context.ClientId == "DVCTTApp")
                            {
                                var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                                identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                                identity.AddClaim(new Claim(ClaimTypes.Role, "KhachHangs"));
                                identity.AddClaim(new Claim(ClaimTypes.Role, context.UserName));
                                identity.AddClaim(new Claim("userId", khachhangs.First().Id.ToString()));
                                identity.AddClaim(new Claim("fullName", khachhangs.First().TenDayDu));
                                // The flag is "1" when ADO_UIS returned no row for the email and
                                // "0" otherwise: zero rows gives "1", one or more gives "0".
                                identity.AddClaim(new Claim("vanglai", dt.Rows.Count <= 0 ? "1" : "0"));
                                var props = new AuthenticationProperties(new Dictionary<string, string>
                    {
                        { "client_id", context.ClientId == null ? string.Empty : context.ClientId },
                         { "userName", context.UserName },
                         { "roleName", string.Join(",",new List<string> { "KhachHangs-VangLai" }) },
                         { "userId", khachhangs.First().Id.ToString() },
                         { "userEmail", khachhangs.First().Email==null?"":khachhangs.First().Email },
                         { "fullName", khachhangs.First().TenDayDu },
                         { "vanglai",dt.Rows.Count<=0?"1":"0"}

                    });
                                var ticket = new AuthenticationTicket(identity, props);
                                identity.AddClaim(new Claim("sub", context.UserName));
                                context.Validated(ticket);
                            }
                            else
                            {
                                context.SetError("invalid_grant", "Bạn không được phép truy cập vào ứng dụng này ");
                                return;
                            }
                        }
                        else
                        {
                            // With no local row, the user is authenticated against ADO_UIS and a
                            // local row is created or reused from the returned data.
                            DataTable dtCheck = new DataTable();
                            // Any value other than 365, including a missing field, goes straight
                            // to CheckLogin with the password. With 365 the email must first be
                            // known to ADO_UIS and then CheckLogin must also succeed, so that path
                            // needs both lookups to return rows.
                            if (data["loaiTaiKhoan"] != "365")
                            {
                                dtCheck = QUADARIO.Security.Rest.v1.ADO_UIS.CheckLogin(context.UserName, context.Password);
                            }
                            else
                            {
                                dtCheck = QUADARIO.Security.Rest.v1.ADO_UIS.CheckLoginByEmail(context.UserName);
                                if (!(dtCheck.Rows.Count > 0))
                                {
                                    context.SetError("invalid_grant", "#518 Tài khoản office365 này chưa được đăng ký trên phần mềm " + context.UserName);
                                    return;
                                }
                                dtCheck = QUADARIO.Security.Rest.v1.ADO_UIS.CheckLogin(context.UserName, context.Password);
                            }

                            // Only the row count is checked; an empty result from CheckLogin is
                            // the sole sign of bad credentials here.
                            if (!(dtCheck.Rows.Count > 0))
                            {
                                context.SetError("invalid_grant", "Vui lòng kiểm lòng kiểm tra lại Username hoặc Password");
                                return;
                            }
                            int Id = -1;
                            // This email is used for a new row; for an existing row it is replaced
                            // below by the row's own email, which may differ.
                            string Email = dtCheck.Rows[0]["Email"].ToString();
                            // An existing local user is matched on MaSinhVien equal to the
                            // StudentID column, not on the login name.
                            var nguoidung = QUADARIO.KhachHang.KhachHangContext.NguoiDungs.Single("MaSinhVien = @0", dtCheck.Rows[0]["StudentID"].ToString());
                            if (nguoidung == null)
                            {
                                // The new row stores the PW column exactly as returned as its
                                // password. The cast of Gender to bool throws when that column
                                // holds DBNull.
                                nguoidung = new QUADARIO.KhachHang.NguoiDung
                                {
                                    TenDangNhap = context.UserName,
                                    MaSinhVien = dtCheck.Rows[0]["StudentID"].ToString(),
                                    MatKhau = dtCheck.Rows[0]["PW"].ToString(),
                                    Email = Email,
                                    TenDayDu = dtCheck.Rows[0]["StudentName"].ToString(),
                                    Ten = dtCheck.Rows[0]["FirstName"].ToString(),
                                    HoVaTenDem = dtCheck.Rows[0]["LastName"].ToString(),
                                    GioiTinh = (bool)dtCheck.Rows[0]["Gender"],
                                };
                                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo("vi-VN");
                                // Dates use vi-VN day-first parsing; an empty BirthDay or
                                // IssueDateIDCard column leaves the field unset.
                                if (dtCheck.Rows[0]["BirthDay"].ToString() != string.Empty) nguoidung.NgaySinh = Convert.ToDateTime(dtCheck.Rows[0]["BirthDay"].ToString(), culture);
                                nguoidung.MaKhoaHoc = dtCheck.Rows[0]["CourseID"].ToString();
                                nguoidung.MaKhoaHocGoc = dtCheck.Rows[0]["OriginCourseID"].ToString();
                                nguoidung.MaNganhHoc = dtCheck.Rows[0]["OlogyID"].ToString();
                                nguoidung.MaLop = dtCheck.Rows[0]["ClassStudentID"].ToString();
                                nguoidung.TenKhoa = dtCheck.Rows[0]["DepartmentName"].ToString();
                                nguoidung.TinhTrangSinhVien = dtCheck.Rows[0]["StudyStatusName"].ToString();
                                nguoidung.SoCMND = dtCheck.Rows[0]["IDCard"].ToString();
                                if (dtCheck.Rows[0]["IssueDateIDCard"].ToString() != string.Empty) nguoidung.NgayCapCMND = Convert.ToDateTime(dtCheck.Rows[0]["IssueDateIDCard"].ToString(), culture);
                                nguoidung.NoiCapCMND = dtCheck.Rows[0]["IssuePlaceIDCard"].ToString();
                                nguoidung.SoDT = dtCheck.Rows[0]["ContactPersonPhone"].ToString();
                                nguoidung.DiaChi = dtCheck.Rows[0]["Adress"].ToString();
                                nguoidung.Insert();
                            }
                            // Id.Value assumes Insert filled Id on a new row; an existing row
                            // already has it.
                            Id = nguoidung.Id.Value;
                            Email = nguoidung.Email;
                            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                            identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                            identity.AddClaim(new Claim(ClaimTypes.Role, "KhachHangs"));
                            identity.AddClaim(new Claim(ClaimTypes.Role, context.UserName));
                            identity.AddClaim(new Claim("userId", Id.ToString()));
                            identity.AddClaim(new Claim("fullName", nguoidung.TenDayDu));
                            // dtCheck always has at least one row here, because an empty result
                            // returned earlier, so this flag is always "0".
                            identity.AddClaim(new Claim("vanglai", dtCheck.Rows.Count <= 0 ? "1" : "0"));
                            var props = new AuthenticationProperties(new Dictionary<string, string>
                    {

                        { "client_id", context.ClientId == null ? string.Empty : context.ClientId },
                        { "userName", context.UserName },
                         { "roleName", "KhachHangs" },
                         { "userId", Id.ToString() },
                         { "userEmail", Email==null?"":Email },
                         { "donViId", string.Empty },
                         { "phongBanId", string.Empty },
                         { "fullName",nguoidung.TenDayDu },
                          { "nhomId","" },
                          { "vanglai",dtCheck.Rows.Count<=0?"1":"0"}



                    });
                            var ticket = new AuthenticationTicket(identity, props);
                            identity.AddClaim(new Claim("sub", context.UserName));
                            context.Validated(ticket);
                        }

                    }
                }
            }
            #endregion
            else
            {
                #region windows
                // Every client other than DVCTTApp, including a request with no client id, comes
                // here. The static controlUser name is checked before any database lookup and
                // matches only exactly.
                if (context.UserName == controlUser)
                {
                    // Both sides are encoded with AsEncodeMD5 before comparing, so the result is
                    // the same as comparing the two encoded strings.
                    if (controlPassword.AsEncodeMD5() != context.Password.AsEncodeMD5())
                    {
                        context.SetError("invalid_grant", " Sai mật khẩu");
                        return;
                    }
                    // This identity gets the SuperAdmin role with no database row.
                    // GrantRefreshToken still looks the name up in NDContext, so a refresh for
                    // this name fails unless such a row exists.
                    var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                    identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                    identity.AddClaim(new Claim(ClaimTypes.Role, "SuperAdmin"));
                    identity.AddClaim(new Claim("fullName", "Super Admin"));
                    identity.AddClaim(new Claim("Scope", "OneGate"));

                    var props = new AuthenticationProperties(new Dictionary<string, string>
                    {

                        { "client_id", context.ClientId == null ? string.Empty : context.ClientId },
                        { "userName", context.UserName },
                         { "roleName", "SuperAdmin" },
                         { "fullName", "Super Admin" }
                    });
                    var ticket = new AuthenticationTicket(identity, props);
                    identity.AddClaim(new Claim("sub", context.UserName));
                    context.Validated(ticket);
                }
                else
                {


                    
                    // Internal users are rows whose Loai is not khachhang (a null Loai counts as
                    // empty and is included) and whose DaXoa is not 1 (null counts as 0).
                    var nd = Security.NDContext.NguoiDungs
                            .All("(TenDangNhap =@0 or ( ISNULL(Email,'')<>'' and Email=@0)) and ISNULL(Loai,'')<>@1 and ISNULL(DaXoa,0) <> 1", null, 0,
                            context.UserName,"khachhang");
                    var countND = nd.Count();
                    var objND = nd.FirstOrDefault();
                    // For loaiTaiKhoan 365, a missing user gets its own error, which appends the
                    // client id; any other value falls through to the generic message below.
                    if (
                        ((countND <= 0) && (data["loaiTaiKhoan"] == "365"))
                        )
                    {
                        context.SetError("invalid_grant", "#628 Tài khoản office365 này chưa được đăng ký trên phần mềm" + context.ClientId);
                       
                        return;
                    }
                    if (countND <= 0)
                    {
                        context.SetError("invalid_grant", "Chưa có user này.");
                        return;
                    }
                    // From here on, countND is exactly 1, so objND and nd.First() refer to the
                    // same row.
                    if (countND > 1)
                    {
                        context.SetError("invalid_grant", "Có hơn 1 tên đăng nhập này vui lòng liên hệ quản trị kiểm tra tài khoản ");
                        return;
                    }

                    if (objND.MatKhau != context.Password.AsEncodeMD5())
                    {
                        context.SetError("invalid_grant", " Sai mật khẩu");
                        return;
                    }
                    if (objND.KhongChoDangNhap.HasValue && objND.KhongChoDangNhap.Value == true)
                    {
                        context.SetError("invalid_grant", " Tài khoản đã bị khóa vui lòng liên hệ quản trị");
                        return;
                    }
                    objND.NgayDangNhapCuoiCung = DateTime.Now;
                    if (objND.DangNhapLanDau.HasValue)
                    {
                        if (objND.DoiMatKhauKhiDangNhapLanDau.HasValue)
                        {
                        }
                        objND.DangNhapLanDau = false;

                    }
                    objND.UpdateLogin = true;
                    // The last-login time and flags are saved here, before the employee, unit,
                    // department and group checks, so a login refused by those checks still
                    // records this change.
                    objND.Update();



                    // A NhanVien row linked to the user is required; its PhongBanId becomes the
                    // phongBanId claim.
                    var nhanVien = Security.NDContext.NhanViens.Single("NguoiDungId=@0", objND.Id);
                    if (nhanVien == null)
                    {
                        context.SetError("invalid_grant", "Bạn không phải là nhân viên nên không đăng nhập được ");
                        return;
                    }
                    // DonViId must have a value, but the unit row itself may be missing, which is
                    // why donVi is used with null-conditional access below.
                    if (!(objND.DonViId.HasValue))
                    {
                        context.SetError("invalid_grant", "Phần mềm yêu cầu bạn phải thuộc một đơn vị (Liên hệ quản trị để cấp cho bạn)");
                        return;
                    }
                    var donVi = Security.NDContext.PhongBans.Single(objND.DonViId);

                    // At least one department and at least one permission group are required. The
                    // group failure reports invalid_clientId instead of invalid_grant.
                    var danhsachPhong = Security.NDContext.PhongBans.LayDanhSachPhongBanTheoNguoiDung(objND.Id);
                    if (danhsachPhong.Count() == 0)
                    {
                        context.SetError("invalid_grant", "Phần mềm yêu cầu bạn phải thuộc một phòng ban (Liên hệ quản trị để cấp cho bạn)");
                        return;
                    }
                    var nhomQuyens = Security.NDContext.NhomQuyens.LayDanhSachNhomQuyenTheoNguoiDung(objND.Id);
                    if (nhomQuyens.Count() == 0)
                    {
                        context.SetError("invalid_clientId", "Bạn không có thuộc nhóm quyền nào cả. liên hệ admin cấp");
                        return;
                    }

                    var NhomLamViecs = Security.NDContext.NhomLamViecs.LayDanhSachNhomLamViecTheoNguoiDung(objND.Id);
                    // Per-client rules: TTHCApp, ketQuaApp and KHApp require the Administrators
                    // group, and NDApp accepts any one of four admin groups. Other client ids have
                    // no group rule.
                    if (context.ClientId == "TTHCApp")
                    {
                        if (!nhomQuyens.Select(t => t.Ten).Contains("Administrators"))
                        {
                            context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                            return;
                        }
                    }
                    if (context.ClientId == "NDApp")
                    {
                        if (!nhomQuyens.Select(t => t.Ten).Contains("Administrators") &&
                            !nhomQuyens.Select(t => t.Ten).Contains("AdminKySo") &&
                            !nhomQuyens.Select(t => t.Ten).Contains("AdminDonVi") &&
                            !nhomQuyens.Select(t => t.Ten).Contains("AdminCSDLNguoiDung"))
                        {
                            context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                            return;
                        }
                    }
                    if (context.ClientId == "ketQuaApp")
                    {
                        if (!nhomQuyens.Select(t => t.Ten).Contains("Administrators"))
                        {
                            context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                            return;
                        }
                    }
                    if (context.ClientId == "KHApp")
                    {
                        if (!nhomQuyens.Select(t => t.Ten).Contains("Administrators"))
                        {
                            context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                            return;
                        }
                    }
                    // Each permission group name becomes a role claim, followed by the user name
                    // itself as a role.
                    var identity = new ClaimsIdentity(context.Options.AuthenticationType);
                    identity.AddClaim(new Claim(ClaimTypes.Name, context.UserName));
                    foreach (var n in nhomQuyens)
                    {
                        identity.AddClaim(new Claim(ClaimTypes.Role, n.Ten));
                    }
                    identity.AddClaim(new Claim(ClaimTypes.Role, context.UserName));
                    identity.AddClaim(new Claim("userId", objND.Id.ToString()));
                    identity.AddClaim(new Claim("phongBanId", nhanVien.PhongBanId.ToString()));
                    // tenPhongBan is built from the names of every department in danhsachPhong.
                    identity.AddClaim(new Claim("tenPhongBan", danhsachPhong.CommaSeparateString(x => x.Ten)));
                    // When TenDayDu is null, the full name is HoVaTenDem, a space, then Ten: with
                    // "X Y" and "Z" the result is "X Y Z".
                    identity.AddClaim(new Claim("fullName", objND.TenDayDu != null ? objND.TenDayDu : objND.HoVaTenDem + " " + objND.Ten));
                    identity.AddClaim(new Claim("NhomId",
                        NhomLamViecs.CommaSeparate(t => t.Id)));
                    identity.AddClaim(new Claim("donViId", objND.DonViId.ToString()));
                    identity.AddClaim(new Claim("tenDonVi", donVi?.Ten ?? ""));
                    // maDonVi is only added when present, because Claim refuses null; the response
                    // property uses an empty string instead.
                    if (donVi?.MaPhongBan != null)
                        identity.AddClaim(new Claim("maDonVi", donVi.MaPhongBan));
                    identity.AddClaim(new Claim("Scope", "OneGate"));
                    identity.AddClaim(new Claim("socccd", nd.First().SoCCCD ?? ""));
                    identity.AddClaim(new Claim("sodkkd", nd.First().SoDKKD ?? ""));
                    // The two sign flags are "1" only when the value is true; null or false both
                    // give "0".
                    identity.AddClaim(new Claim("isregissigned", nd.First().IsRegisSinged.HasValue && nd.First().IsRegisSinged.Value ? "1" : "0"));
                    identity.AddClaim(new Claim("isregissignrep", nd.First().IsRegisSignRep.HasValue && nd.First().IsRegisSignRep.Value ? "1" : "0"));


                    // The properties mirror the claims so that TokenEndpoint can expose them as
                    // fields of the token response; roleName joins the group names with commas.
                    var props = new AuthenticationProperties(new Dictionary<string, string>
                    {
                        { "client_id", context.ClientId == null ? string.Empty : context.ClientId },
                        {"isregissigned",nd.First().IsRegisSinged.HasValue && nd.First().IsRegisSinged.Value ?"1":"0" },
                        {"isregissignrep",nd.First().IsRegisSignRep.HasValue && nd.First().IsRegisSignRep.Value ?"1":"0" },
                        { "userName", context.UserName },
                        { "roleName", string.Join(",", nhomQuyens.Select(t => t.Ten)) },
                        { "userId", objND.Id.ToString() },
                        { "userEmail", objND.Email==null?"":objND.Email },
                        { "donViId", objND.DonViId.ToString() },
                        { "maDonVi", donVi?.MaPhongBan==null?"":donVi.MaPhongBan },
                        { "tenDonVi", donVi==null?"":donVi.Ten},
                        { "phongBanId", nhanVien.PhongBanId.ToString() },
                        { "tenPhongBan", danhsachPhong.CommaSeparateString(x => x.Ten) },
                        { "fullName",objND.TenDayDu != null ? objND.TenDayDu : objND.HoVaTenDem + " " + objND.Ten },
                        { "nhomId", NhomLamViecs.CommaSeparate(t => t.Id) },
                        { "socccd",nd.First().SoCCCD ?? string.Empty },
                        { "sodkkd",nd.First().SoDKKD ?? string.Empty }
                    });
                    var ticket = new AuthenticationTicket(identity, props);
                    identity.AddClaim(new Claim("sub", context.UserName));
                    context.Validated(ticket);
                }
                #endregion
            }
            #endregion
        }

        /// <summary>
        /// Fixed account name and password checked by the internal-user branch of the password
        /// grant before any database lookup.
        /// </summary>
        private static string controlUser = "adminbak";
        private static string controlPassword = "<CONTROL_PASSWORD>";

        /// <summary>
        /// Runs for the refresh_token grant with the ticket from the earlier token. It checks that
        /// the user name still matches a row in the store belonging to the calling client, applies
        /// per-client role rules unless the user is SuperAdmin, and then reissues the identity with
        /// two added claims.
        /// </summary>
        public override Task GrantRefreshToken(OAuthGrantRefreshTokenContext context)
        {
            // The indexer throws KeyNotFoundException if the ticket has no client_id entry; every
            // ticket built in this class sets one, using an empty string for a null client id.
            var originalClient = context.Ticket.Properties.Dictionary["client_id"];
            var currentClient = context.ClientId;
            var principal = new ClaimsPrincipal(context.Ticket.Identity);

            // Identity.Name is the ClaimTypes.Name claim, which holds the user name from login.
            // DVCTTApp users are checked among khachhang rows, and every other client among
            // non-khachhang, non-deleted rows.
            if (currentClient == "DVCTTApp")
            {
                var khachhangs = QUADARIO.KhachHang.KhachHangContext.NguoiDungs
                    .All("(TenDangNhap =@0 or ( ISNULL(Email,'')<>'' and Email=@0)) and Loai=@1 ", null, 0,
                    context.Ticket.Identity.Name, "khachhang");
                if (khachhangs.Count() == 0)
                {
                    context.SetError("invalid_grant", "Thông tin không hợp lệ.");
                    return Task.FromResult<object>(null);
                }
            }
            else
            {
                var nd = Security.NDContext.NguoiDungs
                    .All("(TenDangNhap =@0 or ( ISNULL(Email,'')<>'' and Email=@0)) and ISNULL(Loai,'')<>@1 and ISNULL(DaXoa,0) <> 1", null, 0,
                    context.Ticket.Identity.Name, "khachhang");
                if (nd.Count() == 0)
                {
                    context.SetError("invalid_grant", "Thông tin không hợp lệ.");
                    return Task.FromResult<object>(null);
                }
            }


            // Roles come from the role claims in the refresh ticket, not from a new database
            // lookup, so changes to the user's groups are not seen until the next password login.
            if (!principal.IsInRole("SuperAdmin"))
            {


                if (currentClient == "DVCTTApp")
                {

                    // For DVCTTApp, the refresh token must have been issued to DVCTTApp. The other
                    // clients below are not compared with the client that got the original token.
                    if (originalClient != currentClient)
                    {
                        context.SetError("invalid_clientId", "");
                        return Task.FromResult<object>(null);
                    }
                }
                if (context.ClientId == "TTHCApp")
                {
                    if (!principal.IsInRole("Administrators") && !principal.IsInRole("AdminCSDLThuTuc"))
                    {
                        context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                        return Task.FromResult<object>(null);
                    }
                }
                if (context.ClientId == "NDApp")
                {
                    if (!principal.IsInRole("Administrators") &&
                        !principal.IsInRole("AdminKySo") &&
                        !principal.IsInRole("AdminDonVi") &&
                        !principal.IsInRole("AdminCSDLNguoiDung"))
                    {
                        context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                        return Task.FromResult<object>(null);
                    }
                }

                if (context.ClientId == "ketQuaApp")
                {
                    if (!principal.IsInRole("Administrators") &&
                        !principal.IsInRole("AdminKetQua"))
                    {
                        context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                        return Task.FromResult<object>(null);
                    }
                }
                if (context.ClientId == "KHApp")
                {
                    if (!principal.IsInRole("Administrators") &&
                        !principal.IsInRole("AdminCSDLKhachHang"))
                    {
                        context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                        return Task.FromResult<object>(null);
                    }
                }

                // motCuaApp refuses any ticket carrying the KhachHangs role.
                if (context.ClientId == "motCuaApp")
                {
                    if (principal.IsInRole("KhachHangs"))
                    {
                        context.SetError("invalid_clientId", "Bạn không được phép truy cập vào ứng dụng này");
                        return Task.FromResult<object>(null);
                    }
                }
            }

            // The identity is copied; any earlier newClaim is removed before a fresh one is added,
            // so repeated refreshes keep exactly one newClaim.
            var newIdentity = new ClaimsIdentity(context.Ticket.Identity);
            var newClaim = newIdentity.Claims.Where(c => c.Type == "newClaim").FirstOrDefault();
            if (newClaim != null)
            {
                newIdentity.RemoveClaim(newClaim);
            }
            newIdentity.AddClaim(new Claim("newClaim", "newValue"));
            newIdentity.AddClaim(new Claim("ClientSave", currentClient));
            // The original properties are reused, so client_id and the other response fields keep
            // the values from the first login.
            var newTicket = new AuthenticationTicket(newIdentity, context.Ticket.Properties);
            context.Validated(newTicket);

            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Wrapper matching the HR API's JSON, whose person object sits under a top-level data
        /// field.
        /// </summary>
        private class DataNhanVienHRM
        {
            public NhanVienHRM data { get; set; }
        }
        /// <summary>
        /// Fields are filled by name from the HR JSON; NgaySinh stays a string and is parsed with
        /// vi-VN rules where it is used.
        /// </summary>
        private class NhanVienHRM
        {
            public string Ho { get; set; }
            public string Ten { get; set; }
            public string HoTen { get; set; }
            public string SoHieuCongChuc { get; set; }
            public string DonVi { get; set; }
            public string ChucVu { get; set; }
            public string ChucDanh { get; set; }
            public string HocHam { get; set; }
            public string TrinhDoChuyenMon { get; set; }
            public string Email { get; set; }
            public string CMND { get; set; }
            public string NgaySinh { get; set; }
            public bool GioiTinh { get; set; }
            public string DienThoai { get; set; }
            public string NoiOHienNay { get; set; }
        }

        /// <summary>
        /// Copies every ticket property into the token response, so keys such as userName and
        /// roleName appear next to access_token. The middleware's own .issued and .expires entries
        /// are copied as well.
        /// </summary>
        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            foreach (KeyValuePair<string, string> property in context.Properties.Dictionary)
            {
                context.AdditionalResponseParameters.Add(property.Key, property.Value);
            }
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// An OPTIONS request to the token endpoint is completed at once with an empty response, so
        /// a browser preflight gets no OAuth error; all other requests use the base matching.
        /// </summary>
        public override Task MatchEndpoint(OAuthMatchEndpointContext context)
        {
            if (context.IsTokenEndpoint && context.Request.Method == "OPTIONS")
            {
                context.RequestCompleted();
                return Task.FromResult<int>(0);
            }

            return base.MatchEndpoint(context);
        }

        /// <summary>
        /// The URI must equal one entry of the comma-separated RedirectUris setting exactly.
        /// Entries are not trimmed: "a,b" gives "a" and "b", but "a, b" gives "a" and " b". A
        /// missing setting accepts nothing.
        /// </summary>
        public override Task ValidateClientRedirectUri(OAuthValidateClientRedirectUriContext context)
        {
            if ((System.Configuration.ConfigurationManager.AppSettings["RedirectUris"] ?? "").Split(',').Contains(context.RedirectUri))
                context.Validated(context.RedirectUri);
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Every authorize request is accepted here; the redirect URI check above is the only
        /// filter.
        /// </summary>
        public override Task ValidateAuthorizeRequest(OAuthValidateAuthorizeRequestContext context)
        {
            context.Validated();
            return Task.FromResult<int>(0);
        }

        /// <summary>
        /// Requires Authentication.User to hold a ClaimsIdentity signed in by another middleware.
        /// Its claims are copied into a new identity with the OAuth type and signed in, which makes
        /// the OAuth middleware issue the code or token. Properties stored in the OWIN environment
        /// are passed along when present.
        /// </summary>
        public override Task AuthorizeEndpoint(OAuthAuthorizeEndpointContext context)
        {
            var claimsIdentity = context.OwinContext.Authentication.User.Identity as ClaimsIdentity; var claims =
            new ClaimsIdentity(claimsIdentity.Claims, OAuthDefaults.AuthenticationType,
            claimsIdentity.NameClaimType, claimsIdentity.RoleClaimType);
            if (context.OwinContext.Environment.ContainsKey("Properties")) context.OwinContext.Authentication.SignIn(context.OwinContext.Environment["Properties"] as AuthenticationProperties, claims);
            else context.OwinContext.Authentication.SignIn(claims);
            context.RequestCompleted();
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Codes are accepted without further checks, so the ticket stored with the code is used as
        /// it was issued.
        /// </summary>
        public override Task GrantAuthorizationCode(OAuthGrantAuthorizationCodeContext context)
        {
            context.Validated();
            return Task.FromResult<object>(null);
        }
    }
}
