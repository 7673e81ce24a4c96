-- The tables the sign-in reads and writes (PostgreSQL). One NguoiDung table holds staff and customers;
-- Loai = 'khachhang' (the default) marks a customer.
CREATE TABLE PhongBan (
    Id serial PRIMARY KEY,
    Ten text,
    MaPhongBan text
);

CREATE TABLE NguoiDung (
    Id serial PRIMARY KEY,
    TenDangNhap text,
    Email text,
    MatKhau text,
    Loai text DEFAULT 'khachhang',
    DaXoa integer DEFAULT 0,
    TenDayDu text,
    HoVaTenDem text,
    Ten text,
    DonViId integer REFERENCES PhongBan (Id),
    KhongChoDangNhap boolean,
    NgayDangNhapCuoiCung timestamp,
    DangNhapLanDau boolean,
    DoiMatKhauKhiDangNhapLanDau boolean,
    SoCCCD text,
    SoDKKD text,
    IsRegisSinged boolean,
    IsRegisSignRep boolean,
    GioiTinh boolean,
    NgaySinh timestamp,
    SoCMND text,
    NgayCapCMND timestamp,
    NoiCapCMND text,
    DiaChi text,
    SoDT text,
    MaNhanVien text,
    DonViCongTac text,
    ChucVu text,
    ChucDanh text,
    HocHamHocViVietTat text,
    TrinhDoChuyenMon text,
    MaSinhVien text,
    MaKhoaHoc text,
    MaKhoaHocGoc text,
    MaNganhHoc text,
    MaLop text,
    TenKhoa text,
    TinhTrangSinhVien text
);

-- A staff member's place in a department.
CREATE TABLE NhanVien (
    Id serial PRIMARY KEY,
    NguoiDungId integer NOT NULL REFERENCES NguoiDung (Id),
    PhongBanId integer NOT NULL REFERENCES PhongBan (Id)
);

CREATE TABLE NhomQuyen (
    Id serial PRIMARY KEY,
    Ten text NOT NULL
);

CREATE TABLE NguoiDungNhomQuyen (
    NguoiDungId integer NOT NULL REFERENCES NguoiDung (Id),
    NhomQuyenId integer NOT NULL REFERENCES NhomQuyen (Id),
    PRIMARY KEY (NguoiDungId, NhomQuyenId)
);

CREATE TABLE NhomLamViec (
    Id serial PRIMARY KEY,
    Ten text NOT NULL
);

CREATE TABLE NguoiDungNhomLamViec (
    NguoiDungId integer NOT NULL REFERENCES NguoiDung (Id),
    NhomLamViecId integer NOT NULL REFERENCES NhomLamViec (Id),
    PRIMARY KEY (NguoiDungId, NhomLamViecId)
);

-- Which role (a NhomQuyen's Ten) may call which Web API action.
CREATE TABLE PhanQuyen (
    Id serial PRIMARY KEY,
    ControllerName text NOT NULL,
    ActionName text NOT NULL,
    ChoPhep boolean NOT NULL DEFAULT true,
    TenDoiTuongSuDung text NOT NULL
);
