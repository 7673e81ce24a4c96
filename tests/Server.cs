/*
 * Hosts the real web server in-process for the tests and provides the helpers they share for
 * calling it and for writing test rows. The constructor picks a free loopback port, starts the
 * server either in the test's own application domain or in a new one with an altered configuration
 * file, and points an HttpClient at it. Token and SignIn post forms to the token endpoint and
 * return the JSON body with the HTTP status added under "status", which AssertError then checks.
 * Sql, NewName and Staff write rows straight to the Security database with fresh unique names, so
 * tests that share one server do not see each other's users.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using QUADARIO.WebAPI;
using VALRIVIA.UseFul;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Every test class marked [Collection("server")] receives this one Server instance, and xUnit
    /// does not run the classes of one collection in parallel.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<Server> { }

    /// <summary>The real server, started in-process on a free loopback port, and the rows the tests insert.</summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Either a local Host or a proxy to a Host in another application domain; Start and
        /// Dispose work the same way on both.
        /// </summary>
        private readonly Host host;
        /// <summary>
        /// Stays null when the server runs in the test's own domain, which tells Dispose there is
        /// no temporary file to delete.
        /// </summary>
        private readonly string configFile;
        public readonly HttpClient Http;

        public Server() : this(null) { }

        /// <param name="checkLoginUIS">When given, the server runs in an application domain of its own, whose
        /// configuration has this CheckLoginUIS ("" leaves the setting out).</param>
        internal Server(string checkLoginUIS)
        {
            // Binding to port 0 lets the system pick a free port; the listener is read for that
            // port and stopped so that the server can bind the same port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // The parameterless constructor passes null, so the shared fixture uses the test
            // assembly's own configuration.
            if (checkLoginUIS == null)
                host = new Host();
            else
            {
                // The test executable's configuration is copied with CheckLoginUIS removed and,
                // unless the argument is "", added back with the given value.
                var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                config.AppSettings.Settings.Remove("CheckLoginUIS");
                if (checkLoginUIS != "")
                    config.AppSettings.Settings.Add("CheckLoginUIS", checkLoginUIS);
                configFile = Path.Combine(Path.GetTempPath(), NewName("Tests") + ".config");
                config.SaveAs(configFile);
                // The new domain loads assemblies from the same folder but reads the saved file as
                // its configuration, so ConfigurationManager inside the server sees the altered
                // CheckLoginUIS.
                var domain = AppDomain.CreateDomain(configFile, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
                // Host derives from MarshalByRefObject, so this returns a proxy, and Start runs
                // the server inside the new domain.
                host = (Host)domain.CreateInstanceAndUnwrap(typeof(Host).Assembly.FullName, typeof(Host).FullName);
            }
            host.Start(url);
            // Redirects are not followed so that tests can read the 302 Location, and the cookie
            // store is off so that a BearerToken cookie is sent only when a test adds it.
            Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = new Uri(url) };
        }

        /// <summary>
        /// The client is disposed before the server. The temporary configuration file is deleted,
        /// but the domain that uses it is left loaded.
        /// </summary>
        public void Dispose()
        {
            Http.Dispose();
            host.Dispose();
            // Mono can crash unloading a domain whose threads served requests: the domain stays until the run ends.
            if (configFile != null)
                File.Delete(configFile);
        }

        private class Host : MarshalByRefObject, IDisposable
        {
            private IDisposable server;

            public void Start(string url)
            {
                // Web API finds controllers among the loaded assemblies: load the example's.
                GC.KeepAlive(typeof(QUADARIO.Example.HoSoController));
                server = Startup.Start(url);
            }

            public void Dispose()
            {
                server.Dispose();
            }
        }

        /// <summary>POST /token with the form <paramref name="pairs"/> (name, value, …), and the bearer cookie when given.</summary>
        public Dictionary<string, object> Token(string cookie, params string[] pairs)
        {
            // pairs alternates names and values: {"a","1","b","2"} gives a=1 and b=2. With an odd
            // count, Length / 2 rounds down and the last name is dropped.
            var form = Enumerable.Range(0, pairs.Length / 2).Select(i => new KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1]));
            var request = new HttpRequestMessage(HttpMethod.Post, "token") { Content = new FormUrlEncodedContent(form) };
            if (cookie != null)
                request.Headers.Add("Cookie", "BearerToken=" + cookie);
            var response = Http.SendAsync(request).Result;
            // The body is read as JSON whatever the status code, so error responses give their
            // error and error_description fields too.
            var body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
            // The status is added as an int under "status" and replaces any status field that the
            // JSON itself carried.
            body["status"] = (int)response.StatusCode;
            return body;
        }

        public Dictionary<string, object> SignIn(string clientId, string user, string password, params string[] more)
        {
            // Extra name/value pairs are appended after the password-grant fields, so tests can
            // add loaiTaiKhoan or dtnophso.
            return Token(null, new[] { "grant_type", "password", "client_id", clientId, "username", user, "password", password }.Concat(more).ToArray());
        }

        /// <summary>
        /// The dictionary indexer throws when a key is missing, so a null description passes only
        /// when the body has error_description set to null.
        /// </summary>
        public static void AssertError(Dictionary<string, object> body, string error, string description)
        {
            Assert.Equal(400, body["status"]);
            Assert.Equal(error, body["error"]);
            Assert.Equal(description, body["error_description"]);
        }

        public static object Sql(string sql, params object[] args)
        {
            // Runs against the Security database and returns the first column of the first row,
            // which Staff uses to get the ids of RETURNING clauses.
            return Database.Execute("Security", sql, args, command => command.ExecuteScalar());
        }

        public static string NewName(string prefix)
        {
            // Appends the first 10 hex digits of a new Guid, for example "nv" plus ten characters,
            // which keeps names unique across tests that share the database.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        /// <summary>A staff user (password "pw") of a new unit and department, in the permission groups and one work group.</summary>
        public static string Staff(params string[] groups)
        {
            var name = NewName("nv");
            // The unit's MaPhongBan is the user name itself, so the token's maDonVi equals the
            // name; the department row gets no code.
            var unit = Sql("INSERT INTO PhongBan (Ten, MaPhongBan) VALUES ('Đơn vị ' || @0, @0) RETURNING Id", name);
            var department = Sql("INSERT INTO PhongBan (Ten) VALUES ('Phòng ' || @0) RETURNING Id", name);
            var user = Sql("INSERT INTO NguoiDung (TenDangNhap, Email, MatKhau, Loai, TenDayDu, DonViId) " +
                "VALUES (@0, @0 || '@x.vn', md5('pw'), 'nhanvien', 'Cán bộ ' || @0, @1) RETURNING Id", name, unit);
            // The NhanVien row links the user to the department, and without it staff sign-in is
            // refused.
            Sql("INSERT INTO NhanVien (NguoiDungId, PhongBanId) VALUES (@0, @1)", user, department);
            foreach (var group in groups)
            {
                // A group is created only if no group has that name, so tests reuse one row per
                // group name such as CanBo, and the link on the next line always finds it.
                Sql("INSERT INTO NhomQuyen (Ten) SELECT @0 WHERE NOT EXISTS (SELECT 1 FROM NhomQuyen WHERE Ten = @0)", group);
                Sql("INSERT INTO NguoiDungNhomQuyen SELECT @0, Id FROM NhomQuyen WHERE Ten = @1", user, group);
            }
            // One work group per user, whose id the token returns as nhomId.
            var work = Sql("INSERT INTO NhomLamViec (Ten) VALUES ('Nhóm ' || @0) RETURNING Id", name);
            Sql("INSERT INTO NguoiDungNhomLamViec VALUES (@0, @1)", user, work);
            return name;
        }
    }
}
