// How a controller of the wider program uses CustomAttribute: each action is admitted to the roles that
// PhanQuyen allows for it (ControllerName 'HoSo'), and always to Administrators and AdminDonVi.
using System;
using System.Configuration;
using System.Threading;
using System.Web.Http;
using QUADARIO.WebAPI;

namespace QUADARIO.Example
{
    [Custom]
    public class HoSoController : ApiController
    {
        [HttpGet]
        public string DanhSach()
        {
            return "Hồ sơ của " + User.Identity.Name;
        }

        // Users= narrows an action to the named users, on top of the roles.
        [HttpGet, Custom(Users = "quantri")]
        public string XoaHet()
        {
            return "Đã xóa";
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var url = ConfigurationManager.AppSettings["ServerUrl"];
            using (Startup.Start(url))
            {
                Console.WriteLine("Example listening on " + url + "api/HoSo/DanhSach");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
