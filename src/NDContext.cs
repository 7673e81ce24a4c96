/*
 * Declares the tables of the "Security" connection: staff users, their NhanVien links to
 * departments, permission groups, work groups and per-action permissions. Extension queries reach
 * a user's departments, permission groups and work groups from the user id through link tables, so
 * a caller writes NDContext.PhongBans.LayDanhSachPhongBanTheoNguoiDung(id). Results come through
 * Table.Query, which fills properties by column name and skips columns that have no property.
 */
using System;
using System.Collections.Generic;
using VALRIVIA.UseFul;

namespace QUADARIO.Security
{
    /// <summary>The staff side of the user database.</summary>
    public static class NDContext
    {
        /// <summary>
        /// All six tables use this connection-string name. It is looked up in the configuration for
        /// every command.
        /// </summary>
        private const string Connection = "Security";
        /// <summary>
        /// Each table object keeps its own name. The column cache is shared per entity type and
        /// keyed by connection and table, so these tables never mix their column lists.
        /// </summary>
        public static readonly Table<PhanQuyen> PhanQuyens = new Table<PhanQuyen>(Connection, "PhanQuyen");
        public static readonly Table<NguoiDung> NguoiDungs = new Table<NguoiDung>(Connection, "NguoiDung");
        public static readonly Table<NhanVien> NhanViens = new Table<NhanVien>(Connection, "NhanVien");
        public static readonly Table<PhongBan> PhongBans = new Table<PhongBan>(Connection, "PhongBan");
        public static readonly Table<NhomQuyen> NhomQuyens = new Table<NhomQuyen>(Connection, "NhomQuyen");
        public static readonly Table<NhomLamViec> NhomLamViecs = new Table<NhomLamViec>(Connection, "NhomLamViec");

        /// <summary>The departments the user works in, through his NhanVien rows.</summary>
        public static List<PhongBan> LayDanhSachPhongBanTheoNguoiDung(this Table<PhongBan> phongBans, int? nguoiDungId)
        {
            // The query returns one row per matching NhanVien row, so a department can appear once
            // for each link the user has to it. The rows are ordered by Id, and a null id matches
            // nothing.
            return phongBans.Query("SELECT p.* FROM PhongBan p JOIN NhanVien n ON n.PhongBanId = p.Id WHERE n.NguoiDungId = @0 ORDER BY p.Id", nguoiDungId);
        }

        public static List<NhomQuyen> LayDanhSachNhomQuyenTheoNguoiDung(this Table<NhomQuyen> nhomQuyens, int? nguoiDungId)
        {
            // Only the NhomQuyen columns are selected (q.*), so no column of the
            // NguoiDungNhomQuyen link table reaches the objects.
            return nhomQuyens.Query("SELECT q.* FROM NhomQuyen q JOIN NguoiDungNhomQuyen l ON l.NhomQuyenId = q.Id WHERE l.NguoiDungId = @0 ORDER BY q.Id", nguoiDungId);
        }

        public static List<NhomLamViec> LayDanhSachNhomLamViecTheoNguoiDung(this Table<NhomLamViec> nhomLamViecs, int? nguoiDungId)
        {
            // Works like the permission-group query, but through the NguoiDungNhomLamViec link
            // table.
            return nhomLamViecs.Query("SELECT w.* FROM NhomLamViec w JOIN NguoiDungNhomLamViec l ON l.NhomLamViecId = w.Id WHERE l.NguoiDungId = @0 ORDER BY w.Id", nguoiDungId);
        }
    }

    /// <summary>A permission: users in the role TenDoiTuongSuDung may call ControllerName/ActionName when ChoPhep.</summary>
    public class PhanQuyen
    {
        /// <summary>
        /// One row grants or denies one role on one ControllerName/ActionName pair. ChoPhep is
        /// nullable, so a row may carry neither a grant nor a denial.
        /// </summary>
        public int? Id { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public bool? ChoPhep { get; set; }
        public string TenDoiTuongSuDung { get; set; }
    }

    public class NguoiDung
    {
        public int? Id { get; set; }
        public string TenDangNhap { get; set; }
        public string Email { get; set; }
        public string MatKhau { get; set; }
        public string TenDayDu { get; set; }
        public string HoVaTenDem { get; set; }
        public string Ten { get; set; }
        public int? DonViId { get; set; }
        public bool? KhongChoDangNhap { get; set; }
        public DateTime? NgayDangNhapCuoiCung { get; set; }
        public bool? DangNhapLanDau { get; set; }
        public bool? DoiMatKhauKhiDangNhapLanDau { get; set; }
        public string SoCCCD { get; set; }
        public string SoDKKD { get; set; }
        public bool? IsRegisSinged { get; set; }
        public bool? IsRegisSignRep { get; set; }
        /// <summary>Marks an update made by a sign-in; not a column.</summary>
        public bool UpdateLogin { get; set; }

        /// <summary>
        /// Table.Update writes every property that has a matching NguoiDung column, nulls included.
        /// UpdateLogin is written only if the table has a column of that name, because Update takes
        /// its column list from the table.
        /// </summary>
        public void Update()
        {
            NDContext.NguoiDungs.Update(this);
        }
    }

    public class NhanVien
    {
        public int? Id { get; set; }
        /// <summary>
        /// This links one user to one department. LayDanhSachPhongBanTheoNguoiDung joins on these
        /// two ids.
        /// </summary>
        public int? NguoiDungId { get; set; }
        public int? PhongBanId { get; set; }
    }

    /// <summary>A unit (DonVi) or a department.</summary>
    public class PhongBan
    {
        public int? Id { get; set; }
        public string Ten { get; set; }
        public string MaPhongBan { get; set; }
    }

    public class NhomQuyen
    {
        public int? Id { get; set; }
        public string Ten { get; set; }
    }

    public class NhomLamViec
    {
        public int? Id { get; set; }
        public string Ten { get; set; }
    }
}
