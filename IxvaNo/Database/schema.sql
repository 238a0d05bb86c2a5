-- SQL Server schema of the client's database (Settings: ConnectionString): the tables and columns
-- that the client's queries use, spelt as they spell them.

CREATE TABLE [Country] (
    [Id]        UNIQUEIDENTIFIER NOT NULL PRIMARY KEY DEFAULT NEWID(),
    [Name]      NVARCHAR(100)    NOT NULL,
    [PhoneCode] INT              NOT NULL,
    [Active]    TINYINT          NOT NULL DEFAULT 1
);

CREATE TABLE [UserAdmin] (
    [Id]        UNIQUEIDENTIFIER NOT NULL PRIMARY KEY DEFAULT NEWID(),
    [CountryId] UNIQUEIDENTIFIER NULL REFERENCES [Country] ([Id]),
    [Login]     NVARCHAR(100)    NOT NULL UNIQUE,
    [Pass]      NVARCHAR(32)     NOT NULL, -- MD5 of the password, lower-case hex
    [Username]  NVARCHAR(200)    NOT NULL,
    [Level]     TINYINT          NOT NULL, -- 1: full rights, 3: serves users
    [email]     NVARCHAR(200)    NOT NULL
);

CREATE TABLE [UserCountry] (
    [userId]    UNIQUEIDENTIFIER NOT NULL REFERENCES [UserAdmin] ([Id]),
    [CountryId] UNIQUEIDENTIFIER NOT NULL REFERENCES [Country] ([Id]),
    PRIMARY KEY ([userId], [CountryId])
);

CREATE TABLE [UserDevice] (
    [Id]           UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
    [AdminId]      UNIQUEIDENTIFIER NOT NULL REFERENCES [UserAdmin] ([Id]),
    [Email]        NVARCHAR(200)    NOT NULL,
    [PhoneCode]    NVARCHAR(10)     NOT NULL,
    [Phone]        NVARCHAR(50)     NOT NULL,
    [Username]     NVARCHAR(200)    NOT NULL,
    [NewsAccepted] TINYINT          NOT NULL DEFAULT 0,
    [Date]         DATETIME         NOT NULL DEFAULT GETDATE()
);

CREATE TABLE [Device] (
    [Id]          UNIQUEIDENTIFIER NOT NULL PRIMARY KEY DEFAULT NEWID(),
    [Serial]      NVARCHAR(50)     NOT NULL, -- lower case
    [UserId]      UNIQUEIDENTIFIER NOT NULL REFERENCES [UserDevice] ([Id]),
    [Admin]       UNIQUEIDENTIFIER NULL REFERENCES [UserAdmin] ([Id]),
    [Email]       NVARCHAR(200)    NOT NULL,
    [PhoneCode]   INT              NOT NULL,
    [Phone]       NVARCHAR(50)     NOT NULL,
    [Username]    NVARCHAR(200)    NOT NULL,
    [NewsAcceped] TINYINT          NOT NULL DEFAULT 0,
    [Active]      TINYINT          NOT NULL DEFAULT 1,
    [Date]        DATETIME         NOT NULL DEFAULT GETDATE()
);

CREATE INDEX [IX_Device_Serial] ON [Device] ([Serial]);
