/*
 * Maps rows of the NguoiDung table on the "MotCuaKhachHang" connection to NguoiDung objects, and
 * lets an instance insert or update its own row through one shared Table. The Table matches
 * columns to these properties by name, ignoring case. Properties with no matching column are never
 * read or written.
 */
using System;
using VALRIVIA.UseFul;

namespace QUADARIO.KhachHang
{
    /// <summary>The customer side of the user database: citizens, students and staff of the DVCTT app.</summary>
    public static class KhachHangContext
    {
        /// <summary>
        /// This one instance serves every caller. Its column list for writes is fetched on the
        /// first Insert or Update and then cached for the life of the process.
        /// </summary>
        public static readonly Table<NguoiDung> NguoiDungs = new Table<NguoiDung>("MotCuaKhachHang", "NguoiDung");
    }

    public class NguoiDung
    {
        /// <summary>
        /// This stays null until Insert. Insert writes only non-null properties, so Id is left to
        /// the database, and the key it returns is then stored here.
        /// </summary>
        public int? Id { get; set; }
        public string TenDangNhap { get; set; }
        public string Email { get; set; }
        public string MatKhau { get; set; }
        public string TenDayDu { get; set; }
        public string HoVaTenDem { get; set; }
        public string Ten { get; set; }
        public bool? GioiTinh { get; set; }
        public DateTime? NgaySinh { get; set; }
        public string SoCMND { get; set; }
        public DateTime? NgayCapCMND { get; set; }
        public string NoiCapCMND { get; set; }
        public string DiaChi { get; set; }
        public string SoDT { get; set; }
        public string SoDKKD { get; set; }
        public bool? KhongChoDangNhap { get; set; }
        public DateTime? NgayDangNhapCuoiCung { get; set; }
        public bool? DangNhapLanDau { get; set; }
        public bool? DoiMatKhauKhiDangNhapLanDau { get; set; }
        public string MaNhanVien { get; set; }
        public string DonViCongTac { get; set; }
        public string ChucVu { get; set; }
        public string ChucDanh { get; set; }
        public string HocHamHocViVietTat { get; set; }
        public string TrinhDoChuyenMon { get; set; }
        public string MaSinhVien { get; set; }
        public string MaKhoaHoc { get; set; }
        public string MaKhoaHocGoc { get; set; }
        public string MaNganhHoc { get; set; }
        public string MaLop { get; set; }
        public string TenKhoa { get; set; }
        public string TinhTrangSinhVien { get; set; }

        public void Insert()
        {
            KhachHangContext.NguoiDungs.Insert(this);
        }

        /// <summary>
        /// Every mapped column is written, nulls included, so any property left unset clears its
        /// column. The row is chosen by Id, and a null Id is sent as NULL, which matches no row.
        /// </summary>
        public void Update()
        {
            KhachHangContext.NguoiDungs.Update(this);
        }
    }
}
