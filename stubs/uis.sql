-- Stand-in for the UIS student database: the columns that ADO_UIS callers read. PW is the MD5 (lower-case hex)
-- of the password; BirthDay and IssueDateIDCard are text dd/MM/yyyy, as UIS gives them.
CREATE TABLE Student (
    StudentID text PRIMARY KEY,
    PW text NOT NULL,
    Email text,
    StudentName text,
    FirstName text,
    LastName text,
    Gender boolean NOT NULL DEFAULT false,
    BirthDay text,
    CourseID text,
    OriginCourseID text,
    OlogyID text,
    ClassStudentID text,
    DepartmentName text,
    StudyStatusName text,
    IDCard text,
    IssueDateIDCard text,
    IssuePlaceIDCard text,
    ContactPersonPhone text,
    Adress text
);
