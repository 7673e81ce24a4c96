using System.Data;
using VALRIVIA.UseFul;

namespace QUADARIO.Security.Rest.v1
{
    /// <summary>Reads students from the UIS database (connection string "UIS").</summary>
    public static class ADO_UIS
    {
        /// <summary>The student whose number or e-mail is <paramref name="user"/> and whose PW is the MD5 of <paramref name="password"/>.</summary>
        public static DataTable CheckLogin(string user, string password)
        {
            return Read("SELECT * FROM Student WHERE (StudentID = @0 OR Email = @0) AND PW = @1", user, password.AsEncodeMD5());
        }

        public static DataTable CheckLoginByEmail(string email)
        {
            return Read("SELECT * FROM Student WHERE Email = @0", email);
        }

        private static DataTable Read(string sql, params object[] args)
        {
            return Database.Execute("UIS", sql, args, command =>
            {
                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                    table.Load(reader);
                return table;
            });
        }
    }
}
